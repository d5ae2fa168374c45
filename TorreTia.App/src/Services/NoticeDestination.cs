/*
 * Five destinations; Status is 0, the default for an unset field.
 */
namespace TorreTia.App.Services
{
    public enum NoticeDestination
    {
        Status,
        NoticesTab,
        CurrentTab,
        AllTabs,
        WhereTyped
    }
}
