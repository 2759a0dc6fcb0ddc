/*
 * Checks what choosing a picture does to a painting: the texture's size and format, the fit mode
 * and border, the return to the game's own art, texture sharing and reuse, and a file that fails
 * to decode. Each test opens the menu with alt 1 or alt 2 and picks a thumbnail. It lets frames
 * pass so loading completes, then reads the painting's line from show or the texture itself
 * through Shown.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace CustomPaintings.Tests
{
    public class PaintingTests : Game
    {
        [Fact]
        public void AChosenPictureShowsAtMostMaxSizeCompressedAndTheMenuCloses()
        {
            Picture("wide.png", 1600, 800);
            Start(Pictures);
            // 1600x800 is halved to fit Max size 1024, giving 1024x512. The frame is 0.60x0.40,
            // aspect 1.5, so Fill of a 2:1 picture shows 1.5/2 = 0.75 of the width and the full
            // height.
            string screen = Play("alt 1", "click pics", "click thumbnail 0", "frames 10", "show");
            Assert.Contains("mouse look on, player control on\npainting 1: wide.png, Fill, texture 1024x512 DXT1, picture 0.60x0.40 showing 0.75x1.00 of it\n", screen);
        }

        [Fact]
        public void FillFitStretchAndTheBorderChangeThePaintingAtOnce()
        {
            Picture("tall.jpg", 100, 200);
            Start(Pictures);
            // Choosing closes the menu, so alt 1 reopens it. For the 1:2 picture, Fill keeps the
            // full width and shows 0.5/1.5 = 0.33 of the height; 100x200 is under Max size, so the
            // texture keeps its size.
            Assert.Contains("painting 1: tall.jpg, Fill, texture 100x200 DXT1, picture 0.60x0.40 showing 1.00x0.33",
                Play("alt 1", "click pics", "click thumbnail 0", "frames 10", "alt 1", "show"));
            // Fit keeps the whole picture inside the frame at the full height of 0.40, so the
            // width is 0.40 × 0.5 = 0.20. The border swatch appears among the controls.
            string screen = Play("click Fit", "click border #FFFFFF", "show");
            Assert.Contains("  [border #FFFFFF 0.22x0.22]", screen);
            Assert.Contains("painting 1: tall.jpg, Fit, border #FFFFFF, texture 100x200 DXT1, picture 0.20x0.40 showing 1.00x1.00", screen);
            // Under Stretch, neither the border buttons nor the painting's border appear, and the
            // picture covers the whole frame.
            screen = Play("click Stretch", "show");
            Assert.DoesNotContain("[border", screen);
            Assert.Contains("painting 1: tall.jpg, Stretch, texture 100x200 DXT1, picture 0.60x0.40 showing 1.00x1.00", screen);
        }

        [Fact]
        public void OriginalArtShowsTheGamesArtAndDropsTheRecord()
        {
            Picture("a.png", 40, 20);
            Start(Pictures);
            Play("alt 1", "click pics", "click thumbnail 0", "frames 10");
            PictureRecord record;
            // The choice is recorded under the pair 101, 10, and Original Art removes that record.
            Assert.True(Plugin.Store.TryGet(101, 10, out record));
            Assert.Contains("painting 1: original art\n", Play("alt 1", "click Original Art", "show"));
            Assert.False(Plugin.Store.TryGet(101, 10, out record));
        }

        [Fact]
        public void PaintingsShareATextureAndSettingChangesReloadIt()
        {
            Picture("a.png", 400, 200);
            Start(Pictures);
            // Both paintings take the same file, and one Texture2D object serves both.
            Play("alt 1", "click pics", "click thumbnail 0", "alt 2", "click thumbnail 0", "frames 10");
            Assert.Same(Shown(1), Shown(2));
            // Changing Max size reloads the shared texture at 100x50, and it stays shared.
            Play("set Max size = 100", "frames 10");
            Assert.Same(Shown(1), Shown(2));
            Assert.Equal((100, 50, TextureFormat.DXT1), (Shown(1).width, Shown(1).height, Shown(1).format));
            // Turning Compress off reloads it uncompressed as RGB24.
            Play("set Compress = false", "frames 10");
            Assert.Equal((100, TextureFormat.RGB24), (Shown(2).width, Shown(2).format));
        }

        [Fact]
        public void AReleasedTextureIsReusedOnlyWhileItsFileAndSettingsStay()
        {
            Picture("a.png", 400, 200);
            Start(Pictures);
            Play("alt 1", "click pics", "click thumbnail 0", "frames 10");
            Texture2D first = Shown(1);
            // Releasing the texture and choosing the picture again returns the same object,
            // because neither the file nor the settings changed.
            Play("alt 1", "click Original Art", "alt 1", "click thumbnail 0", "frames 10");
            Assert.Same(first, Shown(1));

            Play("alt 1", "click Original Art");
            // Rewriting the file at 300x200 forces a new texture with the new width.
            Picture("a.png", 300, 200);
            Play("alt 1", "click thumbnail 0", "frames 10");
            Assert.Equal(300, Shown(1).width);

            // A lower Max size also forces a reload, at width 64.
            Play("alt 1", "click Original Art", "set Max size = 64", "alt 1", "click thumbnail 0", "frames 10");
            Assert.Equal(64, Shown(1).width);
        }

        [Fact]
        public void APictureThatFailsToDecodeLeavesTheOriginalArt()
        {
            string path = Path.Combine(Pictures, "broken.png");
            File.WriteAllText(path, "not a picture");
            Start(Pictures);
            // The broken file is reported with its path. The painting keeps its art, and its line
            // names the file that is not shown.
            string screen = Play("alt 1", "click pics", "click thumbnail 0", "frames 10", "show");
            Assert.Contains("Could not show " + path + "; the painting keeps its own art.", screen);
            Assert.Contains("painting 1: original art (" + path + " is not shown)", screen);
        }
    }
}
