using System;
using System.IO;

namespace BLCharacterImport
{
    /// <summary>
    /// API credentials: the mod key entered in the MCM settings menu. A plain Configs/galridor_token.txt containing that key is still honored.
    /// </summary>
    public static class ImportConfig
    {
        private const string DefaultApiBase = "https://character-api.example";
        // Test hook only. Accepted when BOTH env vars are set, and then that process talks only to a
        // local server instead of production.
        private const string TestApiBaseVar = "BLDB_TEST_API_BASE";
        private const string TestModKeyVar = "BLDB_TEST_MOD_KEY";
        private static bool _warnedTestBase;

        private static string ConfigPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Mount and Blade II Bannerlord",
                "Configs",
                "galridor_token.txt");

        /// <summary>Mod key: MCM setting first, token file as fallback.</summary>
        public static string Token
        {
            get
            {
                // When the override is active, MCM and the token file are never consulted.
                if (TestOverrideActive)
                {
                    return EnvValue(TestModKeyVar);
                }
                string mcm = ReadMcmKey();
                // The MCM key wins if it has any non-whitespace text. Otherwise the file's "token"
                // value is used, or "" when it is absent.
                return string.IsNullOrWhiteSpace(mcm) ? ReadFileValue("token") ?? "" : mcm.Trim();
            }
        }

        /// <summary>API base URL: MCM setting (empty/missing keeps production).</summary>
        public static string ApiBase
        {
            get
            {
                if (TestOverrideActive)
                {
                    return TestApiBase;
                }
                string mcm = Settings()?.ApiBase;
                if (!string.IsNullOrWhiteSpace(mcm))
                    return mcm.Trim().TrimEnd('/');
                return DefaultApiBase;
            }
        }

        /// <summary>Both test env vars set: credentials and base then come from the environment, nothing is read from MCM or the file.</summary>
        public static bool TestOverrideActive =>
            TestApiBase != null && !string.IsNullOrEmpty(EnvValue(TestModKeyVar));

        private static string TestApiBase
        {
            get
            {
                string raw = EnvValue(TestApiBaseVar).TrimEnd('/');
                if (raw.Length == 0)
                    return null;
                if (IsLoopbackUrl(raw))
                    return raw;
                // The property is read on every access, so the warning is logged only once per
                // process.
                if (!_warnedTestBase)
                {
                    _warnedTestBase = true;
                    ImportLog.Write("BLDB_TEST_API_BASE ignored: only loopback addresses (127.0.0.1, localhost, [::1]) are allowed");
                }
                return null;
            }
        }

        private static string EnvValue(string name)
        {
            try
            {
                return (Environment.GetEnvironmentVariable(name) ?? "").Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool IsLoopbackUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https"))
                return false;
            // Uri.Host keeps the brackets of an IPv6 literal, so "[::1]" is compared as "::1".
            string host = uri.Host.Trim('[', ']');
            return host == "127.0.0.1" || host == "localhost" || host == "::1";
        }

        public static bool IsConfigured => !string.IsNullOrWhiteSpace(Token);

        /// <summary>Key set in MCM, or the test override is active.</summary>
        public static bool KeyAvailable => TestOverrideActive
            || !string.IsNullOrWhiteSpace(Settings()?.ModKey);

        /// <summary>True when the MCM settings instance is unavailable outside the test override.</summary>
        public static bool SettingsMissing => !TestOverrideActive && Settings() == null;

        /// <summary>mcm | file | none | env: the key source; env is the test override only.</summary>
        public static string KeySource => TestOverrideActive ? "env" : KeyAvailable ? "mcm" : string.IsNullOrWhiteSpace(ReadFileValue("token")) ? "none" : "file";

        public static string ConfigPathForMessage => ConfigPath;

        public static bool AutoPerks => Settings()?.AutoPerks == true;
        public static bool AutoFocus => Settings()?.AutoFocus == true;
        public static bool AutoAttributes => Settings()?.AutoAttributes == true;
        public static bool AutoCareer => Settings()?.AutoCareer == true;
        public static bool AnyAutoDevelopment => AutoPerks || AutoFocus || AutoAttributes || AutoCareer;

        private static bool _settingsProblemLogged;

        private static BLImportSettings Settings()
        {
            try
            {
                BLImportSettings settings = MCM.Abstractions.Base.Global.GlobalSettings<BLImportSettings>.Instance;
                if (settings == null)
                    LogSettingsProblemOnce("MCM settings instance is null");
                return settings;
            }
            catch (Exception ex)
            {
                LogSettingsProblemOnce("MCM settings unavailable: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        private static void LogSettingsProblemOnce(string text)
        {
            // Settings() is called on many property reads. The flag keeps the log from filling
            // with the same failure.
            if (_settingsProblemLogged)
                return;
            _settingsProblemLogged = true;
            ImportLog.Write("settings: " + text);
        }

        /// <summary>ok | missing | empty: distinguishes unreadable settings from an unset key.</summary>
        public static string SettingsState
        {
            get
            {
                BLImportSettings settings = Settings();
                if (settings == null)
                    return "missing";
                return string.IsNullOrWhiteSpace(settings.ModKey) ? "empty" : "ok";
            }
        }

        private static string ReadMcmKey()
        {
            return Settings()?.ModKey ?? "";
        }

        /// <summary>Reads a `name = value` line from the token file; empty when missing.</summary>
        private static string ReadFileValue(string name)
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return "";
                foreach (string raw in File.ReadAllLines(ConfigPath))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with "#" are skipped. A line that starts with
                    // "=" has no name and is also skipped.
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    int sep = line.IndexOf('=');
                    if (sep <= 0)
                        continue;
                    // The first matching name wins. Example: "token = abc" yields "abc".
                    if (line.Substring(0, sep).Trim() == name)
                        return line.Substring(sep + 1).Trim();
                }
            }
            catch (Exception)
            {
            }
            // An unreadable file is treated the same as a missing one.
            return "";
        }
    }
}
