/*
 * Keeps one remembered login per Windows user in a JSON file under local application data. Save
 * encrypts the password with DPAPI for the current user and writes it together with an expiry.
 * TryLoad reads the file back and deletes it whenever it is incomplete, expired, empty after
 * decryption or unreadable. AutoLoginConsumed is a process-wide flag that this class stores but
 * never reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Optional "remember me" store: the login password is kept encrypted in the
/// local Windows profile (DPAPI) until the chosen number of days expires.
/// </summary>
public static class RememberedLoginStore
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect. A different value makes existing
    /// files fail to decrypt, and TryLoad then clears them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelleVo::RememberLogin::v1");

    private static string DirPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleVo");
    private static string FilePath => Path.Combine(DirPath, "remembered_login.dat");

    public static bool AutoLoginConsumed { get; set; }

    public sealed record Entry(string UserName, DateTime ExpiresUtc, int Days);

    public static Entry? TryLoad(out string? password)
    {
        password = null;
        try
        {
            if (!File.Exists(FilePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            var root = doc.RootElement;
            var userName = root.TryGetProperty("userName", out var un) ? un.GetString() : null;
            // A password that is not valid Base64 throws FormatException, which reaches the catch
            // and deletes the file.
            var blob = root.TryGetProperty("password", out var pw) && pw.ValueKind == JsonValueKind.String
                ? Convert.FromBase64String(pw.GetString()!) : null;
            // RoundtripKind keeps the UTC kind of the "O" text that Save writes. A missing or
            // unparseable expiry becomes MinValue, so the expiry check below clears the file.
            var expires = root.TryGetProperty("expiresUtc", out var ex)
                && DateTime.TryParse(ex.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var ed)
                ? ed : DateTime.MinValue;
            // A number too large for Int32 throws here and ends in the catch.
            var days = root.TryGetProperty("days", out var dy) && dy.ValueKind == JsonValueKind.Number
                ? dy.GetInt32() : 0;
            if (string.IsNullOrWhiteSpace(userName) || blob == null || blob.Length == 0)
            {
                Clear();
                return null;
            }
            if (expires <= DateTime.UtcNow)
            {
                Clear();
                return null;
            }
            // With CurrentUser scope, a file copied to another Windows account fails to decrypt
            // and throws into the catch.
            password = Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
            if (string.IsNullOrEmpty(password))
            {
                Clear();
                return null;
            }
            // Stored days are returned as saved. If days is 0 or missing, the remaining time is
            // rounded up with a floor of 1, so 2.3 days left gives 3.
            return new Entry(userName, expires, days > 0 ? days : Math.Max(1,
                (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays)));
        }
        catch
        {
            // Corrupt file, a different Windows user, or DPAPI failure — treat as not remembered.
            try { Clear(); } catch { /* ignored */ }
            return null;
        }
    }

    /// <summary>
    /// Overwrites any earlier entry, and days is not validated: 7 gives an expiry 7 days from now.
    /// savedUtc is written but TryLoad never reads it. Unlike TryLoad, this method lets exceptions
    /// propagate.
    /// </summary>
    public static void Save(string username, string password, int days)
    {
        Directory.CreateDirectory(DirPath);
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser);
        var json = JsonSerializer.Serialize(new
        {
            userName = username,
            password = Convert.ToBase64String(blob),
            days,
            expiresUtc = DateTime.UtcNow.AddDays(days).ToString("O"),
            savedUtc = DateTime.UtcNow.ToString("O")
        });
        File.WriteAllText(FilePath, json);
    }

    public static void Clear()
    {
        // Delete errors are swallowed, so Clear never throws to its callers, including TryLoad's
        // catch.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { /* ignored */ }
    }
}
