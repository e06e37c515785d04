// Stand-in for the LibVLCSharp.WPF package, which no registry here serves. It is a renderer
// stand-in: it holds the MediaPlayer the app hands it and lays out overlay content, but it
// renders no video. On Windows, replace it with the real LibVLCSharp.WPF package to see pictures.
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public static readonly DependencyProperty MediaPlayerProperty =
        DependencyProperty.Register(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView));

    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }
}
