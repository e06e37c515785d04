/*
 * Records for ranked video quality options and for audio and subtitle tracks, with AudioId,
 * SubtitleId and a subtitle delay in microseconds.
 */
namespace BrineNor.Windows;

using System.Collections.Generic;

public sealed record VideoQualityOption(int Rank, string Name);
public sealed record PlayerTrack(int Id, string Name);

public sealed record PlayerTracks(
    IReadOnlyList<PlayerTrack> Audio,
    int AudioId,
    IReadOnlyList<PlayerTrack> Subtitles,
    int SubtitleId,
    long SubtitleDelayMicroseconds);
