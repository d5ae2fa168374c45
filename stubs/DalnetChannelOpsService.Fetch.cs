// Stand-in: DALnet's web sign-in that lists an account's channel access is an outside sign-in
// service that can't be had here, and the code names no address for it. This stand-in lets the
// DALnet channel access window run: it signs in nowhere and answers with an error the window shows.
namespace TorreTia.App.Services;

public static partial class DalnetChannelOpsService
{
    /// <summary>
    /// Would sign in to DALnet's web services with the account and list its channel access; the
    /// stand-in always answers that the service can't be reached.
    /// </summary>
    public static Task<(List<ChannelAccess> Channels, string? Error)> FetchAsync(
        string account, string password, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<(List<ChannelAccess>, string?)>(
            ([], "DALnet's channel access sign-in isn't available in this build."));
    }
}
