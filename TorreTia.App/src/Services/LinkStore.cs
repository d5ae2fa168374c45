/*
 * Defines the mutable record types for a saved web link and for a rule that ignores links, with
 * public setters and defaults so a serializer can fill them and a fresh instance is usable as is.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Security.Cryptography;

namespace TorreTia.App.Services;

/// <summary>
/// One saved web link, with the network and buffer where it was seen.
/// </summary>
public sealed class LinkLibraryEntry
{
    /// <summary>
    /// A new instance gets a fresh GUID; a deserialized value replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset Timestamp { get; set; }
    public string NetworkName { get; set; } = "";
    public string NetworkHost { get; set; } = "";
    public string BufferName { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Url { get; set; } = "";
    public string Type { get; set; } = "Website";
    public bool Bookmarked { get; set; }
}

public sealed class LinkLibraryIgnoreRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "ExactUrl";
    public string Value { get; set; } = "";
    public string NetworkHost { get; set; } = "";
    public string BufferName { get; set; } = "";
}
