/*
 * Drives the custom patient form through one start of the app. It checks that OK refuses a missing
 * ID and then a missing name. It checks the gender menu, setting and clearing the birth date, and
 * that a filled form opens Select Images.
 */
using Xunit;

namespace FullDicomConverter.Tests
{
    public class CustomPatientTests
    {
        [Fact]
        public void OkChecksTheIdAndTheNameThenOpensSelectImagesForThePatient()
        {
            using (var phone = new Phone())
            {
                // Phone.Run gives the first screen at index 0 and then one screen after each
                // command, so screens[n] is the screen after the nth command; for example,
                // screens[5] follows the second OK press.
                var screens = phone.Run("menu action_custom_patient", "menu CustomPatientOkButton", "button OK",
                    "type CustomPatientIdEditText AB 12", "menu CustomPatientOkButton", "button OK",
                    "tap CustomPatientGenderEditText", "choose Male", "tap CustomPatientBirthdateEditText", "date 1980-05-17",
                    "tap CustomPatientBirthdateEditText", "button Clear", "type CustomPatientNameEditText Doe John", "menu CustomPatientOkButton");

                Assert.Contains("dialog: Full Dicom Converter: Please provide a patient ID. [OK]\n", screens[2]);
                Assert.Contains("dialog: Full Dicom Converter: Please provide a patient name. [OK]\n", screens[5]);
                Assert.Contains("context menu: Select Gender: (Empty) | Male | Female\n", screens[7]);
                Assert.Contains("CustomPatientGenderEditText: Male\n", screens[8]);
                // The field shows the date in the current culture's short pattern, while the date
                // dialog at the next tap shows it as 1980-05-17.
                Assert.Contains("CustomPatientBirthdateEditText: " + SearchTests.Date(1980, 5, 17) + "\n", screens[10]);
                Assert.Contains("dialog: Birth Date: 1980-05-17 [Cancel] [OK] [Clear]\n", screens[11]);
                Assert.Contains("CustomPatientBirthdateEditText: \n", screens[12]);
                // The test expects the typed name "Doe John" in the title as Doe^John, with ^
                // where the space was.
                Assert.StartsWith("== SelectImagesActivity: Select Images | Doe^John\n", screens[14]);
            }
        }
    }
}
