namespace TorreTia.App.Services;

/// <summary>
/// The exception that exempted a user: which field matched (Nick, Ident, Host or Account), its
/// value, the pattern, and the category key ("*" for all categories) that held the pattern.
/// </summary>
public readonly record struct ProtectionExceptionMatch(
    string Field,
    string Value,
    string Pattern,
    string Category);
