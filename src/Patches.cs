using HarmonyLib;

namespace CustomPaintings
{
    // Each painting gets its picture when it starts; the picture takes its saved record
    [HarmonyPatch(typeof(ShipItemPainting), "Start")]
    internal static class PaintingStartPatch
    {
        private static void Postfix(ShipItemPainting __instance)
        {
            __instance.gameObject.AddComponent<PaintingPicture>();
        }
    }

    // Alt-activating a painting opens the picture menu on it
    [HarmonyPatch(typeof(ShipItemPainting), "OnAltActivate")]
    internal static class PaintingAltActivatePatch
    {
        private static void Postfix(ShipItemPainting __instance)
        {
            PaintingPicture picture = __instance.GetComponent<PaintingPicture>();
            if (picture != null)
            {
                PicturePicker.Instance.Open(picture);
            }
        }
    }

    // The pictures go into the save under the plug-in's key. After a save that could not be
    // read, the text it held stays as it was until a painting is changed
    [HarmonyPatch(typeof(SaveLoadManager), "SaveGame")]
    internal static class SaveGamePatch
    {
        private static void Prefix(SaveLoadManager __instance)
        {
            if (Plugin.Store.Writable)
            {
                __instance.modData[PictureStore.Key] = Plugin.Store.Serialize();
            }
            else
            {
                Plugin.Log.LogWarning("Kept the pictures of the save as they were, " +
                    "since it could not read them (" + Plugin.Store.Problem + ")");
            }
        }
    }

    [HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
    internal static class LoadGamePatch
    {
        private static void Postfix(SaveLoadManager __instance)
        {
            string saved;
            __instance.modData.TryGetValue(PictureStore.Key, out saved);
            if (!Plugin.Store.Load(saved))
            {
                Plugin.Log.LogWarning("Could not read the pictures of the save: " +
                    Plugin.Store.Problem);
            }
            foreach (PaintingPicture picture in UnityEngine.Object.FindObjectsOfType<PaintingPicture>())
            {
                picture.Restore();
            }
        }
    }
}
