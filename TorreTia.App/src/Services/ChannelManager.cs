using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// Channel rules kept in channel-rules.json in the profile root: each names a channel and whether
/// it is the general channel whose join confirms a session. Missing or unreadable file: no rules.
/// </summary>
public static class ChannelManager
{
    /// <summary>One channel rule.</summary>
    public sealed class ChannelRule
    {
        public string Channel { get; set; } = "";
        public bool IsGeneralConfirmation { get; set; }
    }

    private static string RulesPath => Path.Combine(AppProfilePaths.RootPath, "channel-rules.json");

    /// <summary>The rules as currently stored, read on each access.</summary>
    public static IReadOnlyList<ChannelRule> Rules
    {
        get
        {
            try
            {
                if (!File.Exists(RulesPath)) return Array.Empty<ChannelRule>();
                return JsonSerializer.Deserialize<List<ChannelRule>>(File.ReadAllText(RulesPath)) ?? [];
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                ErrorLogService.Write("Channel rules", ex);
                return Array.Empty<ChannelRule>();
            }
        }
    }
}
