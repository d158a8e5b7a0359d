using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CylaRex.Services
{
    public static class LicenseService
    {
        private static readonly string LicensePath =
            Path.Combine(AppContext.BaseDirectory, "license.key");

        // المفتاح العام — متغيّرش إلا لو عاوز تكسر كل التراخيص القديمة
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>ycnW1LHqeNXWFAM46tsFJCAeAhYti3+f+C4sYqdJxk7cgjxCiDPUJ2noNstdk0tUeWDq7/hO9vj3sJbzYoJEK1FUX0rxXniHNMZTOLjVlhaEhAn9Nn1Nj9f9o2IGNEOf6yeA/LmZi16iYWjSbX3OAss4Yw+BHg7lJSfwknZIcLNSF0IKcRLvI9JdtJy82wXePMq/L6sc41aFAjWXVJYoawfWYY+PvaTzg4izWKLBFB3BBXGtHUEoRwRn0J3KPR3Aj9VrAfBoBd/RXNiK/B4MbarFG0OJG83g36wC37rGXGmdb//mRV08NYxm2INjC0g0Fc9nNoM2eWZsYM7ech6e9Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Changing the salt changes every machine hash, so all licenses already issued stop
        /// matching.
        /// </summary>
        private const string Salt = "<MACHINE_HASH_SALT>";

        // ==================== التحقق من الحالة ====================
        public static LicenseStatus GetStatus()
        {
            try
            {
                // This returns early so an empty file is never read or parsed.
                if (!File.Exists(LicensePath) || new FileInfo(LicensePath).Length == 0)
                    return LicenseStatus.InvalidOrMissing;

                // السطر 1: الحمولة، السطر 2: التوقيع
                var lines = File.ReadAllLines(LicensePath);
                if (lines.Length < 2) return LicenseStatus.InvalidOrMissing;

                // Both lines are trimmed here, the same way InstallSignedLicense trims them before
                // it writes the file.
                string payload = lines[0].Trim();
                string sigB64 = lines[1].Trim();

                // 1. التأكد من التوقيع الرقمي
                if (!VerifySignature(payload, sigB64))
                    return LicenseStatus.InvalidOrMissing;

                // 2. فحص الحمولة
                var fields = payload.Split('|');
                // The payload must be exactly machineHash|type|expiry. The expiry field must exist
                // even for FULL licenses.
                if (fields.Length != 3) return LicenseStatus.InvalidOrMissing;

                string machineHash = fields[0];
                string type = fields[1];
                string expiry = fields[2];

                // 3. التأكد من تطابق الجهاز (منع نسخ الترخيص لجهاز تاني)
                if (!string.Equals(machineHash, GetMachineHash(), StringComparison.Ordinal))
                    return LicenseStatus.InvalidOrMissing;

                // 4. تقرير الحالة النهائية
                if (type == "FULL") return LicenseStatus.Authorized;

                if (type == "TERM" && DateTime.TryParseExact(expiry, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                    return DateTime.Today <= d ? LicenseStatus.DemoValid : LicenseStatus.DemoExpired;

                return LicenseStatus.InvalidOrMissing;
            }
            catch { return LicenseStatus.InvalidOrMissing; }
        }

        public static bool IsAuthorized()
        {
            var s = GetStatus();
            return s == LicenseStatus.Authorized || s == LicenseStatus.DemoValid;
        }

        public static int GetDemoRemainingDays()
        {
            try
            {
                if (!File.Exists(LicensePath)) return -1;
                var lines = File.ReadAllLines(LicensePath);
                if (lines.Length < 1) return -1;

                // This reads the payload without checking the signature or the machine. Callers
                // should first confirm the license with GetStatus.
                var fields = lines[0].Split('|');
                if (fields.Length == 3 && fields[1] == "TERM" &&
                    DateTime.TryParseExact(fields[2], "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                    return Math.Max(0, (int)(d - DateTime.Today).TotalDays);
            }
            catch { }
            return -1;
        }

        public static string GetMachineCode() => GetMachineHash();

        public static bool InstallSignedLicense(string licenseText)
        {
            try
            {
                // CRLF is turned into LF and blank lines are dropped, so pasted text with extra
                // line breaks still parses.
                var lines = (licenseText ?? "")
                    .Replace("\r", "")
                    .Trim()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                if (lines.Length < 2) return false;

                string payload = lines[0];
                string sigB64 = lines[1];

                if (!VerifySignature(payload, sigB64)) return false;

                var fields = payload.Split('|');
                if (fields.Length != 3) return false;
                // A validly signed license is rejected unless it was issued for this machine's
                // hash.
                if (!string.Equals(fields[0], GetMachineHash(), StringComparison.Ordinal)) return false;

                string dir = Path.GetDirectoryName(LicensePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // نكتب السطرين
                File.WriteAllText(LicensePath, payload + "\n" + sigB64, Encoding.ASCII);
                return true;
            }
            catch { return false; }
        }

        // ==================== أدوات مساعدة ====================
        public static void Reset()
        {
            if (File.Exists(LicensePath))
                File.Delete(LicensePath);
        }

        // ==================== الرياضيات والتشفير ====================
        private static bool VerifySignature(string payload, string sigB64)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKeyXml);
                // The payload is checked as UTF-8 bytes with SHA-256 and PKCS#1 v1.5. Bad Base64
                // throws and is treated as invalid.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(payload),
                    Convert.FromBase64String(sigB64),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        internal static string GetMachineHash()
        {
            // If MachineGuid is missing, the fixed text "unknown" is used, so every such machine
            // gets the same hash (as on every machine without the Windows registry).
#if WINDOWS
            var raw = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                                        "MachineGuid", "unknown")?.ToString() ?? "unknown";
#else
            var raw = "unknown";
#endif
            // The result is upper-case hex, compared ordinally against the license field.
            return Sha256Hex(raw + Salt);
        }

        private static string Sha256Hex(string input) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
