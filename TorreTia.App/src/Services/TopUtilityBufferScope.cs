/*
 * Two scopes; CurrentConnection is 0, the value an unset field holds.
 */
namespace TorreTia.App.Services
{
    public enum TopUtilityBufferScope
    {
        CurrentConnection,
        AllConnections
    }
}
