/*
 * Unit-tests the static rules behind the menu and paintings without starting the game. It covers
 * parsing the folder setting; listing, filtering and paging folders; parsing border colors; sizing
 * textures; laying a picture into a frame; and the pixel filter. Each test calls a rule directly
 * with small inputs and checks exact outputs.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CustomPaintings.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FolderSettingIsSplitTrimmedAndRepeatsDropped()
        {
            // Segments are trimmed and empty ones dropped. c:\pictures counts as a repeat of
            // C:\Pictures, so repeats compare without case and the first spelling is kept.
            Assert.Equal(new[] { "C:\\Pictures", "/home/me/art" },
                PictureLibrary.ParseFolders(" C:\\Pictures ;; /home/me/art;c:\\pictures ; "));
        }

        [Fact]
        public void ListingHasFoldersThenPicturesByNameOrSaysWhyItIsEmpty()
        {
            // A fresh folder under the temp path, removed in finally even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "custom-paintings-list-" + System.Guid.NewGuid().ToString("N"));
            foreach (string sub in new[] { "b", "A" }) Directory.CreateDirectory(Path.Combine(folder, sub));
            foreach (string file in new[] { "z.PNG", "a.jpeg", "m.jpg", "notes.txt" }) File.WriteAllText(Path.Combine(folder, file), "");
            try
            {
                string problem;
                var listing = PictureLibrary.List(folder, out problem);
                // Folders come before files, and each group is ordered by name without case (A
                // before b). notes.txt is left out, while .PNG and .jpeg count as pictures.
                Assert.Equal(new[] { "A", "b", "a.jpeg", "m.jpg", "z.PNG" }, listing.Select(e => e.Name));
                Assert.Equal(new[] { true, true, false, false, false }, listing.Select(e => e.IsFolder));
                Assert.Null(problem);

                // A missing folder gives an empty listing and a problem text naming it, with no
                // exception.
                Assert.Empty(PictureLibrary.List(Path.Combine(folder, "gone"), out problem));
                Assert.Contains("gone", problem);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FilterMatchesNamesInAnyCaseAndAnEmptyQueryKeepsAll()
        {
            var listing = new[] { "/p/Harbour.png", "/p/ship.jpg", "/p/harbours" }
                .Select(p => new LibraryEntry { Path = p }).ToList();
            // Matching is on the last path part and ignores case, so HARB finds Harbour.png and
            // the folder harbours but drops ship.jpg.
            Assert.Equal(new[] { "Harbour.png", "harbours" }, PictureLibrary.Filter(listing, "HARB").Select(e => e.Name));
            // A query of only whitespace keeps all three entries.
            Assert.Equal(3, PictureLibrary.Filter(listing, " ").Count);
        }

        [Fact]
        public void PageCountIsAtLeastOne()
        {
            // Zero items still count as one page. Twenty items fit one page of 20, and 21 need
            // two.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { 0, 20, 21 }.Select(n => PictureLibrary.PageCount(n, 20)));
        }

        [Fact]
        public void ParseColorTakesOnlyHashAndSixHexDigits()
        {
            float r, g, b;
            // #FF8000 gives 1, 128/255 and 0, with each channel a byte divided by 255.
            Assert.True(PictureFit.ParseColor("#FF8000", out r, out g, out b));
            Assert.Equal(new[] { 1f, 128 / 255f, 0f }, new[] { r, g, b });
            // A missing hash, too few digits, non-hex digits, a sign and null all fail and leave
            // every channel at 0.
            foreach (string bad in new[] { "FF8000", "#FF80", "#GG0000", "#-FFFFF", null })
            {
                Assert.False(PictureFit.ParseColor(bad, out r, out g, out b));
                Assert.Equal(new[] { 0f, 0f, 0f }, new[] { r, g, b });
            }
        }

        /// <summary>
        /// 4000x2000 over max 1024 halves to 1024x512, and 300x600 is under max so it stays. 5000x2
        /// scales to 1024 wide, and its height, 2*1024/5000, is below one yet expected as 1.
        /// </summary>
        [Theory]
        [InlineData(4000, 2000, 1024, 1024, 512)]
        [InlineData(300, 600, 1024, 300, 600)]
        [InlineData(5000, 2, 1024, 1024, 1)]
        public void TargetSizeKeepsTheAspectAndNeverEnlarges(int width, int height, int max, int w, int h)
        {
            int targetWidth, targetHeight;
            PictureFit.TargetSize(width, height, max, out targetWidth, out targetHeight);
            Assert.Equal((w, h), (targetWidth, targetHeight));
        }

        [Fact]
        public void LayoutCropsForFillFitsInsideForFitAndCoversForStretch()
        {
            Vector2 size;
            Rect uv;
            // A picture of aspect 2 in a frame of aspect 1 under Fill fills the frame. The crop is
            // centred and shows half the width, starting at 0.25.
            PictureFit.Layout(FitMode.Fill, 2f, 1f, out size, out uv);
            Assert.Equal((1f, 1f, 0.25f, 0f, 0.5f, 1f), (size.x, size.y, uv.x, uv.y, uv.width, uv.height));
            // A taller picture crops the height instead: half the height, starting at 0.25.
            PictureFit.Layout(FitMode.Fill, 0.5f, 1f, out size, out uv);
            Assert.Equal((0f, 0.25f, 1f, 0.5f), (uv.x, uv.y, uv.width, uv.height));
            // Fit of aspect 0.5 into 1.5 shrinks the width to 0.5/1.5 = 1/3 and shows the whole
            // picture. Fit of 3 into 1.5 instead shrinks the height to 1.5/3 = 0.5.
            PictureFit.Layout(FitMode.Fit, 0.5f, 1.5f, out size, out uv);
            Assert.Equal((1f / 3f, 1f, 1f, 1f), (size.x, size.y, uv.width, uv.height));
            PictureFit.Layout(FitMode.Fit, 3f, 1.5f, out size, out uv);
            Assert.Equal((1f, 0.5f), (size.x, size.y));
            // Stretch fills the frame and shows the whole picture.
            PictureFit.Layout(FitMode.Stretch, 3f, 1.5f, out size, out uv);
            Assert.Equal((1f, 1f, 0f, 1f), (size.x, size.y, uv.x, uv.width));
        }

        [Fact]
        public void FiltersPixelateIntoBlocksAndNoneReturnsTheInput()
        {
            byte[] rgb = new byte[1000 * 500 * 3];
            int width, height;
            // Pixel at strength 100 reduces 1000x500 to 32x16, which keeps the 2:1 shape.
            PictureFilters.Apply(PictureFilter.Pixel, 100, rgb, 1000, 500, out width, out height);
            Assert.Equal((32, 16), (width, height));
            // None returns the very input array, with its size unchanged.
            Assert.Same(rgb, PictureFilters.Apply(PictureFilter.None, 100, rgb, 1000, 500, out width, out height));
            Assert.Equal((1000, 500), (width, height));
        }
    }
}
