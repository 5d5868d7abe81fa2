/*
 * Checks the app's start screen by driving a Phone through scripted steps and matching the text of
 * each screen it returns. In each Run, index 0 is the screen at start and screens[i] follows the
 * i-th step. A later Run on the same phone starts again over the same Home folder, which shows
 * what the app saved.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FullDicomConverter.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensSelectPatientOnTheFirstProvider()
        {
            using (var phone = new Phone())
            {
                Assert.StartsWith("== MainActivity: Full Dicom Converter | PACS 1\n", phone.Run()[0]);
            }
        }

        [Fact]
        public void AnUnreadableSettingsFileStartsWithTheDefaults()
        {
            using (var phone = new Phone())
            {
                phone.Run("menu action_ris_2");
                // Cuts the one settings file off mid-element; Single throws if the search finds no
                // file or several.
                File.WriteAllText(Directory.GetFiles(phone.Home, "*Settings.xml", SearchOption.AllDirectories).Single(), "<Configuration><PatientDataPro");

                Assert.StartsWith("== MainActivity: Full Dicom Converter | PACS 1\n", phone.Run()[0]);
            }
        }

        [Fact]
        public void ChosenProviderClearsTheSearchAndIsLoadedAtTheNextStart()
        {
            using (var phone = new Phone())
            {
                var screens = phone.Run("type search_edittext DOE*", "menu action_ris_2");

                Assert.Contains("search_edittext: DOE*\n", screens[1]);
                Assert.StartsWith("== MainActivity: Full Dicom Converter | RIS 2\n", screens[2]);
                // Choosing a provider empties the search box that held DOE* one screen earlier.
                Assert.Contains("search_edittext: \n", screens[2]);
                Assert.StartsWith("== MainActivity: Full Dicom Converter | RIS 2\n", phone.Run()[0]);
            }
        }

        [Fact]
        public void BackClosesSelectPatientOnTheSecondPress()
        {
            using (var phone = new Phone())
            {
                // The first back returns to MainActivity, the second only shows the toast, and the
                // third closes the app.
                var screens = phone.Run("menu action_settings", "back", "back", "back");

                Assert.StartsWith("== MainActivity", screens[2]);
                Assert.Contains("toast: Press the back button once again to close the application.", screens[3]);
                Assert.StartsWith("== the app has closed", screens[4]);
            }
        }
    }
}
