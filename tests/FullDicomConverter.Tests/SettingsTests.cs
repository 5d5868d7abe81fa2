/*
 * Tests the settings screen. It covers values that persist across two starts of the app in one
 * home folder, refusal of an empty local AE title, and ports that are not valid numbers becoming
 * 0. It also covers the PACS, RIS and terms dialogs. A last test calls the app's network helper
 * in-process and compares its result with this machine's addresses.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Android.Runtime;
using FullDicomConverter.Android;
using Xunit;

namespace FullDicomConverter.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EditedSettingsAreSavedOnLeavingAndLoadedAtTheNextStart()
        {
            using (var phone = new Phone())
            {
                // screens[2] follows the institution pref, and screens[5] follows going home.
                var screens = phone.Run("menu action_settings", "pref institution General Hospital", "pref pacs1_port 11112", "pref ris2_aet RIS2", "menu home");

                Assert.Contains("pref institution: Institution = General Hospital\n", screens[2]);
                Assert.StartsWith("== MainActivity", screens[5]);
                // A second Run on the same Phone starts the app afresh with the same home folder,
                // so these values must have been saved there.
                var settings = phone.Run("menu action_settings")[1];
                Assert.Contains("pref version: Version = 1.0\n", settings);
                Assert.Contains("pref institution: Institution = General Hospital\n", settings);
                Assert.Contains("pref pacs1_port: PACS Port = 11112\n", settings);
                Assert.Contains("pref ris2_aet: RIS AE Title = RIS2\n", settings);
            }
        }

        [Fact]
        public void AnEmptyLocalAeTitleIsRefused()
        {
            using (var phone = new Phone())
            {
                // "pref local_aet" gives no value, and the empty title is refused with a toast,
                // keeping FDV_SCU on screen and after restart.
                var screens = phone.Run("menu action_settings", "pref local_aet", "back");

                Assert.Contains("toast: Local AE Title cannot be empty", screens[2]);
                Assert.Contains("pref local_aet: Local AE Title = FDV_SCU\n", screens[2]);
                Assert.Contains("pref local_aet: Local AE Title = FDV_SCU\n", phone.Run("menu action_settings")[1]);
            }
        }

        [Fact]
        public void APortThatIsNoNumberIsSetToZero()
        {
            using (var phone = new Phone())
            {
                // Both "abc" and 99999999999, which is beyond the range of an int, are expected to
                // give 0 without an error line on any screen.
                var screens = phone.Run("menu action_settings", "pref pacs1_port 11112", "pref pacs1_port abc", "pref ris1_port 99999999999");

                Assert.Contains("pref pacs1_port: PACS Port = 0\n", screens[3]);
                Assert.Contains("pref ris1_port: RIS Port = 0\n", screens[4]);
                Assert.DoesNotContain("error:", string.Concat(screens));
            }
        }

        [Fact]
        public void NetworkAndTermsDialogsShowTheSavedValuesAndTheEula()
        {
            using (var phone = new Phone())
            {
                phone.Run("menu action_settings", "pref pacs2_address 127.0.0.1", "pref pacs2_port 11112", "pref ris1_aet RIS1", "back");
                // screens[2] follows opening PACS, screens[4] follows opening RIS, and screens[6]
                // follows opening terms. The screens in between follow the cancel, save and close
                // taps, which must leave no dialog.
                var screens = phone.Run("menu action_settings", "pref pacs", "tap settings_pacs_cancel", "pref ris", "tap settings_pacs_save", "pref terms", "tap settings_terms_close");

                Assert.Contains("dialog: PACS\n", screens[2]);
                Assert.Contains("  settings_pacs_address2: 127.0.0.1\n  settings_pacs_port2: 11112\n", screens[2]);
                Assert.DoesNotContain("dialog:", screens[3]);
                Assert.Contains("dialog: RIS\n", screens[4]);
                // The RIS dialog reuses the settings_pacs_ field ids, so RIS 1's AE title shows in
                // settings_pacs_aet1.
                Assert.Contains("  settings_pacs_aet1: RIS1\n", screens[4]);
                Assert.DoesNotContain("dialog:", screens[5]);
                Assert.Contains("  terms_and_conditions: Full Dicom Converter - Terms of Use\n", screens[6]);
                Assert.DoesNotContain("dialog:", screens[7]);
            }
        }

        [Fact]
        public void WifiIpAddressIsOneOfThisMachinesAddresses()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString());

            // The application object is built directly with a zero handle and DoNotTransfer
            // ownership.
            Assert.Contains(NetworkHelpers.GetDeviceIpAddress2(new FullDicomConverterApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)), addresses);
        }
    }
}
