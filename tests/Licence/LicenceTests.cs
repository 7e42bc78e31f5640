/*
 * Drives licence checks through the app's scenes and the static LicenseRuntime state: the Start
 * scene's modal, the settings licence tab, the unlicensed YouTube trial gate, and a licence host
 * that denies every key when its key file holds none. Because LicenseRuntime is shared static
 * state, each wait matches both completion and the key that was checked.
 */
using System;
using System.IO;
using System.Reflection;
using JalriTor.App;
using JalriTor.Beta.Networking;
using JalriTor.UI.Broadcast;
using TNet;
using UnityEngine;
using Xunit;

namespace JalriTor.Tests.Licence
{
    public class LicenceTests : AppTest
    {
        private const string Modal = "AppRoot/LicenseModal/licensedModalCover/";
        private const string Tab = "GlobalSettingsCanvas/Settings/licenseTabRoot/";

        public LicenceTests() : base(withServices: true) { }

        /// <summary>
        /// Requiring the key as well as completion keeps an earlier finished check for a different
        /// key from ending the wait too soon. The default key is the one checked when the app
        /// starts.
        /// </summary>
        private static void WaitForCheck(string key = "TEST-KEY-123")
            => RunUntil(() => LicenseRuntime.ValidationCompleted && LicenseRuntime.LastLicenseKey == key, 10f, "the licence check");

        [Fact]
        public void StartCheckIsRefusedAndLimitedModeClosesTheModal()
        {
            EngineHost.LoadScene(Scenes.Start);
            // The modal shows "Checking License" as soon as the scene loads, before the check
            // finishes.
            Assert.Contains(Modal + "titleText text=\"Checking License\"", Show());
            WaitForCheck();
            string shown = Show();
            Assert.Contains(Modal + "titleText text=\"Invalid License\"", shown);
            Assert.Contains(Modal + "messageText text=\"License not found.\\nStreaming is unavailable in limited mode.\"", shown);
            Assert.False(LicenseRuntime.IsLicensed);

            // Limited mode closes the modal but still leaves streaming off.
            Do("click " + Modal + "limitedModeButton");
            Assert.DoesNotContain(Modal, Show());
            Assert.True(LicenseRuntime.IsLimitedMode);
            Assert.False(LicenseRuntime.CanStream);
        }

        [Fact]
        public void SettingsLicenceTabRefusesAnEmptyKeyThenTheTypedKey()
        {
            StartApp();
            WaitForCheck();
            Do("click " + Modal + "limitedModeButton");
            Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 3");
            Do("click GlobalSettingsCanvas/Settings/Tabs/licenseTabButton");
            Do("type " + Tab + "licenseKeyInput");
            // Saving with the key field empty is refused in the tab, and no new check runs, so the
            // last checked key is unchanged.
            Do("click GlobalSettingsCanvas/Settings/saveButton");
            Assert.Contains(Tab + "licenseStatusValue text=\"Enter a license key.\"", Show());
            Assert.Equal("TEST-KEY-123", LicenseRuntime.LastLicenseKey);

            // Only the settings typed below lead the connector to the licence API.
            Connector connector = Find<Connector>();
            // Clearing both URLs and the key makes the next check run on the empty key, which is
            // denied with the same message.
            connector.licenseApiBaseUrl = connector.legacyLicenseKeysUrl = connector.licenseKey = "";
            connector.ValidateLicenseNow();
            WaitForCheck("");
            Assert.Equal("Enter a license key.", LicenseRuntime.DenyReason);

            // The API base and the legacy keys URL both point at the test services process, so
            // ABCD-1234 gets a real "not found" answer.
            Do("type " + Tab + "licenseApiBaseUrlInput " + ServicesProcess.Url);
            Do("type " + Tab + "licenseFallbackKeysUrlInput " + ServicesProcess.Url + "/api/licenses/legacy-keys");
            Do("type " + Tab + "licenseKeyInput ABCD-1234");
            Do("click GlobalSettingsCanvas/Settings/saveButton");
            WaitForCheck("ABCD-1234");
            string shown = Show();
            // The denial shows in three places: the tab status, the settings status line and the
            // reopened modal.
            Assert.Contains(Tab + "licenseStatusValue text=\"License not found.\"", shown);
            Assert.Contains("Settings/statusText text=\"License denied: License not found.\"", shown);
            Assert.Contains(Modal + "titleText text=\"Invalid License\"", shown);
            Assert.False(LicenseRuntime.IsLicensed);
        }

        [Theory]
        [InlineData("denied")]
        [InlineData("limited")]
        public void YouTubeTrialGateFollowsLicenseRuntime(string state)
        {
            StartApp(Scenes.Cricket);
            WaitForCheck();
            if (state == "limited") Do("click " + Modal + "limitedModeButton");

            var panel = Find<BroadcastPanelController>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // The trial starter is private, so reflection calls it with a YouTube RTMP URL. The
            // trial flag must then be set both when the key was denied and in limited mode.
            typeof(BroadcastPanelController).GetMethod("BeginUnlicensedYoutubeTrialIfNeeded", flags)
                .Invoke(panel, new object[] { new BroadcastSettings { rtmpUrl = "rtmp://a.rtmp.youtube.com/live2/key" } });
            Assert.Equal(true, typeof(BroadcastPanelController).GetField("_unlicensedYoutubeTrialActive", flags).GetValue(panel));
        }

        // Nothing in the app sends LicenseValidate: it is sent here over the host's channel.
        [Theory]
        [InlineData(null)]
        [InlineData("# TEST-KEY-123\n\n   \n// TEST-KEY-123\n")]
        public void LicenceHostDeniesEveryKeyWhenItsFileHoldsNone(string keysFile)
        {
            // With null, the environment variable points at a file that is never written.
            // Otherwise the file holds only comment and blank lines.
            string path = Path.Combine(DataPath, "keys.txt");
            if (keysFile != null) File.WriteAllText(path, keysFile);
            Environment.SetEnvironmentVariable("JALRITOR_LICENSE_KEYS", path);
            EngineHost.LoadScene(Scenes.LicenceHost);
            RunUntil(() => Find<LicenseAuthority>() != null, 10f, "LicenseAuthority");
            // The object is inactive when the Connector is added, so Unity runs OnEnable only at
            // SetActive(true), after automatic validation has been switched off.
            var client = new GameObject("Client");
            client.SetActive(false);
            client.AddComponent<Connector>().autoValidateOnEnable = false;
            client.SetActive(true);

            // Comment-marked forms of the key and the empty key are all denied.
            foreach (string key in new[] { "TEST-KEY-123", "# TEST-KEY-123", "// TEST-KEY-123", "" })
            {
                // Resets shared state so each assertion sees only the reply to this send.
                LicenseRuntime.ResetValidationState();
                Find<LicenseAuthority>().tno.Send("LicenseValidate", TNManager.playerID, TNManager.playerID, key, "1.0", "device");
                // The assertion follows the send with no wait, so the reply is expected to be
                // applied before Send returns.
                Assert.Equal((true, false, "Missing or Invalid license key"),
                    (LicenseRuntime.ValidationCompleted, LicenseRuntime.IsLicensed, LicenseRuntime.DenyReason));
            }
        }
    }
}
