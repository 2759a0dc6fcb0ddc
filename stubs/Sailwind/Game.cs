// Stand-in for the game's own classes that the plug-in names. The game is not rebuilt: these
// are plain objects and flags, enough for the plug-in's code to run against.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointerButton : MonoBehaviour
{
    public string lookText = "";
    public string description = "";

    // The game's pointer calls these when the player activates or alt-activates the object
    public virtual void OnActivate() { }

    public virtual void OnAltActivate() { }
}

public class StartMenuButton : GoPointerButton { }

public class StartMenu : MonoBehaviour
{
    // The island choice panel, hidden until the player starts a new game
    private GameObject chooseIslandUI;

    private void Awake()
    {
        chooseIslandUI = Part("choose island ui", transform);
        GameObject bg = Part("bg", chooseIslandUI.transform);
        bg.AddComponent<MeshFilter>().sharedMesh = Box(0.05f, 3f, 2f);
        bg.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        Text("text title", chooseIslandUI.transform, "Choose your starting island");
        GameObject confirm = Part("button confirm", chooseIslandUI.transform);
        Text("text", confirm.transform, "Confirm");
        GameObject quad = Part("quad", confirm.transform);
        quad.AddComponent<MeshFilter>().sharedMesh = Box(1f, 1f, 0f);
        quad.AddComponent<StartMenuButton>();
        quad.AddComponent<BoxCollider>();
        chooseIslandUI.SetActive(false);
    }

    static GameObject Part(string name, Transform parent)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent, false);
        return part;
    }

    static void Text(string name, Transform parent, string text)
    {
        GameObject part = Part(name, parent);
        part.AddComponent<TextMesh>().text = text;
        part.GetComponent<TextMesh>().font = new Font();
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("GUI/Text Shader"));
    }

    static Mesh Box(float x, float y, float z)
    {
        Mesh mesh = new Mesh { vertices = new[] { new Vector3(-x / 2, -y / 2, -z / 2), new Vector3(x / 2, y / 2, z / 2) } };
        mesh.RecalculateBounds();
        return mesh;
    }
}

public static class GameState
{
    public static bool currentlyLoading;
    public static bool wasInSettingsMenu;
}

public static class Settings
{
    public static bool VRLookEnabled;
}

public static class Refs
{
    public static GameObject observerMirror;
    public static bool playerControl = true;

    public static void SetPlayerControl(bool on) => playerControl = on;
}

public static class MouseLook
{
    public static bool mouseLookAndCursor = true;

    public static void ToggleMouseLookAndCursor(bool on) => mouseLookAndCursor = on;
}

// A painting that the player can hang on the ship: its canvas shows the game's own art
public class ShipItemPainting : GoPointerButton
{
    public int prefabIndex;
    public int instanceId;
    public Renderer canvas;

    // The game sets its items up here; a painting of the stand-in is set up by the host
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate() { }
}

// Writes and reads a save file of "key=value" lines: the mods' data, one line a mod
public class SaveLoadManager : MonoBehaviour
{
    public string saveFile = "save.txt";
    public Dictionary<string, string> modData = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        File.WriteAllLines(saveFile, modData.Select(pair => pair.Key + "=" + pair.Value));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        GameState.currentlyLoading = true;
        modData.Clear();
        if (File.Exists(saveFile))
            foreach (string line in File.ReadAllLines(saveFile).Where(l => l.Contains("=")))
                modData[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
        StartCoroutine(FinishLoading());
    }

    IEnumerator FinishLoading()
    {
        yield return null;
        GameState.currentlyLoading = false;
    }
}
