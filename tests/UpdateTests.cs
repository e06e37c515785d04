/*
 * Tests the Windows update path in WindowsUpdates: a signed envelope is verified against a public
 * key and the installed version, the package URL is held to a fixed shape, and a zip is extracted
 * only after every entry passes. A download scheduler's buffer and retry backoff are checked
 * alongside. So is the per-file migration of local data from the old brand folder to the new one.
 * Envelope signs a JSON payload with a test RSA key, so each refusal row differs from the accepted
 * envelope in a single field.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrineNor.Windows.Services;
using Xunit;

namespace BrineNor.Windows.Tests;

public class UpdateTests
{
    /// <summary>
    /// A full-length hex SHA-256 value. The refusal row that keeps only its first six digits shows
    /// that Verify checks the digest's form, since nothing is downloaded here.
    /// </summary>
    const string Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";
    /// <summary>
    /// The accepted package URL: HTTPS, on the allowed host, under the Windows downloads folder and
    /// ending in .zip, matching the AllowedUrl rules below.
    /// </summary>
    const string Url = "https://www.norrovio.example/downloads/windows/norrovio-1.0.1.zip";
    /// <summary>
    /// One shared 2048-bit key signs the accepted envelopes and supplies the public PEM, so a
    /// signature from any other key must fail.
    /// </summary>
    static readonly RSA Key = RSA.Create(2048);

    /// <summary>
    /// Signs the raw payload bytes with SHA-256 and PKCS#1 v1.5 padding and base64-encodes both the
    /// payload and the signature. Verify can therefore check the signature over the exact bytes
    /// before parsing them. The default arguments give an envelope that passes.
    /// </summary>
    static string Envelope(RSA signer, string platform = "windows-x64", string sha = Hash, string url = Url)
    {
        // Lower-case names: the payload is read case-insensitively.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { platform, versionCode = 101, versionName = "1.0.1", sha256 = sha, sizeBytes = 1024, packageUrl = url, notes = "Correções", mandatory = true });
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
    }

    [Fact]
    public void VerifyAcceptsSignedNewerUpdate()
    {
        // Installed version 100 is below the payload's versionCode of 101, so the update is
        // returned with its fields read from the payload.
        var update = WindowsUpdates.Verify(Envelope(Key), Key.ExportSubjectPublicKeyInfoPem(), 100);
        Assert.Equal(("1.0.1", "Correções", true, 1024L), (update?.VersionName, update?.Notes, update?.Mandatory, update?.SizeBytes));
    }

    /// <summary>
    /// Each row breaks one condition: an equal version code, another platform, a truncated digest,
    /// a host outside the allowed one, or a signature by an unrelated key. Each of these makes
    /// Verify return null rather than throw.
    /// </summary>
    [Theory]
    [InlineData(101, "windows-x64", Hash, Url, false)]   // same version as installed
    [InlineData(100, "windows-arm64", Hash, Url, false)]
    [InlineData(100, "windows-x64", "9f86d0", Url, false)]
    [InlineData(100, "windows-x64", Hash, "https://cdn.example/downloads/windows/n.zip", false)]
    [InlineData(100, "windows-x64", Hash, Url, true)]   // signed by another key
    public void VerifyRefuses(int installed, string platform, string sha, string url, bool otherKey)
    {
        using var other = RSA.Create(2048);
        Assert.Null(WindowsUpdates.Verify(Envelope(otherKey ? other : Key, platform, sha, url), Key.ExportSubjectPublicKeyInfoPem(), installed));
    }

    [Fact]
    public void ShippedKeyIsPublicOnly()
    {
        // The PEM embedded in the assembly must load as a 2048-bit RSA key with no private part,
        // so exporting the private key throws.
        using var stream = typeof(WindowsUpdates).Assembly.GetManifestResourceStream("BrineNor.Windows.Assets.windows-update-public.pem")!;
        using var rsa = RSA.Create();
        rsa.ImportFromPem(new StreamReader(stream).ReadToEnd());
        Assert.Equal(2048, rsa.KeySize);
        Assert.ThrowsAny<CryptographicException>(() => rsa.ExportRSAPrivateKey());
    }

    /// <summary>
    /// Host and extension compare case-insensitively, the default HTTPS port may be written out,
    /// and the host without www is accepted. Refused are plain HTTP, another port, user info, a
    /// host that only begins with the allowed name, a path whose .. climbs out of the Windows
    /// folder, and a non-zip file.
    /// </summary>
    [Theory]
    [InlineData(Url, true)]
    [InlineData("https://NORROVIO.example:443/downloads/windows/n.ZIP", true)]
    [InlineData("http://www.norrovio.example/downloads/windows/n.zip", false)]
    [InlineData("https://www.norrovio.example:8443/downloads/windows/n.zip", false)]
    [InlineData("https://user@www.norrovio.example/downloads/windows/n.zip", false)]
    [InlineData("https://www.norrovio.example.evil.example/downloads/windows/n.zip", false)]
    [InlineData("https://www.norrovio.example/downloads/windows/../mac/n.zip", false)]
    [InlineData("https://www.norrovio.example/downloads/windows/n.exe", false)]
    public void AllowedUrlRules(string url, bool allowed) => Assert.Equal(allowed, WindowsUpdates.AllowedUrl(url));

    /// <summary>
    /// Writes package.zip into the folder with one entry per name, each holding its own name as
    /// text, so extracted files can be checked by their content.
    /// </summary>
    static string Zip(string folder, params string[] names)
    {
        var path = Path.Combine(folder, "package.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in names)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(name);
        }
        return path;
    }

    [Fact]
    public void ExtractWritesValidArchive()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Entry names use forward slashes, and the nested entry must land in a matching subfolder
        // of out.
        WindowsUpdates.ExtractValidated(Zip(folder, "NORROVIO IPTV.exe", "lib/vlc.dll"), Path.Combine(folder, "out"), default);
        Assert.Equal("lib/vlc.dll", File.ReadAllText(Path.Combine(folder, "out", "lib", "vlc.dll")));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A path escaping the target and two names differing only in case are both refused. Afterwards
    /// the folder holds only the zip, so validation covers every entry before the valid first one
    /// or the out folder is written.
    /// </summary>
    [Theory]
    [InlineData("ok.txt", "../escape.txt")]
    [InlineData("app.dll", "APP.dll")]
    public void ExtractRefusesBeforeWriting(string first, string second)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Throws<InvalidDataException>(() => WindowsUpdates.ExtractValidated(Zip(folder, first, second), Path.Combine(folder, "out"), default));
        Assert.Equal(["package.zip"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The buffer never exceeds its starting 512 KiB. A fast sample keeps it there and a slow
    /// sample shrinks it. A later fast sample does not restore it, and forty stalls shrink it
    /// further while it stays at least one byte.
    /// </summary>
    [Fact]
    public void SchedulerNeverGrowsItsBuffer()
    {
        var quality = new StableDownloadScheduler(512 * 1024);
        quality.Observe(100_000_000, 0.1);
        Assert.Equal(512 * 1024, quality.RecommendedBufferBytes);
        quality.Observe(200_000, 0.2);
        var slow = quality.RecommendedBufferBytes;
        Assert.InRange(slow, 1, 512 * 1024 - 1);
        quality.Observe(100_000_000, 0.3);
        Assert.Equal(slow, quality.RecommendedBufferBytes);
        for (var i = 0; i < 40; i++) quality.OnStall();
        Assert.InRange(quality.RecommendedBufferBytes, 1, slow - 1);
    }

    [Fact]
    public void RetryDelaysGrowWithTheAttempt()
    {
        // Delays for attempts 1 to 20 must rise at the second attempt, never fall afterwards, and
        // stay within ten seconds.
        var delays = Enumerable.Range(1, 20).Select(new StableDownloadScheduler(512 * 1024).RetryDelayMilliseconds).ToArray();
        Assert.True(delays[1] > delays[0] && delays.Zip(delays.Skip(1)).All(p => p.Second >= p.First) && delays[^1] <= 10_000);
    }
}

/// <summary>
/// Tests in this collection run one at a time because they change XDG_DATA_HOME. That variable is
/// process-wide and sets the local application data folder on Unix-like systems.
/// </summary>
[CollectionDefinition("LocalAppData", DisableParallelization = true)]
public class LocalAppDataCollection;

[Collection("LocalAppData")]
public class BrandMigrationTests
{
    [Fact]
    public void MigrateDataCopiesOnlyWhatIsMissing()
    {
        var local = Directory.CreateTempSubdirectory().FullName;
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Points local application data at a fresh temporary folder; the finally block restores
        // the earlier value and removes the folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        try
        {
            void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
            string Read(params string[] parts) => File.ReadAllText(Path.Combine([local, "NORROVIO IPTV", .. parts]));
            // The old folder holds three files, and the new folder already has two of them with
            // different text.
            foreach (var file in new[] { "device.dat", "catalogs/Live.json", "catalogs/Movie.json" }) Write(Path.Combine(local, "BRINENOR", file), "old");
            Write(Path.Combine(local, "NORROVIO IPTV", "device.dat"), "new");
            Write(Path.Combine(local, "NORROVIO IPTV", "catalogs", "Live.json"), "new");
            // Files already present in the new folder are left alone, so only the movie catalog
            // arrives with the old text.
            BrandMigration.MigrateData();
            Assert.Equal(["new", "new", "old"], [Read("device.dat"), Read("catalogs", "Live.json"), Read("catalogs", "Movie.json")]);
            // After one migrated file is deleted, a second run brings it back from the old folder.
            // Migration is decided per file by existence, not by a one-time flag.
            File.Delete(Path.Combine(local, "NORROVIO IPTV", "device.dat"));
            BrandMigration.MigrateData();
            Assert.Equal("old", Read("device.dat"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(local, true);
        }
    }
}
