/*
 * Three run modes; Enforce is 0, an unset field's value.
 */
namespace TorreTia.App.Models
{
    public enum ProtectionRunMode
    {
        Enforce,
        Simulation,
        Off
    }
}
