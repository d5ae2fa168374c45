namespace TorreTia.App.Services;

/// <summary>Represents a parsed channel entry from ZNC's ListChans response.</summary>
public readonly record struct ZncListChansEntry(string Channel, ZncListChansStatus Status);
