/*
 * Keeps process-wide license state in one static payload, and a non-null payload means Pro.
 * LoadFromDisk reads a saved key from the local app data folder and checks it with
 * Licensing.TryValidate. TryActivateFromKey validates a pasted key, saves it to that file, then
 * sets the payload. Deactivate deletes the file and clears the payload. Changes reach listeners
 * through ProChanged.
 */
using System;
using System.IO;

namespace AssetScopeDashboard
{
    public static class ProManager
    {
        private static readonly string AppDataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AssetScope");

        private static readonly string LicensePath = Path.Combine(AppDataDir, "license.txt");

        /// <summary>
        /// Null means Free, and IsPro and ProStatus are derived only from this field.
        /// </summary>
        private static LicensePayload? _payload;

        public static bool IsPro => _payload != null;
        public static string ProStatus => IsPro ? "Pro" : "Free";

        public static LicensePayload? Payload => _payload;

        public static event Action? ProChanged;
        private static void RaiseChanged() => ProChanged?.Invoke();

        public static void SetLicense(LicensePayload? payload)
        {
            _payload = payload;
            RaiseChanged();
        }

        public static void LoadFromDisk()
        {
            try
            {
                LicensePayload? payload = null;
                if (File.Exists(LicensePath))
                {
                    var key = File.ReadAllText(LicensePath).Trim();
                    if (Licensing.TryValidate(key, out var p, out _))
                        payload = p;
                }

                // force update if changed
                var was = _payload != null;
                var now = payload != null;
                _payload = payload;

                // The event is raised only on a Free/Pro flip, so loading a different valid key
                // while already Pro does not notify listeners.
                if (was != now) RaiseChanged();
            }
            catch
            {
                // Any failure while reading falls back to Free, and listeners are told only if Pro
                // had been active.
                var was = _payload != null;
                _payload = null;
                if (was) RaiseChanged();
            }
        }

        public static bool TryActivateFromKey(string licenseKey, out string error)
        {
            error = "";

            var key = (licenseKey ?? "").Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                error = "Paste your license key first.";
                return false;
            }

            if (!Licensing.TryValidate(key, out var payload, out var reason))
            {
                error = reason;
                return false;
            }

            try
            {
                Directory.CreateDirectory(AppDataDir);
                // The trimmed key is stored as plain text, which LoadFromDisk later reads back and
                // trims again.
                File.WriteAllText(LicensePath, key);

                SetLicense(payload);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to save license: " + ex.Message;
                // A failed save clears Pro, even if a valid license was active beforehand.
                SetLicense(null);
                return false;
            }
        }

        public static void Deactivate()
        {
            try
            {
                // Delete errors are swallowed, so Free is set in memory even if the file remains
                // and a later LoadFromDisk restores Pro.
                if (File.Exists(LicensePath)) File.Delete(LicensePath);
            }
            catch
            {
                // ignore
            }

            SetLicense(null);
        }
    }
}
