/*
 * Moves a user's data and running build from folders under the old name to folders under the new
 * name. MigrateData ensures the new data folder exists in both of its branches and copies the
 * device file and catalog files without overwriting anything. RelaunchCanonicalIfNeeded copies the
 * running build into a versioned Programs folder and retargets shortcuts. It then starts that copy
 * with a --brand-migrated marker, so the started process does not relaunch again. A true result
 * tells the caller the copy was started.
 */
using System.Diagnostics;
namespace BrineNor.Windows.Services;
public static class BrandMigration
{
    public static void MigrateData()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var old = Path.Combine(local, "BRINENOR"); var current = Path.Combine(local, "NORROVIO IPTV");
        if (!Directory.Exists(old)) { Directory.CreateDirectory(current); return; }
        Directory.CreateDirectory(current);
        var device = Path.Combine(old, "device.dat"); var currentDevice = Path.Combine(current, "device.dat");
        // The copy happens only when the new folder has no device file yet, so existing new-name
        // data wins. The old folder is left untouched.
        if (File.Exists(device) && !File.Exists(currentDevice)) File.Copy(device, currentDevice);
        CopyDirectoryIfMissing(Path.Combine(old, "catalogs"), Path.Combine(current, "catalogs"));
    }
    public static bool RelaunchCanonicalIfNeeded(string[] arguments)
    {
        // The marker added at launch stops the relaunched process from copying and relaunching in
        // a loop.
        if (arguments.Contains("--brand-migrated", StringComparer.Ordinal)) return false;
        var executable = Environment.ProcessPath; if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return false;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The trailing separator keeps the prefix test from matching a sibling folder such as
        // "versions2".
        var legacyUpdate = Path.Combine(local, "BRINENOR", "versions") + Path.DirectorySeparatorChar; var currentUpdate = Path.Combine(local, "NORROVIO IPTV", "versions") + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(executable);
        // Relaunch only from an update folder of either name or from an executable named
        // BRINENOR.exe; anything else runs in place.
        if (!full.StartsWith(legacyUpdate, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(currentUpdate, StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(executable).Equals("BRINENOR.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var target = Path.Combine(local, "Programs", "NORROVIO IPTV", AppInfo.Version); var targetExe = Path.Combine(target, "NORROVIO IPTV.exe");
        // Already running from the target executable means migration is done.
        if (Path.GetFullPath(executable).Equals(Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase)) return false;
        var sourceRoot = Path.GetDirectoryName(executable)!; Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceRoot, file);
            // The old executable is left behind; the new folder must bring its own NORROVIO
            // IPTV.exe, which is checked below.
            if (relative.Equals("BRINENOR.exe", StringComparison.OrdinalIgnoreCase)) continue;
            // Files already in the target are overwritten with the running build's copies.
            var destination = Path.Combine(target, relative); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(file, destination, true);
        }
        // The exception reaches the caller, and files already copied stay in place.
        if (!File.Exists(targetExe)) throw new InvalidDataException("A versão NORROVIO IPTV não contém o executável oficial.");
        WindowsShortcuts.RetargetCurrent(targetExe);
        var info = new ProcessStartInfo(targetExe) { WorkingDirectory = target, UseShellExecute = true };
        // The marker goes first, followed by the original arguments in order.
        info.ArgumentList.Add("--brand-migrated"); foreach (var argument in arguments) info.ArgumentList.Add(argument);
        Process.Start(info); return true;
    }
    /// <summary>
    /// Copies each file under the source tree to the same relative path, skipping any file that
    /// already exists at the destination.
    /// </summary>
    private static void CopyDirectoryIfMissing(string sourceRoot, string destinationRoot)
    {
        if (!Directory.Exists(sourceRoot)) return;
        foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(destinationRoot, Path.GetRelativePath(sourceRoot, source));
            if (File.Exists(destination)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(source, destination);
        }
    }
}
