/*
 * Round-trip tests for Settings persistence in a fresh folder. Saved values load back, and a
 * missing or unparsable file yields the defaults (0,0), false and 100. A save whose text is
 * shorter than the file already there still loads correctly.
 */
using System.Drawing;
using System.IO;
using ProjectTako;
using Xunit;

namespace Tako.Tests
{
    public class SettingsTests : TempFolder
    {
        private static void AssertLoads(Point startLocation, bool autoSelect, int transparencyLevel)
        {
            // Every field is seeded with a value other than the expected one, so a Load that
            // leaves a field untouched fails the check.
            Settings loaded = new Settings { StartLocation = new Point(7, 7), AutoSelect = !autoSelect, TransparencyLevel = 7 };
            loaded.Load();
            Assert.Equal(startLocation, loaded.StartLocation);
            Assert.Equal(autoSelect, loaded.AutoSelect);
            Assert.Equal(transparencyLevel, loaded.TransparencyLevel);
        }

        [Fact]
        public void SaveThenLoadGivesBackTheValues()
        {
            new Settings { StartLocation = new Point(12, 34), AutoSelect = true, TransparencyLevel = 55 }.Save();
            AssertLoads(new Point(12, 34), true, 55);
        }

        [Fact]
        public void MissingOrMalformedFileLoadsTheDefaults()
        {
            AssertLoads(new Point(0, 0), false, 100);
            File.WriteAllText("settings/global.json", "not json");
            AssertLoads(new Point(0, 0), false, 100);
        }

        [Fact]
        public void ShorterSaveOverALongerOneStillLoads()
        {
            new Settings { StartLocation = new Point(-12345, -67890), AutoSelect = true, TransparencyLevel = 100 }.Save();
            // The first save's text is longer, with coordinates -12345 and -67890, so any of its
            // tail left after this write would break the load or leak old values.
            new Settings { StartLocation = new Point(1, 2), TransparencyLevel = 10 }.Save();
            AssertLoads(new Point(1, 2), false, 10);
        }
    }
}
