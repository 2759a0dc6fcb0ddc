using System;
using System.IO;
using HarmonyLib;
using Host;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomPaintings.Tests
{
    // The plug-in loaded by the host on the stand-ins, played as the player would, on pictures
    // made in a folder of the test's own
    public abstract class Game : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "custom-paintings-" + Guid.NewGuid().ToString("N"));
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        protected readonly string Pictures;
        internal World World;

        protected Game()
        {
            Pictures = Path.Combine(folder, "pics");
            Directory.CreateDirectory(Pictures);
            Console.SetOut(output);
        }

        protected void Start(string pictureFolders)
        {
            // Each test loads the plug-in anew, and patches it again
            new Harmony("tests").UnpatchAll(PictureStore.Key);
            World = new World(pictureFolders, Path.Combine(folder, "data"));
        }

        // Plays the lines, then returns what was printed while they played
        protected string Play(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (string line in lines) World.Do(line);
            return output.ToString();
        }

        // A PNG (or JPG, by its name) of a colour ramp
        protected string Picture(string name, int width, int height)
        {
            string path = Path.Combine(Pictures, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] rgb = new byte[width * height * 3];
            for (int i = 0; i < rgb.Length; i++) rgb[i] = (byte)(i / 3 % width * 255 / width);
            using (Stream stream = File.Create(path))
            {
                if (name.EndsWith(".png")) new ImageWriter().WritePng(rgb, width, height, ColorComponents.RedGreenBlue, stream);
                else new ImageWriter().WriteJpg(rgb, width, height, ColorComponents.RedGreenBlue, stream, 90);
            }
            return path;
        }

        // The texture on a painting's picture quad
        internal Texture2D Shown(int painting) =>
            (Texture2D)World.Paintings[painting - 1].canvas.transform.Find("Custom Paintings picture")
                .GetComponent<MeshRenderer>().sharedMaterial.mainTexture;

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }
    }
}
