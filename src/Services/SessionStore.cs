/*
 * Keeps the device's installation id and secret in a single file encrypted with Windows DPAPI for
 * the current user. Load creates and saves a new session when no file exists. Otherwise it
 * decrypts and validates the file, throwing on data that is unreadable or malformed. The plaintext
 * JSON buffers are zeroed after use.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrineNor.Windows.Services;

public sealed class SessionStore
{
    /// <summary>
    /// Extra entropy that must match between Protect and Unprotect, or decryption fails.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRINENOR-Windows-v1");
    readonly string folder;

    /// <summary>
    /// When no directory is given, a fixed folder under the user's local application data is used.
    /// </summary>
    public SessionStore(string? directory = null)
        => folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORROVIO IPTV");

    public DeviceSession Load()
    {
        var path = Path.Combine(folder, "device.dat");
        if (!File.Exists(path))
        {
            var generated = new DeviceSession
            {
                InstallationId = $"BRINENOR-{RandomNumberGenerator.GetInt32(0, 1_000_000):D6}",
                Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
            };
            Save(generated);
            return generated;
        }
        var protectedBytes = File.ReadAllBytes(path);
        // CurrentUser scope: only the same Windows user account can decrypt this file.
        var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var session = JsonSerializer.Deserialize<DeviceSession>(bytes) ?? throw new InvalidDataException();
            // The secret must be 64 characters long, matching the 32 random bytes hex-encoded at
            // generation.
            if (string.IsNullOrWhiteSpace(session.InstallationId) || session.Secret.Length != 64) throw new InvalidDataException();
            return session;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Save(DeviceSession session)
    {
        Directory.CreateDirectory(folder);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            var path = Path.Combine(folder, "device.dat"); var temp = path + ".tmp";
            // Writing to a temporary file and then moving it over the target means a partially
            // written file never replaces the existing one.
            File.WriteAllBytes(temp, protectedBytes); File.Move(temp, path, true);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Returns the SHA-256 hash of the account's JSON serialization as uppercase hex. Changing any
    /// serialized field changes the fingerprint.
    /// </summary>
    public static string Fingerprint(Account account)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(account)));
}
