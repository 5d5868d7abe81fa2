/*
 * Tests patient search on the main screen against a PACS and a RIS run by Servers. The PACS side
 * is filled through Servers.Store. It checks that duplicates are merged, that worklist results
 * show, that a picked row opens Select Images, and what happens with an empty term, missing
 * settings or a server that does not answer.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace FullDicomConverter.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// Formats a date the way the tests expect the app to show birth dates, using the current
        /// culture's short date pattern.
        /// </summary>
        public static string Date(int year, int month, int day)
        {
            return new DateTime(year, month, day).ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        }

        [Fact]
        public void PacsSearchListsEachMatchingPatientOnce()
        {
            using (var servers = new Servers())
            using (var phone = new Phone())
            {
                // P001 is stored twice and P002 has no birth date, so the list must merge the
                // duplicate and show an empty date after "F, ".
                servers.Store("PACS1", "DOE^JOHN P001 M 19800517", "DOE^JOHN P001 M 19800517", "DOE^JANE P002 F", "ROE^RICHARD P003 M 19600101");

                var screen = phone.Run(servers.Settings.Concat(new[] { "type search_edittext DOE*", "ime search_edittext" }).ToArray()).Last();

                // ROE^RICHARD is not listed because DOE* does not match it, which leaves 2 rows.
                Assert.Contains("patient_list: 2 rows\n  [0] line_one: DOE^JOHN | line_two: P001 | line_three: M, " + Date(1980, 5, 17) + "\n"
                    + "  [1] line_one: DOE^JANE | line_two: P002 | line_three: F, \n", screen);
                Assert.Contains("progress: Querying PACS...", screen);
            }
        }

        [Fact]
        public void RisSearchListsTheWorklistPatients()
        {
            using (var servers = new Servers())
            using (var phone = new Phone())
            {
                // The two worklist patients are not stored by the test, so they must come from the
                // RIS that servers.sh starts.
                var screen = phone.Run(servers.Settings.Concat(new[] { "menu action_ris_1", "type search_edittext *", "ime search_edittext" }).ToArray()).Last();

                Assert.Contains("patient_list: 2 rows\n", screen);
                Assert.Contains("line_one: DOE^JANE | line_two: RIS1001 | line_three: F, " + Date(1975, 4, 12) + "\n", screen);
                Assert.Contains("line_one: SMITH^JOHN | line_two: RIS1002 | line_three: M, " + Date(1962, 1, 30) + "\n", screen);
            }
        }

        [Fact]
        public void PickedPatientOpensSelectImages()
        {
            using (var servers = new Servers())
            using (var phone = new Phone())
            {
                servers.Store("PACS2", "ROE^RICHARD P003 M 19600101");

                // Choosing row 0 of the results is what opens Select Images for ROE^RICHARD.
                var screen = phone.Run(servers.Settings.Concat(new[] { "menu action_pacs_2", "type search_edittext ROE*", "ime search_edittext", "item patient_list 0" }).ToArray()).Last();

                Assert.StartsWith("== SelectImagesActivity: Select Images | ROE^RICHARD\n", screen);
            }
        }

        [Fact]
        public void EmptyTermDoesNothingAndMissingSettingsLeadToSettings()
        {
            using (var phone = new Phone())
            {
                // No settings are set here. The first ime, with an empty field, must show neither
                // a dialog nor progress (screens[1]), and screens[3] is the search with DOE*.
                var screens = phone.Run("ime search_edittext", "type search_edittext DOE*", "ime search_edittext", "button Settings");

                Assert.DoesNotContain("dialog:", screens[1]);
                Assert.DoesNotContain("progress:", screens[1]);
                Assert.Contains("dialog: Full Dicom Converter: Please check your PACS settings. [OK] [Settings]\n", screens[3]);
                Assert.StartsWith("== SettingsActivity", screens[4]);
            }
        }

        [Fact]
        public void ServerThatDoesNotAnswerShowsAnError()
        {
            using (var phone = new Phone())
            {
                var port = Servers.FreePort();
                // PACS 1 and RIS 1 share one free port with no listener. screens[10] follows the
                // PACS search, and screens[14] follows the RIS search after dismissing the dialog
                // and switching to RIS 1.
                var screens = phone.Run("menu action_settings", "pref pacs1_address 127.0.0.1", "pref pacs1_port " + port, "pref pacs1_aet PACS1",
                    "pref ris1_address 127.0.0.1", "pref ris1_port " + port, "pref ris1_aet RIS1", "back",
                    "type search_edittext DOE*", "ime search_edittext", "button OK", "menu action_ris_1", "type search_edittext DOE*", "ime search_edittext");

                Assert.Contains("dialog: Full Dicom Converter: An error occurred querying PACS. [OK]\n", screens[10]);
                // The search term stays in the field after the error.
                Assert.Contains("search_edittext: DOE*\n", screens[10]);
                Assert.Contains("dialog: Full Dicom Converter: An error occurred querying RIS. [OK]\n", screens[14]);
            }
        }
    }
}
