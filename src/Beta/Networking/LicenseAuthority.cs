/*
 * Performs the host-side license check over TNet RFCs. On the hosting instance it loads a set of
 * valid keys from a text file and re-reads the file when its write time changes. It answers each
 * LicenseValidate call by sending LicenseResult back to the requesting player only. LicenseResult
 * runs on the receiving side and passes the decision to the scene's Connector, while non-host
 * instances neither load keys nor answer requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TNet;
using UnityEngine;

namespace JalriTor.Beta.Networking
{
    public class LicenseAuthority : TNBehaviour
    {
        [Header("Licensing")]
        [Tooltip("Path on the SERVER machine only (headless host).")]
        public string licenseKeysFilePath = "/var/www/server/licenses/keys.txt";

        public bool enableHotReload = true;
        public float hotReloadSeconds = 5f;

        [Header("Policy")]
        public int maxBitrateKbps = 8000;
        public int tokenDays = 7;

        /// <summary>
        /// Keys are matched exactly and case-sensitively. The set is rebuilt from scratch on each
        /// reload.
        /// </summary>
        private readonly HashSet<string> _validKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// This stores the write time of the last loaded file so that hot reload skips an unchanged
        /// file.
        /// </summary>
        private DateTime _lastWriteTimeUtc = DateTime.MinValue;
        /// <summary>
        /// This starts at 0, so the first Update on the host checks the file right away.
        /// </summary>
        private float _nextReloadTime = 0f;

        protected override void Awake()
        {
            base.Awake();

            // Hosting is judged by this object's channel. A non-host skips loading, so its key set
            // stays empty.
            if (!IsHostInstance())
                return;

            LoadKeysFromFile(true);
        }

        private void Update()
        {
            if (!IsHostInstance())
                return;

            if (!enableHotReload)
                return;

            // The file is checked every hotReloadSeconds of real time. A missing file keeps the
            // current keys.
            if (Time.realtimeSinceStartup >= _nextReloadTime)
            {
                _nextReloadTime = Time.realtimeSinceStartup + hotReloadSeconds;
                LoadKeysFromFile(false, true);
            }
        }

        [RFC]
        public void LicenseValidate(int senderPlayerId, string licenseKey, string appVersion, string deviceId)
        {
            if (!IsHostInstance())
                return;

            bool approved = IsKeyValid(licenseKey);
            string reason = approved ? "" : "Missing or Invalid license key";
            long expiresUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (tokenDays * 24L * 3600L);

            if (approved)
            {
                Debug.Log($"[LicenseAuthority] Approved player={senderPlayerId} device={deviceId} v{appVersion}");
            }
            else
            {
                Debug.Log($"[LicenseAuthority] Denied player={senderPlayerId} device={deviceId} v{appVersion}: {reason}");
            }

            tno.Send("LicenseResult", senderPlayerId, approved, reason, maxBitrateKbps, expiresUnix);
        }

        private bool IsHostInstance()
        {
            return TNManager.IsHosting(tno.channelID);
        }

        private bool IsKeyValid(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            key = key.Trim();
            return _validKeys.Contains(key);
        }

        /// <summary>
        /// logIfMissing limits the missing-file error to the initial load, so hot reload does not
        /// repeat it every cycle. The set is cleared only after the file has been read, so a read
        /// error leaves the old keys in place. Trimmed lines starting with "#" or "//" are skipped,
        /// and duplicates collapse into one entry.
        /// </summary>
        private void LoadKeysFromFile(bool logIfMissing, bool onlyIfChanged = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(licenseKeysFilePath))
                {
                    Debug.LogError("[LicenseAuthority] licenseKeysFilePath is empty.");
                    return;
                }

                if (!File.Exists(licenseKeysFilePath))
                {
                    if (logIfMissing)
                        Debug.LogError($"[LicenseAuthority] License key file not found: {licenseKeysFilePath}");
                    return;
                }

                DateTime newWriteTime = File.GetLastWriteTimeUtc(licenseKeysFilePath);
                if (onlyIfChanged && newWriteTime == _lastWriteTimeUtc)
                    return;

                _lastWriteTimeUtc = newWriteTime;

                string[] lines = File.ReadAllLines(licenseKeysFilePath);
                _validKeys.Clear();

                foreach (string rawLine in lines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine))
                        continue;

                    string key = rawLine.Trim();

                    // allow comments
                    if (key.StartsWith("#", StringComparison.Ordinal) ||
                        key.StartsWith("//", StringComparison.Ordinal))
                        continue;

                    _validKeys.Add(key);
                }

                Debug.Log($"[LicenseAuthority] Loaded {_validKeys.Count} license keys from {licenseKeysFilePath}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LicenseAuthority] Failed to load license keys: {ex.Message}");
            }
        }

        [RFC]
        public void LicenseResult(bool isAllowed, string reason, int serverMaxBitrateKbps, long serverExpiresUnix)
        {
            Connector connector = FindFirstObjectByType<Connector>();
            if (connector == null)
            {
                Debug.LogError("[LicenseAuthority] LicenseResult received, but no Connector was found in scene.");
                return;
            }

            connector.ApplyLicenseResult(isAllowed, reason, serverMaxBitrateKbps, serverExpiresUnix);
        }
    }
}
