/*
 * Checks that MUIString reads English captions from the INI shipped beside the test binaries, and
 * that any lookup it cannot satisfy yields an empty string rather than null.
 */
using System;
using System.Linq;
using MUI;
using Xunit;

namespace MUI.Tests
{
    public class MUIStringTests
    {
        private static readonly string[] CaptionKeys = new string[] {
            "TITLE_BRIGHTNESS", "TITLE_VOLUME", "TITLE_RESOLUTION", "TITLE_ASUSAPPLICATION",
            "BUBBLE_CURRENTBOOTTIME", "MSG_RESOLUTION_NOTIFY", "MSG_RESOLUTION_COUNTDOWN" };

        [Fact]
        public void ShippedIniGivesEveryCaptionInEnglish()
        {
            // The relative name is combined with the application base directory, so the INI must
            // be copied into the test output folder.
            MUIString muiString = new MUIString("ControlDeck.ini", 1033);

            foreach (string key in CaptionKeys)
            {
                Assert.NotEqual("", muiString.GetString(key));
            }
            // SP_ResolutionControlBar turns every "x" into the native countdown's seconds.
            Assert.Single(muiString.GetString("MSG_RESOLUTION_COUNTDOWN").Where(c => c == 'x'));
        }

        [Fact]
        public void MissingSectionKeyOrFileGivesEmptyString()
        {
            // Each line covers one fallback: an absent language section, an absent key, then an
            // absent file.
            Assert.Equal("", new MUIString("ControlDeck.ini", 1041).GetString("TITLE_BRIGHTNESS"));
            Assert.Equal("", new MUIString("ControlDeck.ini", 1033).GetString("NO_SUCH_KEY"));
            Assert.Equal("", new MUIString("NoSuchFile.ini", 1033).GetString("TITLE_BRIGHTNESS"));
        }
    }
}
