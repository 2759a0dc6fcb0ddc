// The start, a stand-in for the plug-in loader and the game: it makes what they make (a config
// folder, a main camera, the start menu with its panel, a save manager, three paintings),
// loads the plug-in as the loader does, runs frames, and plays the player's commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CustomPaintings;
using UnityEngine;

namespace Host
{
    public sealed class World
    {
        const int FramesPerLine = 5;

        public readonly ShipItemPainting[] Paintings;
        public readonly SaveLoadManager Saves;
        public readonly BaseUnityPlugin Plugin;

        public World(string pictureFolders, string dataFolder)
        {
            Frames.Clear();
            GameState.currentlyLoading = GameState.wasInSettingsMenu = false;
            Refs.SetPlayerControl(true);
            MouseLook.ToggleMouseLookAndCursor(true);
            // In BepInEx the loader sets Paths.ConfigPath, not a plug-in; here the host sets it
            // before the plug-in is made, since BaseUnityPlugin's constructor reads it.
            Paths.ConfigPath = Path.Combine(dataFolder, "config");
            // This stub lets Camera.main be assigned; in Unity it is read-only and finds an
            // enabled camera tagged MainCamera.
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            new GameObject("start menu").AddComponent<StartMenu>();
            Saves = new GameObject("save manager").AddComponent<SaveLoadManager>();
            Saves.saveFile = Path.Combine(dataFolder, "save.txt");
            Paintings = new[] { Painting(1, 0.6f, 0.4f), Painting(2, 0.4f, 0.6f), Painting(3, 0.5f, 0.5f) };

            // As the loader does: the plug-in class of the assembly, on an object of the loader's
            Type type = Assembly.Load("CustomPaintings").GetTypes().First(t =>
                t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
            if (pictureFolders != null) Plugin.Config.Find("Picture folders").SetSerializedValue(pictureFolders);
            Frames.Run(FramesPerLine);
        }

        static ShipItemPainting Painting(int number, float width, float height)
        {
            GameObject item = new GameObject("painting " + number);
            GameObject canvas = new GameObject("canvas");
            canvas.transform.SetParent(item.transform, false);
            Mesh mesh = new Mesh { vertices = new[] { new Vector3(-width / 2, -height / 2, 0f), new Vector3(width / 2, height / 2, 0f) } };
            mesh.RecalculateBounds();
            canvas.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = canvas.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(64, 64, TextureFormat.RGB24, true, false) };
            ShipItemPainting painting = item.AddComponent<ShipItemPainting>();
            painting.instanceId = 100 + number;
            painting.prefabIndex = 10 * number;
            painting.canvas = renderer;
            return painting;
        }

        // One line of the player's input, then a few frames
        public void Do(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            int frames = FramesPerLine;
            switch (words[0])
            {
                case "alt": Paintings[int.Parse(argument) - 1].OnAltActivate(); break;
                case "click": Click(argument); break;
                // In this stub, Input.inputString, Input.PressKey and Input.SetAxis feed input;
                // Unity's Input is read-only and offers no way to inject text, keys or axes.
                case "type": Input.inputString = argument; break;
                case "key":
                    KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), argument);
                    Input.PressKey(key);
                    Input.inputString = key == KeyCode.Backspace ? "\b" : key == KeyCode.Return ? "\n" : "";
                    break;
                case "wheel": Input.SetAxis("Mouse ScrollWheel", argument == "up" ? 0.1f : -0.1f); break;
                case "frames": frames = int.Parse(argument); break;
                case "save": Saves.SaveGame(); break;
                case "load": Saves.LoadGame(); break;
                case "show": Show(); break;
                case "set":
                    string[] setting = argument.Split(new[] { '=' }, 2);
                    Plugin.Config.Find(setting[0].Trim()).SetSerializedValue(setting[1].Trim());
                    break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
            Frames.Run(frames);
        }

        // Activates a visible pointer target by its label or its object's name, as the pointer does
        void Click(string text)
        {
            GoPointerButton button = UnityEngine.Object.FindObjectsOfType<GoPointerButton>()
                .FirstOrDefault(b => Label(b) == text || b.gameObject.name == text);
            if (button == null) Console.WriteLine("no visible button: " + text);
            else button.OnActivate();
        }

        // A menu button's label is the text beside its pointer target
        static string Label(GoPointerButton button) =>
            button.transform.parent?.Find("text")?.GetComponent<TextMesh>()?.text.Replace('\n', ' ');

        // What the screen shows: the menu's visible labels and buttons, then each painting
        public void Show()
        {
            Console.WriteLine("mouse look " + (MouseLook.mouseLookAndCursor ? "on" : "off") +
                              ", player control " + (Refs.playerControl ? "on" : "off"));
            GameObject menu = GameObject.Find("Custom Paintings picture menu");
            if (menu != null)
                foreach (GameObject part in menu.GetComponentsInChildren<Transform>(false).Select(t => t.gameObject))
                {
                    TextMesh text = part.GetComponent<TextMesh>();
                    MeshRenderer flat = part.GetComponent<MeshFilter>()?.sharedMesh == Quad.Mesh ? part.GetComponent<MeshRenderer>() : null;
                    if (text != null && text.text.Length > 0)
                        Console.WriteLine(part.transform.parent.Find("text") == part.transform
                            ? "  [" + text.text.Replace('\n', ' ') + "]" : "  " + text.text.Replace('\n', ' '));
                    else if (flat != null)
                        Console.WriteLine("  [" + part.name + " " + Size(part.transform.localScale) + Picture(flat.sharedMaterial.mainTexture) + "]");
                }
            foreach (ShipItemPainting painting in Paintings)
            {
                PaintingPicture picture = painting.GetComponent<PaintingPicture>();
                Transform quad = painting.canvas.transform.Find("Custom Paintings picture");
                Transform border = painting.canvas.transform.Find("Custom Paintings border");
                if (quad == null || !quad.gameObject.activeSelf)
                {
                    Console.WriteLine(painting.gameObject.name + ": original art" + (picture.Path != null ? " (" + picture.Path + " is not shown)" : ""));
                    continue;
                }
                Material material = quad.GetComponent<MeshRenderer>().sharedMaterial;
                Color color = border.GetComponent<MeshRenderer>().sharedMaterial.color;
                Console.WriteLine(painting.gameObject.name + ": " + Path.GetFileName(picture.Path) + ", " + picture.Mode +
                    (border.gameObject.activeSelf ? ", border " + string.Format("#{0:X2}{1:X2}{2:X2}", (int)(color.r * 255 + 0.5f), (int)(color.g * 255 + 0.5f), (int)(color.b * 255 + 0.5f)) : "") +
                    Picture(material.mainTexture) + ", picture " + Size(quad.localScale) +
                    " showing " + Size(new Vector3(material.mainTextureScale.x, material.mainTextureScale.y, 0f)) + " of it");
            }
        }

        static string Size(Vector3 scale) => scale.x.ToString("0.00") + "x" + scale.y.ToString("0.00");

        static string Picture(Texture texture) =>
            texture == Texture2D.whiteTexture ? "" : ", texture " + texture.width + "x" + texture.height + " " + ((Texture2D)texture).format;
    }
}
