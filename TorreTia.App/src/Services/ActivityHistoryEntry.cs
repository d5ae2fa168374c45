/*
 * Holds one recorded activity event as an immutable record of a timestamp and network, buffer,
 * message and sender strings.
 */
using System;

namespace TorreTia.App.Services
{
    /// <summary>
    /// Record equality compares all fields, so two entries with identical values count as equal.
    /// </summary>
    public sealed record ActivityHistoryEntry(
        DateTimeOffset Timestamp,
        string NetworkHost,
        string NetworkName,
        string Buffer,
        string Kind,
        string Sender,
        string Text,
        string Ident,
        string Host,
        string Account);
}
