/*
 * Three colour schemes; Individual is 0, the value an unset field holds.
 */
namespace TorreTia.App.Services
{
    public enum NicknameColourScheme
    {
        Individual,
        RoleBased,
        None
    }
}
