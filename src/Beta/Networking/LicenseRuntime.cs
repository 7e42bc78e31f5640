/*
 * Holds session-wide license state in static properties, so it survives scene changes and is
 * shared by Connector, LicenseModalUI and any caller of CanStream. Each method moves the whole
 * state at once. BeginValidation marks a run in progress, SetLicensed or SetDenied ends it,
 * UseLimitedMode records the choice made after a denial, and ResetValidationState clears
 * everything.
 */
namespace JalriTor.Beta.Networking
{
    public static class LicenseRuntime
    {
        public static bool ValidationCompleted { get; private set; }
        public static bool ValidationInProgress { get; private set; }
        public static bool AutoValidationAttemptedThisSession { get; private set; }

        public static bool IsLicensed { get; private set; }
        public static bool IsLimitedMode { get; private set; }
        /// <summary>
        /// Limited mode blocks streaming, and UseLimitedMode also clears IsLicensed.
        /// </summary>
        public static bool CanStream => IsLicensed && !IsLimitedMode;

        public static string DenyReason { get; private set; } = "";
        public static string LastLicenseKey { get; private set; } = "";

        public static int MaxBitrateKbps { get; private set; } = 0;
        public static long ExpiresUnix { get; private set; } = 0;

        /// <summary>
        /// IsLicensed is left as it was, so an earlier approval still reads as licensed during a
        /// re-check. Only automatic runs set the once-per-session flag.
        /// </summary>
        public static void BeginValidation(string licenseKey, bool automatic)
        {
            ValidationInProgress = true;
            ValidationCompleted = false;
            IsLimitedMode = false;
            DenyReason = "";
            MaxBitrateKbps = 0;
            ExpiresUnix = 0;
            LastLicenseKey = licenseKey ?? string.Empty;

            if (automatic)
                AutoValidationAttemptedThisSession = true;
        }

        /// <summary>
        /// A null key keeps the previously recorded one.
        /// </summary>
        public static void SetLicensed(int maxBitrateKbps, long expiresUnix, string licenseKey = null)
        {
            ValidationInProgress = false;
            ValidationCompleted = true;
            IsLicensed = true;
            IsLimitedMode = false;
            DenyReason = "";
            MaxBitrateKbps = maxBitrateKbps;
            ExpiresUnix = expiresUnix;

            if (licenseKey != null)
                LastLicenseKey = licenseKey;
        }

        public static void SetDenied(string reason, string licenseKey = null)
        {
            ValidationInProgress = false;
            ValidationCompleted = true;
            IsLicensed = false;
            IsLimitedMode = false;
            DenyReason = reason ?? "";
            MaxBitrateKbps = 0;
            ExpiresUnix = 0;

            if (licenseKey != null)
                LastLicenseKey = licenseKey;
        }

        /// <summary>
        /// DenyReason, bitrate and expiry are left untouched.
        /// </summary>
        public static void UseLimitedMode()
        {
            ValidationInProgress = false;
            ValidationCompleted = true;
            IsLicensed = false;
            IsLimitedMode = true;
        }

        /// <summary>
        /// The automatic-attempt flag survives unless resetAutoAttemptFlag is true. By default,
        /// then, a reset does not let Connector.OnEnable start another automatic run when the
        /// once-per-session option is on.
        /// </summary>
        public static void ResetValidationState(bool resetAutoAttemptFlag = false)
        {
            ValidationCompleted = false;
            ValidationInProgress = false;
            IsLicensed = false;
            IsLimitedMode = false;
            DenyReason = "";
            MaxBitrateKbps = 0;
            ExpiresUnix = 0;

            if (resetAutoAttemptFlag)
                AutoValidationAttemptedThisSession = false;
        }
    }
}
