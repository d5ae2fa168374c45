/*
 * Declares an immutable positional record pairing two flags with a count and a display string.
 */
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public sealed record LinkLibraryIgnoreResult(bool RuleSaved, bool PurgeComplete, int RemovedCount, string DisplayValue);
