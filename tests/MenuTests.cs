/*
 * Drives the picture menu through the Game harness. Each test prepares picture folders, starts
 * with a folder setting, feeds input commands to Play and asserts on the text that "show" returns:
 * the control state, the menu's lines and the paintings. Play keeps the game running between
 * calls, so each call continues from the menu state the previous one left. The tests cover the
 * default config, opening, browsing, paging, search, thumbnails, closing, and empty or missing
 * folders.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CustomPaintings.Tests
{
    public class MenuTests : Game
    {
        [Fact]
        public void TheLoaderLoadsThePlugin()
        {
            // A null folder setting leaves the defaults, which the loader writes to the single
            // file in data/config under the parent of Pictures. Single() throws if that folder
            // holds more or fewer than one file.
            Start(null);
            string config = File.ReadAllText(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Pictures), "data", "config")).Single());
            Assert.Contains("Picture folders = \n", config);
            Assert.Contains("Max size = 1024", config);
            Assert.Contains("Compress = True", config);
            Assert.NotNull(PicturePicker.Instance);
            Assert.NotNull(PictureTextures.Instance);
            // Besides the two singletons, painting 0 of the world must carry the per-painting
            // component.
            Assert.NotNull(World.Paintings[0].GetComponent<PaintingPicture>());
        }

        [Fact]
        public void AltActivateOpensTheMenuOnThePictureFolders()
        {
            // Two folders are joined by a semicolon, and each becomes a top-level entry shown by
            // its last path part, pics and pics2.
            Start(Pictures + ";" + Pictures + "2");
            string screen = Play("alt 1", "show");
            // Opening the menu turns off mouse look and player control, and later tests check that
            // closing turns them back on.
            Assert.Contains("mouse look off, player control off", screen);
            Assert.Contains("  Choose a Picture\n  Picture folders\n  [Search this folder]\n  [pics]\n  folder\n  [pics2]\n  folder\n", screen);
        }

        [Fact]
        public void WithNoFoldersTheMenuAsksForThem()
        {
            Start(null);
            Assert.Contains("Add picture folders to the Picture folders setting", Play("alt 1", "show"));
        }

        [Fact]
        public void WithoutTheGamesPanelTheErrorIsLoggedAndNothingOpens()
        {
            Start(Pictures);
            // Destroying the StartMenu object removes the game's panel, so opening fails: the
            // error is logged and the controls stay on.
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<StartMenu>().gameObject);
            string screen = Play("alt 1", "show");
            Assert.Contains("could not build its picture menu", screen);
            Assert.Contains("mouse look on, player control on", screen);
            Assert.DoesNotContain("Choose a Picture", screen);
        }

        [Fact]
        public void BrowseIntoFoldersAndBackToTheTop()
        {
            Picture("harbour/boats/skiff.png", 8, 8);
            Start(Pictures);
            // Each click descends one folder and the heading shows the path from the top folder.
            // Back climbs one level, and a Back from the top folder returns to the folder list.
            Assert.Contains("  pics / harbour / boats\n  [Back]\n", Play("alt 1", "click pics", "click harbour", "click boats", "show"));
            Assert.Contains("  pics / harbour\n", Play("click Back", "show"));
            Assert.Contains("  Picture folders\n  [Search this folder]\n  [pics]", Play("click Back", "click Back", "show"));
        }

        [Fact]
        public void MoreThanAPageTurnsWithButtonsAndTheWheel()
        {
            // Twenty-one folders overflow one page, which gives two pages.
            for (int i = 0; i < 21; i++) Directory.CreateDirectory(Path.Combine(Pictures, "folder " + i));
            Start(Pictures);
            Assert.Contains("Page 1 of 2\n  [>]", Play("alt 1", "click pics", "show"));
            // The wheel turns pages like the arrow buttons do. The last page shows [<] before its
            // count and Close after it.
            Assert.Contains("  [<]\n  Page 2 of 2\n  [Close]", Play("wheel down", "show"));
            Assert.Contains("Page 1 of 2", Play("wheel up", "show"));
            Assert.Contains("Page 2 of 2", Play("click >", "show"));
            Assert.Contains("Page 1 of 2", Play("click <", "show"));
        }

        [Fact]
        public void SearchNarrowsTheListing()
        {
            foreach (string name in new[] { "anchor", "bay", "harbour" }) Directory.CreateDirectory(Path.Combine(Pictures, name));
            Start(Pictures);
            // Typing harx and then Backspace leaves har. The underscore marks the caret of a box
            // that still takes keys, and only harbour matches.
            string screen = Play("alt 1", "click pics", "click Search this folder", "type harx", "key Backspace", "show");
            Assert.Contains("  [har_]\n  [Clear]\n  [harbour]\n  folder\n  [Fill]", screen);
            // After Return the box stops taking keys, so the q typed later is ignored. The query
            // stays harz, which matches nothing.
            Assert.Contains("  [harz]\n  [Clear]\n  Nothing here matches \"harz\".", Play("type z", "key Return", "type q", "show"));
            Assert.Contains("  [Search this folder]\n  [anchor]", Play("click Clear", "show"));
            // anchor reappears, which the query b would hide, so Delete emptied the box before
            // Return.
            Assert.Contains("  [Search this folder]\n  [anchor]", Play("click Search this folder", "type b", "key Delete", "key Return", "show"));
        }

        [Fact]
        public void ThumbnailsLoadScaledToTheirAspectOrSayTheyCannotBeRead()
        {
            // A text file named .png stays listed and ends as can't read rather than being
            // dropped.
            File.WriteAllText(Path.Combine(Pictures, "broken.png"), "not a picture");
            for (int i = 1; i <= 3; i++) Picture("wide " + i + ".png", 400, 100);
            Start(Pictures);
            // Thumbnails are numbered in name order, so broken.png is 0. Before frames pass, each
            // thumbnail says loading in a 0.70x0.35 placeholder; afterwards each 400x100 picture
            // gets a 4:1 box of 0.88x0.22 backed by a 192x48 DXT1 texture.
            Assert.Contains("  [thumbnail 3 0.70x0.35]\n  wide 3.png\n  loading\n", Play("alt 1", "click pics", "show"));
            string screen = Play("frames 20", "show");
            Assert.Contains("  [thumbnail 0 0.70x0.35]\n  broken.png\n  can't read\n", screen);
            Assert.Contains("  [thumbnail 3 0.88x0.22, texture 192x48 DXT1]\n  wide 3.png\n  [Fill]", screen);
        }

        [Fact]
        public void TheMenuClosesOnCloseOnEscapeAfterTheSearchBoxAndOnLoad()
        {
            Start(Pictures);
            Assert.Contains("mouse look on, player control on", Play("alt 1", "click Close", "show"));
            // The first Escape only leaves the search box, and the second Escape closes the menu.
            Assert.Contains("  [_]", Play("alt 1", "click Search this folder", "show"));
            Assert.Contains("  [Search this folder]", Play("key Escape", "show"));
            Assert.Contains("mouse look on, player control on", Play("key Escape", "show"));
            // Loading a save also closes an open menu.
            Assert.Contains("mouse look on, player control on", Play("alt 1", "load", "show"));
        }

        [Fact]
        public void AnEmptyOrMissingFolderSaysSo()
        {
            Directory.CreateDirectory(Path.Combine(Pictures, "empty"));
            // The second folder is never created, so it is listed at the top but fails when
            // opened.
            Start(Pictures + ";" + Path.Combine(Pictures, "gone"));
            Assert.Contains("No folders or PNG or JPG pictures here.", Play("alt 1", "click pics", "click empty", "show"));
            Assert.Contains("Could not read " + Path.Combine(Pictures, "gone"), Play("click Back", "click Back", "click gone", "show"));
        }
    }
}
