/*
 * Entry point of the plug-in. Awake sets up the log, the picture store and three settings, and
 * puts PicturePicker and PictureTextures on one object kept across scene loads. It then applies
 * the Harmony patches. Each frame, Update turns Escape into a closing step for the open picture
 * menu.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CustomPaintings
{
    /// <summary>
    /// PictureStore.Key serves as the plug-in GUID and as the Harmony id, so the config file name
    /// and the save key share one string.
    /// </summary>
    [BepInPlugin(PictureStore.Key, "Custom Paintings", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private static ConfigEntry<string> pictureFolders;
        private static ConfigEntry<int> maxSize;
        private static ConfigEntry<bool> compress;

        internal static ManualLogSource Log { get; private set; }

        // The pictures chosen for the paintings, as the save holds them
        internal static PictureStore Store { get; private set; }

        internal static string PictureFolders => pictureFolders.Value;
        internal static int MaxSize => maxSize.Value;
        internal static bool Compress => compress.Value;

        private void Awake()
        {
            // Log and Store are set before anything else, since the patched game methods and the
            // components added below read them through these static properties.
            Log = Logger;
            Store = new PictureStore();
            pictureFolders = Config.Bind("Pictures", "Picture folders", "",
                "Folders of PNG and JPG pictures for the paintings, separated by ;");
            maxSize = Config.Bind("Pictures", "Max size", 1024,
                "The longest side, in pixels, of a picture on a painting");
            compress = Config.Bind("Pictures", "Compress", true,
                "Compresses the pictures on paintings, so that they take less video memory");

            GameObject kept = new GameObject("Custom Paintings");
            DontDestroyOnLoad(kept);
            kept.AddComponent<PicturePicker>();
            kept.AddComponent<PictureTextures>();
            // Changing Max size or Compress rebuilds every texture; changing Picture folders
            // rebuilds nothing.
            maxSize.SettingChanged += (sender, args) => PictureTextures.Instance.ReloadAll();
            compress.SettingChanged += (sender, args) => PictureTextures.Instance.ReloadAll();

            new Harmony(PictureStore.Key).PatchAll();
        }

        // Escape leaves the search box first, then closes the picture menu
        private void Update()
        {
            PicturePicker picker = PicturePicker.Instance;
            if (picker == null || !picker.IsOpen || !Input.GetKeyDown(KeyCode.Escape))
            {
                return;
            }
            if (picker.SearchFocused)
            {
                picker.Blur();
            }
            else
            {
                picker.Close();
            }
        }
    }
}
