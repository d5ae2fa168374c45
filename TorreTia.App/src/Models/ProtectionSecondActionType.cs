/*
 * None is 0, the unset default. The Warn members carry different numbers from ProtectionActionType
 * (WarnPrivately is 6 here, 9 there).
 */
namespace TorreTia.App.Models
{
    public enum ProtectionSecondActionType
    {
        None,
        SetModeInvite,
        SetModeModerated,
        SetModeInviteModerated,
        SetModeRegistered,
        SetModeRegisteredModerated,
        WarnPrivately,
        WarnInChannel,
        WarnYourself,
        WarnOpsOpNotice,
        WarnViaMsg
    }
}
