/*
 * Reads and writes settings kept as values under one subkey of HKEY_LOCAL_MACHINE in the 64-bit
 * registry view. The string getters go through GetStringValue, and the flag getters through
 * GetBoolValue, which stores flags as DWORD 1 or 0. Both helpers turn a missing subkey or value
 * into null or false, and a value of the wrong type into a logged error with the same fallback.
 * Most properties cache the first read in static fields, and their setters refresh that cache.
 * SetValue creates the subkey on first write and lets exceptions reach the caller.
 */
using Microsoft.Win32;
using System;

namespace RalvoVex.Managers
{
    public static class RegistryManager
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE, in both the read helpers and SetValue.
        /// </summary>
        private const string SUB_KEY = "SOFTWARE\\ZalvoTro";
        /// <summary>
        /// Null means not read yet; once filled, the getter stops reading the registry, so outside
        /// edits are not seen by this process.
        /// </summary>
        private static bool? _verbose;
        private static bool? _isUpdatesEnabled;
        /// <summary>
        /// A separate flag is needed because null is a valid cached ServerHost (value absent), so a
        /// null _serverHost cannot mean "not read yet".
        /// </summary>
        private static bool _readServerHost;

        private static WebPortalConnect.SupportModesEnum? _supportMode;
        private static string _serverHost;


        public static string DeviceKey
        {
            // Not cached: every access opens the registry again.
            get => GetStringValue("DeviceKey");
            set => SetValue("DeviceKey", value);
        }

        public static bool IsVerbose
        {
            get
            {
                if (_verbose.HasValue)
                    return _verbose.Value;

                _verbose = GetBoolValue("Verbose");
                return _verbose.Value;
            }
            set
            {
                //don't log new value
                SetValue("Verbose", value ? 1 : 0);
                // Cache is updated only after the write succeeds; if SetValue throws, the old
                // cached value stays.
                _verbose = value;
            }
        }

        public static bool IsUpdatesEnabled
        {
            get
            {
                if (_isUpdatesEnabled.HasValue)
                    return _isUpdatesEnabled.Value;

                // Stored inverted, so a missing DisableUpdates value reads as false and updates
                // count as enabled by default.
                _isUpdatesEnabled = !GetBoolValue("DisableUpdates");
                return _isUpdatesEnabled.Value;
            }
            set
            {
                //don't log new value
                SetValue("DisableUpdates", !value ? 1 : 0);
                // Value true is written as DisableUpdates = 0.
                _isUpdatesEnabled = value;
            }
        }

        public static WebPortalConnect.SupportModesEnum SupportMode
        {
            get
            {
                if (_supportMode.HasValue)
                    return _supportMode.Value;

                // Starts with no flags and ORs one in per enabled DWORD; for example, Isapi = 1
                // and Driver = 0 gives ISAPI alone. The result is cached for the life of the
                // process because there is no setter to refresh it.
                _supportMode = 0;

                if (GetBoolValue("Isapi"))
                    _supportMode |= WebPortalConnect.SupportModesEnum.ISAPI;

                if (GetBoolValue("Driver"))
                    _supportMode |= WebPortalConnect.SupportModesEnum.FW;

                return _supportMode.Value;
            }
        }

        public static string ServerHost
        {
            get
            {
                if (_readServerHost)
                    return _serverHost;

                _serverHost = GetStringValue("ServerHost");
                _readServerHost = true;
                return _serverHost;
            }
            set
            {
                SetValue("ServerHost", value);
                _serverHost = value;
            }
        }


        /// <summary>
        /// CreateSubKey opens the subkey or creates it. RegistryKey.SetValue picks the kind from
        /// the object: an int becomes a DWORD and a string becomes REG_SZ. Errors such as missing
        /// write rights propagate to the property setter.
        /// </summary>
        private static void SetValue(string name, object value)
        {
            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = localKey.CreateSubKey(SUB_KEY))
            {
                key.SetValue(name, value);
            }
        }

        private static string GetStringValue(string name)
        {
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localKey.OpenSubKey(SUB_KEY))
                    return (string)key?.GetValue(name);
            }
            catch (Exception ex)
            {
                EventLogManager.WriteError(LogMessageSource.Misc, $"Invalid Registry value {name} (expected string). {ex.Message}", 50, null);
                return null;
            }
        }

        private static int? GetIntValue(string name)
        {
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localKey.OpenSubKey(SUB_KEY))
                    return (int?)key?.GetValue(name);
            }
            catch (Exception ex)
            {
                EventLogManager.WriteError(LogMessageSource.Misc, $"Invalid Registry value {name} (expected DWORD). {ex.Message}", 51, null);
                return null;
            }
        }

        private static bool GetBoolValue(string name)
        {
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localKey.OpenSubKey(SUB_KEY))
                {
                    // A missing subkey is treated as every flag being off, without logging.
                    if (key == null)
                        return false;

                    // A missing value gives null, so 0, so false; any nonzero DWORD is true. A
                    // string such as "1" fails the cast and ends in the catch as false.
                    int? value = (int?)key.GetValue(name);
                    return value.GetValueOrDefault() != 0;
                }
            }
            catch (Exception ex)
            {
                EventLogManager.WriteError(LogMessageSource.Misc, $"Invalid Registry value {name} (expected boolean). {ex.Message}", 52, null);
                return false;
            }
        }
    }
}
