/*
 * Tests the Select Images screen reached from a custom patient. It covers the warning for an empty
 * selection, importing and capturing images shown as thumbnails, cancelling a pick and deleting by
 * long press. It also checks that images survive the activity being recreated while the camera is
 * open.
 */
using System.IO;
using Xunit;

namespace FullDicomConverter.Tests
{
    public class SelectImagesTests
    {
        [Fact]
        public void ImportedAndCapturedImagesShowAsThumbnailsThatCanBeDeleted()
        {
            using (var phone = new Phone())
            {
                var png = TestImage.Write(phone.Home, "a.png", 300, 200);
                var jpeg = TestImage.Write(phone.Home, "b.jpg", 80, 60);
                // screens[5] follows OK with no images. screens[12] follows the capture pick,
                // screens[14] the cancelled import, screens[16] the delete and screens[17] the
                // final OK.
                var screens = phone.Run("menu action_custom_patient", "type CustomPatientIdEditText 1", "type CustomPatientNameEditText A", "menu CustomPatientOkButton",
                    "menu SelectImagesMenuOkButton", "button OK",
                    "menu SelectImagesMenuImport", "pick " + png, "menu SelectImagesMenuImport", "pick " + jpeg, "menu SelectImagesMenuCapture", "pick " + png,
                    "menu SelectImagesMenuImport", "cancel", "hold SelectImagesGridView 1", "choose Delete Image", "menu SelectImagesMenuOkButton");

                Assert.Contains("dialog: Full Dicom Converter: Please select at least one image to dicomize. [OK]\n", screens[5]);
                // The 300 by 200 PNG is expected as a 100 by 67 thumbnail (200 × 100 / 300 ≈
                // 66.7), while the 80 by 60 JPEG is listed at its own size.
                Assert.Contains("SelectImagesGridView: 3 rows\n  [0] ThumbImage: 100x67 image | ThumbProgress: gone\n"
                    + "  [1] ThumbImage: 80x60 image | ThumbProgress: gone\n  [2] ThumbImage: 100x67 image | ThumbProgress: gone\n", screens[12]);
                // The capture is expected to leave exactly one JPEG in Pictures/FullDicomConverter
                // under the phone's home folder.
                Assert.Single(Directory.GetFiles(Path.Combine(phone.Home, "Pictures", "FullDicomConverter"), "*.jpg"));
                Assert.Contains("SelectImagesGridView: 3 rows\n", screens[14]);
                // Holding row 1 and choosing Delete removes the JPEG, leaving the imported PNG and
                // the captured copy.
                Assert.Contains("SelectImagesGridView: 2 rows\n  [0] ThumbImage: 100x67 image | ThumbProgress: gone\n"
                    + "  [1] ThumbImage: 100x67 image | ThumbProgress: gone\n", screens[16]);
                Assert.StartsWith("== DicomizeActivity: Dicomize | A\n", screens[17]);
            }
        }

        [Fact]
        public void ImagesAndTheCapturedImageOutliveTheActivityBeingRecreatedWhileTheCameraIsOpen()
        {
            using (var phone = new Phone())
            {
                var png = TestImage.Write(phone.Home, "a.png", 300, 200);
                // screens[8] follows the recreate while the camera is open, and screens[9] follows
                // the capture pick that arrives afterwards.
                var screens = phone.Run("menu action_custom_patient", "type CustomPatientIdEditText 1", "type CustomPatientNameEditText A", "menu CustomPatientOkButton",
                    "menu SelectImagesMenuImport", "pick " + png, "menu SelectImagesMenuCapture", "recreate", "pick " + png);

                Assert.Contains("SelectImagesGridView: 1 rows\n", screens[8]);
                // A second row means the pending capture was still delivered to the recreated
                // activity.
                Assert.Contains("SelectImagesGridView: 2 rows\n", screens[9]);
                Assert.DoesNotContain("error:", screens[9]);
            }
        }
    }
}
