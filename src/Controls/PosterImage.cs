using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BrineNor.Windows.Controls;

/// <summary>
/// An Image that loads its picture from SourceUrl. Source stays null while the address is empty,
/// still downloading or failed, so a caller can tell a loaded poster from a placeholder.
/// </summary>
public sealed class PosterImage : Image
{
    public static readonly DependencyProperty SourceUrlProperty = DependencyProperty.Register(
        nameof(SourceUrl), typeof(string), typeof(PosterImage),
        new PropertyMetadata("", (d, _) => ((PosterImage)d).Load(), (_, value) => value ?? ""));

    public string SourceUrl
    {
        get => (string)GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    private void Load()
    {
        Source = null;
        var url = SourceUrl;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // A remote picture arrives later; it is shown only if the address has not changed
            // meanwhile, and a failed download leaves Source null.
            if (bitmap.IsDownloading) bitmap.DownloadCompleted += (_, _) => { if (SourceUrl == url) Source = bitmap; };
            else Source = bitmap;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException) { }
    }
}
