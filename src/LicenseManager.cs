/*
 * Runs a 15-day trial, an unlock flag and a machine binding, and mirrors each value into a
 * per-user registry key and into two license.dat files. One file sits under the data directory
 * passed in and the other under the local application data folder. Reads merge the copies: an
 * unlock in any copy counts, and the earliest install date wins. Most reads then write the merged
 * value back everywhere, so a deleted copy is restored. Unlocking posts a salted SHA-256 of the
 * normalized keyword and the machine id to a web endpoint. The flag and id are stored only when
 * the reply is one of the two OK answers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// Shareware license manager.
    /// ・15-day trial from first install.
    /// ・Unlocked by posting a salted hash of the keyword together with a
    ///   machine id to a web app. A keyword reported as used elsewhere is
    ///   refused -> "cannot be used on another PC".
    /// ・Install date, unlock state and machine id are stored in BOTH the HKCU
    ///   registry and license files, minimizing local tampering.
    /// </summary>
    internal static class LicenseManager
    {
        // ----- Configuration -----
        internal const int TrialDays = 15;

        /// <summary>
        /// The three value names under this HKCU key hold the encoded install ticks, the encoded
        /// unlock flag "1" and the encoded machine id.
        /// </summary>
        private const string RegKeyPath = @"Software\DesktopMediaPlayer\License";
        private const string RegValInstall = "InstallStamp";
        private const string RegValUnlocked = "UnlockStamp";
        private const string RegValPcName = "PcNameStamp";

        /// <summary>
        /// The same file name is used in both file locations returned by GetAllFilePaths.
        /// </summary>
        private const string FileName = "license.dat";
        /// <summary>
        /// The salt is used twice: it is prepended to the keyword before hashing, and its UTF-8
        /// bytes are the XOR key in Encode/Decode. Changing it changes every keyword hash sent, and
        /// values already stored no longer decode to their original text.
        /// </summary>
        private const string Salt = "YOUR_LICENSE_SALT_HERE";

        /// <summary>
        /// The endpoint receives the shared secret as the form field "secret", next to keywordHash
        /// and machineId.
        /// </summary>
        private const string GasUrl = "YOUR_DEPLOYED_GAS_WEB_APP_URL_HERE";
        private const string GasSharedSecret = "YOUR_GAS_SHARED_SECRET_HERE";

        // ----- Public API -----
        internal static bool IsUnlocked(string dataDir)
        {
            // The copies are combined with OR, so any single registry or file copy that decodes to
            // "1" is enough.
            bool unlocked = TryReadRegFlag(RegValUnlocked);
            foreach (string p in GetAllFilePaths(dataDir))
            {
                unlocked |= TryReadFileFlag(p, "unlocked=");
            }
            // Writing the flag back restores it in any copy that was missing or cleared.
            if (unlocked) PersistUnlockedFlag(dataDir);
            return unlocked;
        }

        internal static int DaysRemaining(string dataDir)
        {
            DateTime install = GetInstallDate(dataDir);
            // Only calendar dates are compared, so the time of day is ignored. For example,
            // installed at 23:59 on day 1 and checked on day 2 gives elapsed 1 and 14 days
            // remaining; from day 16 on the result stays 0.
            int elapsed = (int)Math.Floor((DateTime.Now.Date - install.Date).TotalDays);
            return Math.Max(0, TrialDays - elapsed);
        }

        internal static bool NeedsActivation(string dataDir)
        {
            // A machine mismatch forces activation even for an unlocked install still inside the
            // trial.
            return (DaysRemaining(dataDir) <= 0 && !IsUnlocked(dataDir)) || !IsSameMachine(dataDir);
        }

        internal static bool IsMachineMismatch(string dataDir)
        {
            return !IsSameMachine(dataDir);
        }

        internal static async Task<UnlockResult> TryUnlockAsync(string dataDir, string keyword)
        {
            // Empty or whitespace input is rejected before any network call.
            if (string.IsNullOrWhiteSpace(keyword))
                return UnlockResult.InvalidKeyword;

            string normalized = NormalizeKeyword(keyword);
            // Input made only of hyphens and spaces, such as "- -", normalizes to an empty string
            // and is rejected here.
            if (normalized.Length == 0) return UnlockResult.InvalidKeyword;

            string keywordHash = ComputeHash(normalized);
            // This is the MachineGuid, or the machine name when the GUID cannot be read; after
            // success it becomes the stored binding.
            string machineId = CurrentMachineId();

            string response;
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // A timeout raises an exception, which the catch below turns into
                    // NetworkError.
                    http.Timeout = TimeSpan.FromSeconds(15);
                    var body = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "secret", GasSharedSecret },
                        { "keywordHash", keywordHash },
                        { "machineId", machineId }
                    });
                    // Only the trimmed body text decides the outcome; the HTTP status code is not
                    // read.
                    using (HttpResponseMessage resp = await http.PostAsync(GasUrl, body).ConfigureAwait(false))
                    {
                        response = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                    }
                }
            }
            catch
            {
                // Any exception in building, sending or reading the request maps to NetworkError.
                return UnlockResult.NetworkError;
            }

            // Matching is exact and case-sensitive, and any other body falls through to
            // NetworkError.
            switch (response)
            {
                case "OK_NEW":
                case "OK_SAME":
                    // Both OK replies persist the unlock and rebind to the current machine id,
                    // overwriting any earlier binding.
                    PersistUnlockedFlag(dataDir);
                    PersistPcName(dataDir, machineId);
                    return UnlockResult.Success;
                case "USED_ELSEWHERE":
                    return UnlockResult.UsedOnOtherMachine;
                case "INVALID_KEYWORD":
                    return UnlockResult.InvalidKeyword;
                default:
                    return UnlockResult.NetworkError;
            }
        }

        // ----- Internals -----
        private static string NormalizeKeyword(string keyword)
        {
            // Trim, uppercase, then strip spaces and hyphens: " ab-cd 12 " becomes "ABCD12". Tabs
            // or other inner whitespace are kept.
            return keyword.Trim().ToUpperInvariant()
                          .Replace(" ", "")
                          .Replace("-", "");
        }

        private static string ComputeHash(string normalizedKeyword)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The salt comes before the keyword, and the text is UTF-8. The 32-byte digest
                // becomes 64 lowercase hex characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + normalizedKeyword));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---- Install date ----
        private static DateTime GetInstallDate(string dataDir)
        {
            DateTime? fromReg = TryReadRegDate(RegValInstall);
            foreach (string p in GetAllFilePaths(dataDir))
            {
                DateTime? fromFile = TryReadFileDate(p, "install=");
                // Keeping the earliest date means a later date in one copy cannot extend the trial
                // while another copy still holds an earlier one.
                if (fromFile.HasValue && (!fromReg.HasValue || fromFile.Value < fromReg.Value))
                    fromReg = fromFile.Value; // prefer the earliest known timestamp
            }

            // When no copy can be read, the trial starts now. That value is then persisted, so the
            // next call finds it.
            DateTime result = fromReg ?? DateTime.Now;
            // Writing on every read restores copies that were deleted, and brings every copy to
            // the earliest date.
            PersistInstallDate(dataDir, result); // mirror to all places
            return result;
        }

        private static void PersistInstallDate(string dataDir, DateTime date)
        {
            // The full tick count is stored, time included. DateTime.Kind is not kept, so it reads
            // back as Unspecified.
            string encoded = Encode(date.Ticks.ToString());
            WriteRegValue(RegValInstall, encoded);
            foreach (string p in GetAllFilePaths(dataDir))
                WriteFileValue(p, "install=", encoded);
        }

        private static void PersistUnlockedFlag(string dataDir)
        {
            string encoded = Encode("1");
            WriteRegValue(RegValUnlocked, encoded);
            foreach (string p in GetAllFilePaths(dataDir))
                WriteFileValue(p, "unlocked=", encoded);
        }

        // ---- Machine binding ----
        private static bool IsSameMachine(string dataDir)
        {
            // GetStoredPcId stores the current id when nothing is stored yet, so the first check
            // on a fresh install returns true.
            string storedPc = GetStoredPcId(dataDir);
            string id = CurrentMachineId();
            if (string.Equals(storedPc, id, StringComparison.OrdinalIgnoreCase))
                return true;
            // A stored machine name is also accepted and is then replaced by the current id, so
            // later checks match on the first comparison.
            if (string.Equals(storedPc, CurrentMachineName(), StringComparison.OrdinalIgnoreCase))
            {
                PersistPcName(dataDir, id);
                return true;
            }
            return false;
        }

        private static string CurrentMachineId()
        {
            try
            {
                // Any failure to open the key or read the value falls through to the machine name.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(guid)) return guid;
                }
            }
            catch { }
            return CurrentMachineName();
        }

        private static string CurrentMachineName()
        {
            // Returns an empty string if the name cannot be read.
            try { return Environment.MachineName; } catch { return string.Empty; }
        }

        private static string GetStoredPcId(string dataDir)
        {
            // The registry copy takes priority, and the files are read in GetAllFilePaths order
            // only when it is missing or unreadable.
            string v = TryReadRegString(RegValPcName);
            if (v == null)
            {
                foreach (string p in GetAllFilePaths(dataDir))
                {
                    v = ReadFileValueDecoded(p, "pcname=");
                    if (v != null) break;
                }
            }
            // With no stored value anywhere, the current id is adopted as the binding.
            if (v == null) v = CurrentMachineId(); // first run
            PersistPcName(dataDir, v);
            return v;
        }

        private static void PersistPcName(string dataDir, string name)
        {
            string encoded = Encode(name);
            WriteRegValue(RegValPcName, encoded);
            foreach (string p in GetAllFilePaths(dataDir))
                WriteFileValue(p, "pcname=", encoded);
        }

        // ---- Storage: registry + license files ----
        private static IEnumerable<string> GetAllFilePaths(string dataDir)
        {
            // The first path depends on the caller's data directory; the second is fixed under the
            // local application data folder.
            yield return System.IO.Path.Combine(dataDir, FileName);
            string roamingAppData = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesktopMediaPlayer");
            yield return System.IO.Path.Combine(roamingAppData, FileName);
        }

        /// <summary>
        /// CreateSubKey creates the key when it is missing. Failures are swallowed, so a write can
        /// silently not happen.
        /// </summary>
        private static void WriteRegValue(string valueName, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKeyPath))
                {
                    key?.SetValue(valueName, value);
                }
            }
            catch { }
        }

        private static DateTime? TryReadRegDate(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKeyPath))
                {
                    string raw = key?.GetValue(valueName) as string;
                    if (string.IsNullOrEmpty(raw)) return null;
                    // Text that is not numeric gives null. A tick count outside the DateTime range
                    // throws, which the catch also turns into null.
                    if (long.TryParse(Decode(raw), out long ticks))
                        return new DateTime(ticks);
                }
            }
            catch { }
            return null;
        }

        private static bool TryReadRegFlag(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKeyPath))
                {
                    string raw = key?.GetValue(valueName) as string;
                    // Only a value that decodes exactly to "1" counts as unlocked.
                    return !string.IsNullOrEmpty(raw) && Decode(raw) == "1";
                }
            }
            catch { return false; }
        }

        private static string TryReadRegString(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKeyPath))
                {
                    string raw = key?.GetValue(valueName) as string;
                    return string.IsNullOrEmpty(raw) ? null : Decode(raw);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The whole file is rewritten: the first line with the prefix is replaced, or the entry is
        /// appended, and other lines are kept. Errors such as a read-only file are swallowed, and
        /// the old value stays.
        /// </summary>
        private static void WriteFileValue(string path, string prefix, string value)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                List<string> lines = System.IO.File.Exists(path)
                    ? new List<string>(System.IO.File.ReadAllLines(path, Encoding.UTF8))
                    : new List<string>();

                bool replaced = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Prefixes end with "=", so "install=" cannot match a key that only starts
                    // with "install".
                    if (lines[i].StartsWith(prefix, StringComparison.Ordinal))
                    {
                        lines[i] = prefix + value;
                        replaced = true;
                        break;
                    }
                }
                if (!replaced) lines.Add(prefix + value);

                System.IO.File.WriteAllLines(path, lines, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns the text after the prefix on the first matching line, or null when the file or
        /// the line is missing or unreadable.
        /// </summary>
        private static string ReadFileValue(string path, string prefix)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                foreach (string line in System.IO.File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                        return line.Substring(prefix.Length);
                }
            }
            catch { }
            return null;
        }

        private static DateTime? TryReadFileDate(string path, string prefix)
        {
            string raw = ReadFileValue(path, prefix);
            if (raw == null) return null;
            // Uses the same tick format that PersistInstallDate writes.
            if (long.TryParse(Decode(raw), out long ticks)) return new DateTime(ticks);
            return null;
        }

        private static bool TryReadFileFlag(string path, string prefix)
        {
            string raw = ReadFileValue(path, prefix);
            return raw != null && Decode(raw) == "1";
        }

        private static string ReadFileValueDecoded(string path, string prefix)
        {
            string raw = ReadFileValue(path, prefix);
            if (raw == null) return null;
            // Decode throws FormatException on invalid Base64, which is reported here as no value.
            try { return Decode(raw); } catch { return null; }
        }

        // XOR-ish encoding so values aren't trivially readable/tamperable.
        private static string Encode(string plain)
        {
            // XOR with the salt bytes repeats every key.Length bytes. For example, with a 3-byte
            // key, byte 5 uses key[2]. Applying the same XOR twice restores the input, so Decode
            // mirrors Encode, and Base64 keeps the result storable as text.
            byte[] b = Encoding.UTF8.GetBytes(plain);
            byte[] key = Encoding.UTF8.GetBytes(Salt);
            for (int i = 0; i < b.Length; i++) b[i] ^= key[i % key.Length];
            return Convert.ToBase64String(b);
        }

        private static string Decode(string encoded)
        {
            // Invalid Base64 throws FormatException to the caller.
            byte[] b = Convert.FromBase64String(encoded);
            byte[] key = Encoding.UTF8.GetBytes(Salt);
            for (int i = 0; i < b.Length; i++) b[i] ^= key[i % key.Length];
            return Encoding.UTF8.GetString(b);
        }
    }

}
