/*
 * Event ids passed to TraceSource; Exception is the id HelpThrow uses.
 */
namespace Nordetra.Diagnostics
{
    public enum TraceIds
    {
        Default = 0x00065,
        Exception = 0x00066
    }
}
