/*
 * Ordered levels, Low 0 to High 2, so they compare numerically.
 */
namespace TorreTia.App.Models
{
    public enum SuspiciousNicknameSensitivity
    {
        Low,
        Medium,
        High
    }
}
