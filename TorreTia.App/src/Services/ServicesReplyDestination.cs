/*
 * Three destinations: SameAsNotices 0, DedicatedWindow 1, Both 2; unset fields read SameAsNotices.
 */
namespace TorreTia.App.Services
{
    public enum ServicesReplyDestination
    {
        SameAsNotices,
        DedicatedWindow,
        Both
    }
}
