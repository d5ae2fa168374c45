/*
 * Writes a channel protection profile to a JSON package file and reads one back. Export
 * deep-copies the profile by a JSON round trip and drops its ChannelOverride. It then replaces
 * each action chain that defers to global defaults with an explicit copy of them, and wraps the
 * result with a format name, version and timestamp. Import checks the file size, format name,
 * version and required sections before returning the profile, again with no channel override and
 * with a case-insensitive exception dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class ProtectionProfileFileService
{
    private const string FormatName = "TorreTia Protection Profile";
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// Import limit of 1,048,576 bytes, applied both to the file length and to the bounded read.
    /// </summary>
    private const long MaxImportBytes = 1024L * 1024L;

    /// <summary>
    /// Shared by export and import, so enums are written and read as names and property names match
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 64,
        Converters = { new JsonStringEnumConverter() }
    };

    private sealed class PortablePackage
    {
        public string Format { get; set; } = FormatName;
        public int Version { get; set; } = CurrentFormatVersion;
        /// <summary>
        /// Set when the package object is created during Export; on import, the file's value
        /// replaces it when present.
        /// </summary>
        public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
        public ChannelProtectionProfile Profile { get; set; } = new();
    }

    public static void Export(string path, ChannelProtectionProfile source, ProtectionActionChain globalDefaultActions)
    {
        // Copy through JSON so the file captures the displayed structure
        // without mutating the production profile. Export is a template
        // action: channel-specific identity and any override posture are
        // removed before the profile is placed anywhere else.
        var portable = JsonSerializer.Deserialize<ChannelProtectionProfile>(
                JsonSerializer.Serialize(source, JsonOptions), JsonOptions)
            ?? throw new InvalidOperationException("The selected protection profile could not be copied.");

        // Clearing the override before the walk also keeps its contents out of the materialization
        // pass.
        portable.ChannelOverride = null;
        MaterializeGlobalActionChains(portable, globalDefaultActions);

        var package = new PortablePackage { Profile = portable };
        string json = JsonSerializer.Serialize(package, JsonOptions);
        JsonFileSafety.WriteAllTextAtomic(path, json);
    }

    public static ChannelProtectionProfile Import(string path)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
            throw new FileNotFoundException("The selected protection profile file no longer exists.", path);
        // Empty and oversize files are rejected from their length alone, so an oversize file is
        // never read.
        if (fileInfo.Length <= 0)
            throw new InvalidDataException("The selected .mossprotect file is empty.");
        if (fileInfo.Length > MaxImportBytes)
            throw new InvalidDataException("This .mossprotect file is unexpectedly large and was not imported.");

        string text = JsonFileSafety.ReadAllTextWithRetryBounded(path, MaxImportBytes);
        PortablePackage? package;
        try
        {
            package = JsonSerializer.Deserialize<PortablePackage>(text, JsonOptions);
        }
        catch (JsonException ex)
        {
            // Malformed JSON or a type mismatch surfaces as InvalidDataException, with the
            // serializer's exception kept as the inner one.
            throw new InvalidDataException("This file is not a valid TorreTia protection profile.", ex);
        }

        if (package == null || !string.Equals(package.Format, FormatName, StringComparison.Ordinal))
            throw new InvalidDataException("This file is not a TorreTia protection profile.");
        // Only versions from 1 through CurrentFormatVersion pass, which with the current constant
        // means exactly 1.
        if (package.Version is < 1 or > CurrentFormatVersion)
            throw new InvalidDataException($"This .mossprotect file uses unsupported format version {package.Version}.");
        if (package.Profile == null)
            throw new InvalidDataException("The protection profile data is missing from this file.");

        ValidateRequiredSections(package.Profile);

        // Imported files are never tied to a channel automatically. The
        // user always chooses where to place them.
        package.Profile.ChannelOverride = null;
        package.Profile.ProtectionExceptions = new Dictionary<string, ProtectionExceptionSettings>(
            package.Profile.ProtectionExceptions ?? new(),
            StringComparer.OrdinalIgnoreCase);
        // The exception keys now compare with OrdinalIgnoreCase, so ProtectionExceptionMatcher
        // finds a category regardless of case. A null dictionary became empty, and keys that
        // differ only by case make the copy above throw ArgumentException.
        return package.Profile;
    }

    private static void ValidateRequiredSections(ChannelProtectionProfile p)
    {
        // A profile missing any one of these thirteen sections is rejected as a whole instead of
        // being returned partly filled.
        if (p.CloneProtection == null || p.JoinFlood == null || p.Censor == null || p.Options == null ||
            p.Takeover == null || p.TextProtection1 == null || p.TextProtection2 == null ||
            p.NicknameProtection == null || p.UserIdentityProtection == null || p.MentionSpamProtection == null ||
            p.CtcpAbuseProtection == null || p.InviteSpamProtection == null || p.PhraseProtection == null)
        {
            throw new InvalidDataException("The protection profile is incomplete or damaged.");
        }
    }

    /// <summary>
    /// Replaces every inherited checkbox-list policy in the exported profile
    /// with an explicit copy of the source system's current global ruleset.
    /// Policies that do not set UseGlobalDefaultActions retain their own
    /// action list exactly as displayed.
    /// </summary>
    private static void MaterializeGlobalActionChains(object root, ProtectionActionChain globalDefaults)
    {
        // The set compares by reference, so an object reached by several paths, or through a
        // cycle, is processed once.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        Materialize(root, visited);

        void Materialize(object? value, HashSet<object> seen)
        {
            if (value == null || value is string)
                return;

            var type = value.GetType();
            // Strings, primitives, enums and these value types hold no action chains, so they are
            // not walked.
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan))
                return;

            if (!seen.Add(value))
                return;

            if (value is ProtectionActionChain chain)
            {
                // An inheriting chain becomes explicit and gets its own clones of the global
                // actions, so the file no longer depends on the exporting system's defaults. A
                // null global list yields an empty one.
                if (chain.UseGlobalDefaultActions)
                {
                    chain.UseGlobalDefaultActions = false;
                    chain.Actions = globalDefaults.Actions?.Select(action => action.Clone()).ToList() ?? new();
                }
                else
                {
                    chain.Actions ??= new();
                }
                // A chain's own properties are not walked further.
                return;
            }

            // Tested before IEnumerable so that only values are visited; plain enumeration would
            // yield DictionaryEntry items and walk the keys as well.
            if (value is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                    Materialize(entry.Value, seen);
                return;
            }

            if (value is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                    Materialize(item, seen);
                return;
            }

            // Any other object is walked through its public readable instance properties. Indexers
            // are skipped because GetValue would need index arguments.
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                    continue;
                Materialize(property.GetValue(value), seen);
            }
        }
    }
}
