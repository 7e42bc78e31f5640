/*
 * Runs license activation for the client. A resolved key and a device id are posted as JSON to an
 * activation endpoint, and the reply becomes an allowed or denied result. BeginLicenseValidation
 * resets local and LicenseRuntime state, then starts ValidateLicenseRoutine as the single tracked
 * coroutine. Each run that completes ends in ApplyLicenseResult or Fail. Both update the public
 * status fields, LicenseRuntime and the stored settings status, then raise OnLicenseValidated.
 * Unreachable servers, HTTP errors, unparseable replies and non-explicit denials may still be
 * approved by TryLegacyFallback, which looks the key up in a plain text list.
 */
using System;
using System.Collections;
using System.Text;
using JalriTor.UI.Broadcast;
using TNet;
using UnityEngine;
using UnityEngine.Networking;

namespace JalriTor.Beta.Networking
{
    [RequireComponent(typeof(TNObject))]
    public class Connector : TNBehaviour
    {
        /// <summary>
        /// These fields mirror the latest outcome. Awake copies them from LicenseRuntime,
        /// BeginLicenseValidation clears them, and ApplyLicenseResult or Fail fills them.
        /// expiresUnix is in seconds since the Unix epoch and is 0 when unknown.
        /// </summary>
        [Header("Runtime Status")]
        public bool connected;
        public bool joinedChannel;
        public bool validated;
        public bool allowed;
        public string denyReason = "";
        public int maxBitrateKbps = 0;
        public long expiresUnix = 0;

        /// <summary>
        /// This is used only when global settings have neither licenseApiBaseUrl nor
        /// clubTeamApiBaseUrl. The activation path is appended to it.
        /// </summary>
        [Header("Remote License API")]
        public string licenseApiBaseUrl = "https://license-api.example";
        /// <summary>
        /// The timeout is in seconds per request. It is raised to at least 1 and then rounded up,
        /// so 0 gives 1 and 2.3 gives 3.
        /// </summary>
        public float licenseTimeout = 8f;
        /// <summary>
        /// This bitrate is reported on every approval, from the API and the legacy list alike,
        /// because LicenseApiResponse has no bitrate field.
        /// </summary>
        public int approvedMaxBitrateKbps = 8000;
        /// <summary>
        /// licenseFallbackKeysUrl in global settings overrides this. When both are blank, the
        /// fallback reports false without sending a request.
        /// </summary>
        public string legacyLicenseKeysUrl = "";
        /// <summary>
        /// When false, every failure branch of the routine calls Fail directly.
        /// </summary>
        public bool allowLegacyLicenseListFallback = true;

        [Header("License")]
        public string licenseKey = "TEST-KEY-123";
        public bool autoValidateOnEnable = true;
        /// <summary>
        /// With this option on, OnEnable validates only if LicenseRuntime has recorded no automatic
        /// attempt since its flag was last reset. Because that flag is static, re-enabling the
        /// component or loading a new scene does not repeat the attempt.
        /// </summary>
        public bool onlyAutoValidateOncePerAppSession = true;

        /// <summary>
        /// This holds the running validation coroutine so that a restart or OnDisable can stop it.
        /// Every finished path sets it back to null.
        /// </summary>
        private Coroutine _bootstrapRoutine;
        /// <summary>
        /// This is the key for the current run. The routine, the fallback and every status write
        /// read it, so it must be set before the coroutine starts.
        /// </summary>
        private string _activeLicenseKey = "";

        /// <summary>
        /// The arguments are allowed, deny reason, max bitrate in kbps and expiry in Unix seconds.
        /// The event is raised once per completed run, and also on failure with 0 and 0.
        /// </summary>
        public event Action<bool, string, int, long> OnLicenseValidated;

        /// <summary>
        /// JsonUtility serializes this class, so the field names become the JSON keys of the
        /// request body.
        /// </summary>
        [Serializable]
        private class ActivateLicenseRequest
        {
            public string licenseKey;
            public string deviceId;
        }

        /// <summary>
        /// JsonUtility fills this class. Only valid, reason, status and expiresAt are read here.
        /// Keys missing from the reply keep their default values, so valid stays false unless the
        /// server sends it.
        /// </summary>
        [Serializable]
        private class LicenseApiResponse
        {
            public bool valid;
            public string reason;
            public string expiresAt;
            public string status;
            public bool activated;
            public string purchaserEmail;
            public bool deviceBindingRequired;
        }

        /// <summary>
        /// Awake seeds the fields from the static LicenseRuntime, so a newly loaded Connector shows
        /// an outcome reached earlier in the session. It then puts the saved key into licenseKey.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            connected = true;
            joinedChannel = true;
            validated = LicenseRuntime.ValidationCompleted;
            allowed = LicenseRuntime.IsLicensed;
            denyReason = LicenseRuntime.DenyReason;
            maxBitrateKbps = LicenseRuntime.MaxBitrateKbps;
            expiresUnix = LicenseRuntime.ExpiresUnix;
            ApplySavedLicenseKeyToField();
        }

        private void OnEnable()
        {
            // Automatic runs pass automatic=true so that LicenseRuntime records the attempt.
            if (autoValidateOnEnable && ShouldAutoValidateNow())
            {
                BeginLicenseValidation(false, true, null);
            }
        }

        /// <summary>
        /// A stopped run reaches neither Fail nor ApplyLicenseResult. LicenseRuntime therefore
        /// keeps ValidationInProgress set, and no event is raised.
        /// </summary>
        private void OnDisable()
        {
            if (_bootstrapRoutine != null)
            {
                StopCoroutine(_bootstrapRoutine);
                _bootstrapRoutine = null;
            }
        }

        /// <summary>
        /// A run never starts while any validation is in progress. Otherwise it is allowed every
        /// time, or, with the once-per-session option on, only before the first recorded automatic
        /// attempt.
        /// </summary>
        private bool ShouldAutoValidateNow()
        {
            if (LicenseRuntime.ValidationInProgress)
                return false;

            if (!onlyAutoValidateOncePerAppSession)
                return true;

            return !LicenseRuntime.AutoValidationAttemptedThisSession;
        }

        /// <summary>
        /// The two manual entry points are not counted as automatic attempts. The overload with a
        /// key validates that key when it is not blank, and UpdateStoredLicenseStatus then saves it
        /// as the stored key.
        /// </summary>
        public void ValidateLicenseNow()
        {
            BeginLicenseValidation(true, false, null);
        }

        public void ValidateLicenseNow(string newLicenseKey)
        {
            BeginLicenseValidation(true, false, newLicenseKey);
        }

        /// <summary>
        /// Each call restarts from scratch. The key is resolved and written to the field,
        /// LicenseRuntime is marked in progress, and the stored status reads as checking. Local
        /// outcome fields are cleared, and any previous run is stopped before the new routine
        /// starts.
        /// </summary>
        public void BeginLicenseValidation(bool forceRestart, bool automatic, string overrideLicenseKey)
        {
            string resolvedLicenseKey = ResolveLicenseKey(overrideLicenseKey);
            _activeLicenseKey = resolvedLicenseKey;
            licenseKey = resolvedLicenseKey;

            LicenseRuntime.BeginValidation(_activeLicenseKey, automatic);
            UpdateStoredLicenseStatus("Checking license...");

            connected = true;
            joinedChannel = true;
            validated = false;
            allowed = false;
            denyReason = "";

            maxBitrateKbps = 0;
            expiresUnix = 0;

            // Stopping the earlier run here keeps it from later calling Fail or ApplyLicenseResult
            // over this run's result.
            if (_bootstrapRoutine != null)
                StopCoroutine(_bootstrapRoutine);

            _bootstrapRoutine = StartCoroutine(ValidateLicenseRoutine());
        }

        private void ApplySavedLicenseKeyToField()
        {
            string savedKey = ResolveLicenseKey(null);
            if (!string.IsNullOrWhiteSpace(savedKey))
                licenseKey = savedKey;
        }

        /// <summary>
        /// The order is a non-blank override, then the key saved in global settings, then the
        /// inspector field, each trimmed. For example, an override of " AB12 " yields "AB12" and
        /// the saved key is ignored. A settings read error is logged and falls through to the
        /// field. A null field gives an empty string.
        /// </summary>
        private string ResolveLicenseKey(string overrideLicenseKey)
        {
            if (!string.IsNullOrWhiteSpace(overrideLicenseKey))
                return overrideLicenseKey.Trim();

            try
            {
                GlobalSettingsData data = GlobalSettingsStore.Load();
                if (data != null && !string.IsNullOrWhiteSpace(data.licenseKey))
                    return data.licenseKey.Trim();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LicenseClient] Could not read global license key: " + ex.Message);
            }

            return (licenseKey ?? string.Empty).Trim();
        }

        /// <summary>
        /// This prefers licenseApiBaseUrl from global settings, then clubTeamApiBaseUrl, then the
        /// inspector value. A blank result makes the routine fail before any request is sent.
        /// </summary>
        private string ResolveLicenseApiBaseUrl()
        {
            try
            {
                GlobalSettingsData data = GlobalSettingsStore.Load();
                if (data != null)
                {
                    if (!string.IsNullOrWhiteSpace(data.licenseApiBaseUrl))
                        return data.licenseApiBaseUrl.Trim();

                    if (!string.IsNullOrWhiteSpace(data.clubTeamApiBaseUrl))
                        return data.clubTeamApiBaseUrl.Trim();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LicenseClient] Could not read API base URL from global settings: " + ex.Message);
            }

            return (licenseApiBaseUrl ?? string.Empty).Trim();
        }

        private string ResolveLegacyLicenseKeysUrl()
        {
            try
            {
                GlobalSettingsData data = GlobalSettingsStore.Load();
                if (data != null && !string.IsNullOrWhiteSpace(data.licenseFallbackKeysUrl))
                    return data.licenseFallbackKeysUrl.Trim();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LicenseClient] Could not read legacy keys URL from global settings: " + ex.Message);
            }

            return (legacyLicenseKeysUrl ?? string.Empty).Trim();
        }

        /// <summary>
        /// Every failure branch except a missing key or a missing URL gives the legacy list a
        /// chance before calling Fail.
        /// </summary>
        private IEnumerator ValidateLicenseRoutine()
        {
            if (string.IsNullOrWhiteSpace(_activeLicenseKey))
            {
                Fail("Enter a license key.");
                yield break;
            }

            string apiBaseUrl = ResolveLicenseApiBaseUrl();
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                Fail("License API URL is not configured.");
                yield break;
            }

            // Trailing slashes are dropped so that a base ending in "/" does not produce a double
            // slash before the path.
            string endpoint = apiBaseUrl.TrimEnd('/') + "/api/licenses/activate";
            string bodyJson = JsonUtility.ToJson(new ActivateLicenseRequest
            {
                licenseKey = _activeLicenseKey,
                deviceId = GetDeviceIdSafe()
            });

            Debug.Log("[LicenseClient] Validating license against " + endpoint);

            using (UnityWebRequest request = new UnityWebRequest(endpoint, "POST"))
            {
                byte[] bodyRaw = Encoding.UTF8.GetBytes(bodyJson);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = Mathf.CeilToInt(Mathf.Max(1f, licenseTimeout));
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Accept", "application/json");

                yield return request.SendWebRequest();

                // On a connection error there is no reply to inspect, so the fallback is tried
                // whenever it is enabled.
                if (request.result == UnityWebRequest.Result.ConnectionError)
                {
                    bool fallbackApproved = false;
                    if (allowLegacyLicenseListFallback)
                        yield return TryLegacyFallback((result) => fallbackApproved = result);

                    if (fallbackApproved)
                    {
                        // The fallback has already applied the approval itself, so only the
                        // routine handle needs clearing.
                        _bootstrapRoutine = null;
                        yield break;
                    }

                    Fail("Could not reach the license server.");
                    yield break;
                }

                // The body is parsed before the HTTP status is checked so that error replies can
                // still supply a reason.
                string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
                LicenseApiResponse response = ParseLicenseResponse(responseText);

                // If an HTTP error body carries an explicit denial, the fallback is skipped, so
                // the list cannot approve a key the server rejected for a reason other than
                // not_found.
                if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    bool fallbackApproved = false;
                    if (allowLegacyLicenseListFallback && !IsExplicitDenial(response))
                        yield return TryLegacyFallback((result) => fallbackApproved = result);

                    if (fallbackApproved)
                    {
                        _bootstrapRoutine = null;
                        yield break;
                    }

                    // When the body gives no reason and the code is not 404, the message falls
                    // back to the request's error text.
                    string denied = ResolveDeniedReason(response, request.responseCode, request.error);
                    Fail(denied);
                    yield break;
                }

                // This branch is reached on a non-error result whose body is empty or could not be
                // parsed.
                if (response == null)
                {
                    bool fallbackApproved = false;
                    if (allowLegacyLicenseListFallback)
                        yield return TryLegacyFallback((result) => fallbackApproved = result);

                    if (fallbackApproved)
                    {
                        _bootstrapRoutine = null;
                        yield break;
                    }

                    Fail("License server returned an invalid response.");
                    yield break;
                }

                // A missing or false valid flag in a successful reply is handled like a protocol
                // error, with "License denied." as the last-resort message.
                if (!response.valid)
                {
                    bool fallbackApproved = false;
                    if (allowLegacyLicenseListFallback && !IsExplicitDenial(response))
                        yield return TryLegacyFallback((result) => fallbackApproved = result);

                    if (fallbackApproved)
                    {
                        _bootstrapRoutine = null;
                        yield break;
                    }

                    Fail(ResolveDeniedReason(response, request.responseCode, "License denied."));
                    yield break;
                }

                // The bitrate comes from approvedMaxBitrateKbps. An absent or unparseable
                // expiresAt gives 0.
                ApplyLicenseResult(true, string.Empty, approvedMaxBitrateKbps, ParseExpiresUnix(response.expiresAt));
            }

            _bootstrapRoutine = null;
        }

        /// <summary>
        /// The list is fetched by GET, and the outcome is reported through onCompleted because a
        /// nested coroutine cannot return a value. On approval this method also applies the result
        /// itself, so callers only clear the handle and stop. A blank URL, a failed request or a
        /// key that is not in the list reports false without calling Fail.
        /// </summary>
        private IEnumerator TryLegacyFallback(Action<bool> onCompleted)
        {
            bool approved = false;
            string legacyUrl = ResolveLegacyLicenseKeysUrl();

            if (string.IsNullOrWhiteSpace(legacyUrl))
            {
                onCompleted?.Invoke(false);
                yield break;
            }

            Debug.Log("[LicenseClient] Trying legacy license list fallback at " + legacyUrl);

            using (UnityWebRequest request = UnityWebRequest.Get(legacyUrl))
            {
                request.timeout = Mathf.CeilToInt(Mathf.Max(1f, licenseTimeout));
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
                    approved = IsLicenseInLegacyList(responseText, _activeLicenseKey);

                    if (approved)
                    {
                        // The list has no expiry, so 0 is passed. The status that
                        // ApplyLicenseResult writes is then replaced by a label marking the legacy
                        // source.
                        ApplyLicenseResult(true, string.Empty, approvedMaxBitrateKbps, 0);
                        UpdateStoredLicenseStatus("Approved (Legacy List)");
                        Debug.Log("[LicenseClient] LICENSE OK via legacy key list.");
                    }
                }
                else
                {
                    Debug.LogWarning("[LicenseClient] Legacy license list fallback failed: " + request.error);
                }
            }

            onCompleted?.Invoke(approved);
        }

        /// <summary>
        /// This is public so that LicenseAuthority.LicenseResult can deliver a host decision
        /// through the same path. It marks the run validated and copies the values, with a null
        /// reason becoming empty. It then updates LicenseRuntime, the stored status and the log for
        /// approval or denial, and raises OnLicenseValidated.
        /// </summary>
        public void ApplyLicenseResult(bool isAllowed, string reason, int serverMaxBitrateKbps, long serverExpiresUnix)
        {
            validated = true;
            allowed = isAllowed;
            denyReason = reason ?? "";
            maxBitrateKbps = serverMaxBitrateKbps;
            expiresUnix = serverExpiresUnix;

            if (allowed)
            {
                LicenseRuntime.SetLicensed(maxBitrateKbps, expiresUnix, _activeLicenseKey);
                UpdateStoredLicenseStatus("Approved");
                Debug.Log($"[LicenseClient] LICENSE OK | MaxBitrate={maxBitrateKbps} | ExpiresUnix={expiresUnix}");
            }
            else
            {
                LicenseRuntime.SetDenied(denyReason, _activeLicenseKey);
                UpdateStoredLicenseStatus(string.IsNullOrWhiteSpace(denyReason) ? "Denied" : denyReason);
                Debug.LogWarning("[LicenseClient] LICENSE DENIED | Reason=" + denyReason);
            }

            OnLicenseValidated?.Invoke(allowed, denyReason, maxBitrateKbps, expiresUnix);
        }

        /// <summary>
        /// Fail denies without going through ApplyLicenseResult. The bitrate and expiry fields keep
        /// whatever values they had, and the event carries 0 and 0. The routine handle is cleared
        /// here, so callers only need yield break.
        /// </summary>
        private void Fail(string reason)
        {
            validated = true;
            allowed = false;
            denyReason = reason;
            LicenseRuntime.SetDenied(denyReason, _activeLicenseKey);
            UpdateStoredLicenseStatus(denyReason);
            Debug.LogError("[LicenseClient] " + reason);
            OnLicenseValidated?.Invoke(false, denyReason, 0, 0);
            _bootstrapRoutine = null;
        }

        /// <summary>
        /// Each call loads, edits and saves the whole settings record, writing the active key
        /// together with the status. Any exception, including one from a null record, is only
        /// logged.
        /// </summary>
        private void UpdateStoredLicenseStatus(string status)
        {
            try
            {
                GlobalSettingsData data = GlobalSettingsStore.Load();
                data.licenseKey = _activeLicenseKey ?? string.Empty;
                data.licenseStatus = status ?? string.Empty;
                GlobalSettingsStore.Save(data);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LicenseClient] Failed to persist license status: " + ex.Message);
            }
        }

        /// <summary>
        /// This returns null for an empty body or a JSON error. The routine treats null as an
        /// invalid response unless an HTTP error was reported first.
        /// </summary>
        private static LicenseApiResponse ParseLicenseResponse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JsonUtility.FromJson<LicenseApiResponse>(json);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LicenseClient] Failed to parse license response: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A denial is explicit when the reply has a reason other than not_found, or, with no
        /// reason, a status other than active. Reason "expired" gives true, reason "NOT_FOUND"
        /// gives false, and no reason with status "suspended" gives true. No reason and no status
        /// gives false, and only such non-explicit denials may be retried against the legacy list.
        /// </summary>
        private static bool IsExplicitDenial(LicenseApiResponse response)
        {
            if (response == null)
                return false;

            string reason = (response.reason ?? string.Empty).Trim();
            if (reason.Length > 0)
                return !string.Equals(reason, "not_found", StringComparison.OrdinalIgnoreCase);

            return !string.IsNullOrWhiteSpace(response.status) &&
                   !string.Equals(response.status, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The priority is the reply's reason in readable form, then a status other than active as
        /// "License is &lt;status&gt;.", then 404 as not found, then the fallback text, then a
        /// generic message. For example, status "inactive" with no reason gives "License is
        /// inactive."
        /// </summary>
        private static string ResolveDeniedReason(LicenseApiResponse response, long statusCode, string fallback)
        {
            if (response != null)
            {
                if (!string.IsNullOrWhiteSpace(response.reason))
                    return HumanizeReason(response.reason);

                if (!string.IsNullOrWhiteSpace(response.status) &&
                    !string.Equals(response.status, "active", StringComparison.OrdinalIgnoreCase))
                {
                    return "License is " + response.status + ".";
                }
            }

            if (statusCode == 404)
                return "License not found.";

            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback;

            return "License validation failed.";
        }

        /// <summary>
        /// Known codes are matched after trimming and lower-casing. Any other reason is returned
        /// unchanged, with its original case and spacing.
        /// </summary>
        private static string HumanizeReason(string reason)
        {
            switch ((reason ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "not_found":
                    return "License not found.";
                case "inactive":
                    return "License is inactive.";
                case "expired":
                    return "License has expired.";
                case "device_required":
                    return "This license requires device activation.";
                case "device_mismatch":
                    return "This license is already activated on another device.";
                case "email_mismatch":
                    return "License email does not match.";
                default:
                    return reason;
            }
        }

        /// <summary>
        /// The list is plain text with one key per line. CR characters are removed so CRLF and LF
        /// files split the same way, each line is trimmed, and blank lines and lines starting with
        /// "#" are skipped. Matching ignores case, so the key "abc-1" matches a line "ABC-1".
        /// </summary>
        private static bool IsLicenseInLegacyList(string responseText, string key)
        {
            if (string.IsNullOrWhiteSpace(responseText) || string.IsNullOrWhiteSpace(key))
                return false;

            string normalizedKey = key.Trim();
            string[] lines = responseText.Replace("\r", string.Empty).Split('\n');

            foreach (string rawLine in lines)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                    continue;

                string line = rawLine.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (string.Equals(line, normalizedKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Any text that DateTimeOffset accepts is converted to Unix seconds. Blank or unparseable
        /// input gives 0, the value used for an unknown expiry.
        /// </summary>
        private static long ParseExpiresUnix(string expiresAt)
        {
            if (string.IsNullOrWhiteSpace(expiresAt))
                return 0;

            if (DateTimeOffset.TryParse(expiresAt, out DateTimeOffset parsed))
                return parsed.ToUnixTimeSeconds();

            return 0;
        }

        /// <summary>
        /// When the platform throws, a fixed text is returned instead, so the request body always
        /// carries a device id.
        /// </summary>
        private string GetDeviceIdSafe()
        {
            try
            {
                return SystemInfo.deviceUniqueIdentifier;
            }
            catch
            {
                return "unknown-device";
            }
        }
    }
}
