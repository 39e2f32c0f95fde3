/*
 * Two-valued result; Pass is the first member, so it is the default.
 */
namespace ClockIn
{
    public enum CheckState
    {
        Pass,
        Fail
    }
}
