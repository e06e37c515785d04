using System.Runtime.InteropServices;

namespace BrineNor.Windows.Services;

public static class WindowsShortcuts
{
    /// <summary>
    /// Points the app's existing Desktop and Start-menu shortcuts, under its current or former
    /// name, at <paramref name="exe"/>. No shortcut is created where none exists.
    /// </summary>
    public static void RetargetCurrent(string exe)
    {
        if (!OperatingSystem.IsWindows() || Type.GetTypeFromProgID("WScript.Shell") is not { } type) return;
        var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
        var paths = folders.Where(f => f.Length > 0).SelectMany(f => new[] { "NORROVIO IPTV", "BRINENOR" }.SelectMany(name => new[] { Path.Combine(f, name + ".lnk"), Path.Combine(f, name, name + ".lnk") })).Where(File.Exists).ToArray();
        if (paths.Length == 0) return;
        dynamic shell = Activator.CreateInstance(type)!;
        foreach (var path in paths)
        {
            try
            {
                var link = shell.CreateShortcut(path);
                link.TargetPath = exe;
                link.WorkingDirectory = Path.GetDirectoryName(exe)!;
                link.Save();
            }
            // A shortcut that cannot be rewritten keeps its old target; the new version still
            // starts.
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException) { }
        }
    }
}
