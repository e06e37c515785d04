/*
 * Runs the WPF application's startup: it first applies a brand migration, which may relaunch
 * another copy and end this one, then optionally waits for an earlier process to exit. Next it
 * reads command-line flags to pick one of four paths: a normal single-instance launch, a demo
 * window, a headless PNG preview render, or a hidden verification run that writes its results to a
 * folder. A per-user mutex taken on normal launches is released in OnExit. AppInfo reads the
 * version string and version code from assembly metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace BrineNor.Windows;

public partial class App : Application
{
    /// <summary>
    /// Set only on normal launches that create the mutex. It stays null in demo, preview and verify
    /// runs and when another instance already holds the mutex.
    /// </summary>
    private Mutex? instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // When this returns true, startup ends here, before any mutex is taken or window
            // built.
            if (Services.BrandMigration.RelaunchCanonicalIfNeeded(e.Args))
            {
                Shutdown();
                return;
            }
            Services.BrandMigration.MigrateData();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            // Only these four exception types are swallowed. Startup then continues normally after
            // the warning, and any other exception leaves OnStartup.
            MessageBox.Show("Não foi possível concluir a migração para NORROVIO IPTV. A versão atual continuará disponível.\n\nDetalhe: " + ex.GetType().Name, "NORROVIO IPTV", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // For "--wait-for-process 4120", startup blocks up to 10 seconds for process 4120 and
        // exits with code 1 if it is still running. A non-numeric id skips the wait, and the
        // ArgumentException thrown when no such process exists is treated as the process having
        // already exited.
        var waitIndex = Array.IndexOf(e.Args, "--wait-for-process");
        if (waitIndex >= 0 && waitIndex + 1 < e.Args.Length && int.TryParse(e.Args[waitIndex + 1], out var previousProcessId))
        {
            try
            {
                using var previousProcess = Process.GetProcessById(previousProcessId);
                if (!previousProcess.WaitForExit(10000))
                {
                    Shutdown(1);
                    return;
                }
            }
            catch (ArgumentException)
            {
            }
        }

        // Both verify flags take a folder as the next argument, and --verify-library wins if both
        // are given. Any verify flag also forces demo mode.
        var verifyIndex = Array.IndexOf(e.Args, "--verify-window");
        var libraryCheck = e.Args.Contains("--verify-library");
        if (libraryCheck)
        {
            verifyIndex = Array.IndexOf(e.Args, "--verify-library");
        }
        var demo = e.Args.Contains("--demo") || verifyIndex >= 0;
        var previewIndex = Array.IndexOf(e.Args, "--render-preview");
        var preview = previewIndex >= 0;
        try
        {
            if (!demo && !preview)
            {
                // The name carries the user's SID in the Local namespace, so the limit applies per
                // user and session. Demo and preview runs skip it and can run next to a normal
                // instance.
                instanceMutex = new Mutex(true, @"Local\BRINENOR-Windows-" + WindowsIdentity.GetCurrent().User?.Value, out var createdNew);
                if (!createdNew)
                {
                    instanceMutex.Dispose();
                    // Clearing the field keeps OnExit from releasing a mutex this instance did not
                    // create.
                    instanceMutex = null;
                    MessageBox.Show("O NORROVIO IPTV já está aberto neste computador.", "NORROVIO IPTV", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }
            }
            var window = new MainWindow(demo, preview);
            MainWindow = window;
            if (preview)
            {
                if (previewIndex + 1 >= e.Args.Length)
                {
                    throw new ArgumentException("Informe a pasta de saída.");
                }
                var output = Path.GetFullPath(e.Args[previewIndex + 1]);
                Directory.CreateDirectory(output);
                window.PreparePreview(demo);
                if (demo && e.Args.Contains("--playing-preview"))
                {
                    window.PreparePlaybackPreview();
                }
                // The content is detached from the window so it can be measured, arranged and
                // rendered off-screen at the chosen size.
                var content = (FrameworkElement)window.Content;
                window.Content = null;
                // The default size is 1280x820, or 1000x680 with --compact. "--size 5000x300" is
                // clamped to 3840x480, and a value without 'x' throws, which ends in exit code 1
                // below.
                var width = e.Args.Contains("--compact") ? 1000 : 1280;
                var height = e.Args.Contains("--compact") ? 680 : 820;
                var sizeIndex = Array.IndexOf(e.Args, "--size");
                if (sizeIndex >= 0 && sizeIndex + 1 < e.Args.Length)
                {
                    var parts = e.Args[sizeIndex + 1].Split('x');
                    width = Math.Clamp(int.Parse(parts[0]), 640, 3840);
                    height = Math.Clamp(int.Parse(parts[1]), 480, 2160);
                }
                window.UpdateLayoutForSize(width, height);
                if (e.Args.Contains("--fullscreen"))
                {
                    window.ToggleFullscreen();
                }
                content.Width = width;
                content.Height = height;
                content.Measure(new Size(width, height));
                content.Arrange(new Rect(0, 0, width, height));
                content.UpdateLayout();
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(content);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                using (var file = File.Create(Path.Combine(output, demo ? "catalogo.png" : "ativacao.png")))
                {
                    encoder.Save(file);
                }
                Shutdown();
                return;
            }
            if (verifyIndex >= 0 && verifyIndex + 1 < e.Args.Length)
            {
                // The window is invisible, absent from the taskbar and ignores input. The
                // verification starts only once Loaded fires.
                window.Opacity = 0;
                window.ShowInTaskbar = false;
                window.IsHitTestVisible = false;
                window.Loaded += async (_, _) =>
                {
                    if (libraryCheck)
                    {
                        await window.VerifyLibraryAsync(Path.GetFullPath(e.Args[verifyIndex + 1]));
                    }
                    else
                    {
                        await window.VerifyWindowAsync(Path.GetFullPath(e.Args[verifyIndex + 1]));
                    }
                };
            }
            window.Show();
        }
        catch (Exception ex)
        {
            // Verify runs write the exception text into the target folder, and preview runs exit
            // quietly with code 1. Only normal runs show a message box.
            if (verifyIndex >= 0 && verifyIndex + 1 < e.Args.Length)
            {
                Directory.CreateDirectory(e.Args[verifyIndex + 1]);
                File.WriteAllText(Path.Combine(e.Args[verifyIndex + 1], "startup-error.txt"), ex.ToString());
                Shutdown(1);
                return;
            }
            if (preview)
            {
                Environment.ExitCode = 1;
                Shutdown(1);
                return;
            }
            MessageBox.Show("Não foi possível iniciar o NORROVIO IPTV. Verifique os arquivos do aplicativo e o acesso à pasta de dados.\n\nDetalhe: " + ex.GetType().Name, "NORROVIO IPTV", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (instanceMutex is not null)
        {
            instanceMutex.ReleaseMutex();
            instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}

public static class AppInfo
{
    public static string Version => typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Needs exactly one AssemblyMetadata entry keyed "WindowsVersionCode" holding an integer.
    /// Single and int.Parse throw otherwise.
    /// </summary>
    public static int VersionCode => int.Parse(typeof(AppInfo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).Cast<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "WindowsVersionCode").Value!);
    public static string UserAgent => "NORROVIO-IPTV-Windows/" + Version;
}
