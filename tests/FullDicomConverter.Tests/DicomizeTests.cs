/*
 * End-to-end tests of turning picked images into DICOM files and sending them to a PACS. They run
 * the app against the servers started by Servers, or against a port nothing listens on. The stored
 * files are read back with dcmtk's dcmdump to check tags, UIDs and pixel bytes. Other tests check
 * the dialogs shown for undecodable images, a missing description, unset PACS settings and a
 * failed store.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FullDicomConverter.Tests
{
    public class DicomizeTests
    {
        /// <summary>
        /// Builds the commands for a male custom patient with ID, name and birth date. Each image
        /// adds an import followed by a pick of its path, and the final OK moves on to the Dicomize
        /// screen.
        /// </summary>
        private static string[] CustomPatientWithImages(params string[] images)
        {
            return new[] { "menu action_custom_patient", "type CustomPatientIdEditText AB 12", "type CustomPatientNameEditText Doe John",
                    "tap CustomPatientGenderEditText", "choose Male", "tap CustomPatientBirthdateEditText", "date 1980-05-17", "menu CustomPatientOkButton" }
                .Concat(images.SelectMany(i => new[] { "menu SelectImagesMenuImport", "pick " + i }))
                .Append("menu SelectImagesMenuOkButton")
                .ToArray();
        }

        /// <summary>dcmdump's text of a stored file; the pixel data goes to a .raw file beside it.</summary>
        private static string Dump(string file)
        {
            // The output is read to the end before the process is disposed, so the whole dump is
            // returned.
            using (var process = Process.Start(new ProcessStartInfo("dcmdump", new[] { "-q", "+W", Path.GetDirectoryName(file), file }) { RedirectStandardOutput = true }))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void ImagesAreStoredAsOneSeriesOfSecondaryCaptures()
        {
            using (var servers = new Servers())
            using (var phone = new Phone())
            {
                var small = TestImage.Write(phone.Home, "a.png", 64, 48);
                var large = TestImage.Write(phone.Home, "b.jpg", 2400, 2300);
                // servers.Settings comes first so that both PACS entries point at the test
                // servers; institution and physician are set afterwards and carried into every
                // file.
                var screens = phone.Run(servers.Settings
                    .Concat(new[] { "menu action_settings", "pref institution General Hospital", "pref physician Jane Roe", "back" })
                    .Concat(CustomPatientWithImages(small, large))
                    .Concat(new[] { "type descriptionEditText Left knee", "type commentsEditText after surgery", "type idEditText S 1",
                        "type accessionNumberEditText ACC 9", "tap dicomizeButton", "choose PACS 2" }).ToArray());

                Assert.StartsWith("== MainActivity", screens.Last());
                Assert.Contains("progress: Dicomizing 1 of 2...\nprogress: Storing 1 of 2...\nprogress: Dicomizing 2 of 2...\nprogress: Storing 2 of 2...\n"
                    + "alert: All images were dicomized and stored successfully.\n", screens.Last());
                // Files stored under the PACS2 AE title land in pacs/PACS2 of the data folder.
                // Ordering by whether the dump has instance number 2 puts false first, so dumps[0]
                // is the first image (the 64 by 48 PNG).
                var dumps = Directory.GetFiles(Path.Combine(servers.Data, "pacs", "PACS2"), "SC_*").Select(Dump).OrderBy(d => d.Contains("(0020,0013) IS [2]")).ToArray();
                Assert.Equal(2, dumps.Length);
                // The test expects spaces in typed text fields to come back as underscores (AB 12
                // as AB_12), while the names come back with ^. The trailing space after "US 8"
                // keeps the check from matching a longer number.
                foreach (var tag in new[] { "(0008,0016) UI =SecondaryCaptureImageStorage", "(0010,0010) PN [Doe^John]", "(0010,0020) LO [AB_12]",
                    "(0010,0030) DA [19800517]", "(0010,0040) CS [M]", "(0008,1030) LO [Left_knee]", "(0020,4000) LT [after_surgery]", "(0020,0010) SH [S_1]",
                    "(0008,0050) SH [ACC_9]", "(0008,0080) LO [General_Hospital]", "(0008,0090) PN [Jane^Roe]", "(0028,0004) CS [RGB]", "(0028,0100) US 8 " })
                {
                    Assert.All(dumps, d => Assert.Contains(tag, d));
                }
                Assert.Contains("(0020,0013) IS [1]", dumps[0]);
                Assert.Contains("(0028,0010) US 48 ", dumps[0]);
                Assert.Contains("(0028,0011) US 64 ", dumps[0]);
                // The test expects the 2400 by 2300 JPEG at half size, 1150 rows by 1200 columns,
                // while the 64 by 48 PNG keeps its size.
                Assert.Contains("(0028,0010) US 1150 ", dumps[1]);
                Assert.Contains("(0028,0011) US 1200 ", dumps[1]);
                // The match spans the study UID line and the series UID line directly after it.
                // Equal matches for both files mean one study and one series, and NotEmpty guards
                // against two empty matches comparing equal.
                var uids = dumps.Select(d => Regex.Match(d, @"\(0020,000d\) UI \[(.*?)\].*\n\(0020,000e\) UI \[(.*?)\]").Value).ToArray();
                Assert.NotEmpty(uids[0]);
                Assert.Equal(uids[0], uids[1]);
                // With +W, dcmdump prints the path of the .raw file holding the pixel data, and
                // group 1 captures that path.
                var pixels = File.ReadAllBytes(Regex.Match(dumps[0], @"\(7fe0,0010\) OB =(\S+)").Groups[1].Value);
                // Pixels are expected row by row as RGB triples, with x = i % 64 and y = i / 64;
                // for example, i = 65 is pixel (1, 1).
                Assert.Equal(Enumerable.Range(0, 64 * 48).Select(i => TestImage.Color(i % 64, i / 64)).SelectMany(c => new[] { c.Red, c.Green, c.Blue }), pixels);
            }
        }

        [Fact]
        public void AnImageThatCannotBeDecodedIsReportedAsAnError()
        {
            using (var phone = new Phone())
            {
                var image = Path.Combine(phone.Home, "a.jpg");
                File.WriteAllText(image, "no image");
                // PACS 1 points at a free port that nothing listens on, but the failure expected
                // here comes from decoding the text file, before any store is tried.
                var screens = phone.Run(new[] { "menu action_settings", "pref pacs1_address 127.0.0.1", "pref pacs1_port " + Servers.FreePort(), "pref pacs1_aet PACS1", "back" }
                    .Concat(CustomPatientWithImages(image))
                    .Concat(new[] { "type descriptionEditText Knee", "tap dicomizeButton", "choose PACS 1" }).ToArray());

                Assert.Contains("dialog: Full Dicom Converter: An error occurred creating the dicomized images. Please try again. [OK]\n", screens.Last());
                // No alert shows that the run stopped at the error dialog.
                Assert.DoesNotContain("alert:", screens.Last());
            }
        }

        [Fact]
        public void MissingDescriptionSettingsAndPacsStopTheStore()
        {
            using (var phone = new Phone())
            {
                var image = TestImage.Write(phone.Home, "a.png", 8, 8);
                // With 5 settings commands and 11 from CustomPatientWithImages, dicomizing starts
                // at command 17. screens[18] follows choosing PACS 1 without a description, and
                // screens[22] follows choosing PACS 2, which has no settings. screens[25] follows
                // the store to PACS 1's dead port, and screens[26] follows pressing Settings.
                var screens = phone.Run(new[] { "menu action_settings", "pref pacs1_address 127.0.0.1", "pref pacs1_port " + Servers.FreePort(), "pref pacs1_aet PACS1", "back" }
                    .Concat(CustomPatientWithImages(image))
                    .Concat(new[] { "tap dicomizeButton", "choose PACS 1", "button OK", "type descriptionEditText Knee", "tap dicomizeButton", "choose PACS 2",
                        "button OK", "tap dicomizeButton", "choose PACS 1", "button Settings" }).ToArray());

                Assert.Contains("dialog: Full Dicom Converter: Please enter a description. [OK]\n", screens[18]);
                Assert.Contains("dialog: Full Dicom Converter: Please check your PACS settings. [OK] [Settings]\n", screens[22]);
                Assert.Contains("dialog: Full Dicom Converter: An error occurred storing the dicomized images. Please check your PACS settings. [OK] [Settings]\n", screens[25]);
                Assert.StartsWith("== SettingsActivity", screens[26]);
            }
        }
    }
}
