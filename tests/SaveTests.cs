/*
 * Checks that painting choices are written to and read back from the game's save: a full round
 * trip, a record that does not match the painting, and a save whose picture data cannot be read.
 * PictureStore holds the records, and Serialize turns them into the text stored after
 * PictureStore.Key in the save file.
 */
using System.IO;
using Xunit;

namespace CustomPaintings.Tests
{
    public class SaveTests : Game
    {
        [Fact]
        public void ChoicesComeBackAfterALoad()
        {
            Picture("tall.png", 100, 200);
            Picture("wide.png", 400, 200);
            Start(Pictures);
            // Painting 1 gets wide.png with Fit and a border, and painting 2 gets tall.png with
            // Stretch. The screen after this is the reference.
            Play("alt 1", "click pics", "click thumbnail 1", "alt 1", "click Fit", "click border #E8DCC0", "click Close",
                 "alt 2", "click thumbnail 0", "alt 2", "click Stretch", "click Close", "frames 10");
            string chosen = Play("show");
            Assert.Contains("painting 1: wide.png, Fit, border #E8DCC0", chosen);
            // After saving, both paintings change so the screen differs, and load must then
            // restore the reference screen exactly.
            Play("save", "alt 1", "click Original Art", "alt 2", "click thumbnail 1", "frames 10");
            Assert.NotEqual(chosen, Play("show"));
            Assert.Equal(chosen, Play("load", "frames 10", "show"));
        }

        [Fact]
        public void ARecordOfAnotherPrefabIsNotApplied()
        {
            PictureStore saved = new PictureStore();
            // Picture's return value supplies the file path. The record's second number is 99
            // rather than the 10 that painting 1 is recorded under, so load leaves original art.
            saved.Set(101, 99, Picture("a.png", 40, 20), FitMode.Fill, null);
            Start(Pictures);
            File.WriteAllText(World.Saves.saveFile, PictureStore.Key + "=" + saved.Serialize());
            Assert.Contains("painting 1: original art\n", Play("load", "frames 10", "show"));
        }

        [Theory]
        [InlineData("{\"Pictures\":[{\"InstanceId\":101,")]
        [InlineData("{\"Pictures\":[],\"Schema\":2}")]
        public void AnUnreadableSaveLoadsNothingAndIsKeptUntilAPaintingChanges(string text)
        {
            Picture("a.png", 40, 20);
            Start(Pictures);
            Play("alt 1", "click pics", "click thumbnail 0", "frames 10");
            File.WriteAllText(World.Saves.saveFile, PictureStore.Key + "=" + text);
            // Load reports the failure and shows original art, and the following save leaves the
            // unread text in the file word for word.
            string screen = Play("load", "frames 10", "show", "save");
            Assert.Contains("Could not read the pictures of the save", screen);
            Assert.Contains("painting 1: original art\n", screen);
            Assert.Contains("Kept the pictures of the save as they were", screen);
            Assert.Equal(PictureStore.Key + "=" + text, File.ReadAllText(World.Saves.saveFile).Trim());

            // Once a painting changes, the save is rewritten from the current records, such as
            // painting 2's InstanceId 102.
            Play("alt 2", "click thumbnail 0", "save");
            Assert.Contains("\"InstanceId\":102", File.ReadAllText(World.Saves.saveFile));
        }
    }
}
