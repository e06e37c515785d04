/*
 * A guide programme's time span; IsCurrent counts Start as current but not End.
 */
namespace BrineNor.Windows;

using System;

public sealed record EpgProgramme(string Title, string Description, DateTimeOffset Start, DateTimeOffset End)
{
    public bool IsCurrent(DateTimeOffset now) => Start <= now && End > now;
}
