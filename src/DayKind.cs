/*
 * Numeric codes for whether a day runs normally, longer or shorter.
 */
namespace TimeDilation
{
    internal static class DayKind
    {
        internal const int Normal = 0;
        internal const int Long = 1;
        internal const int Short = 2;
    }
}
