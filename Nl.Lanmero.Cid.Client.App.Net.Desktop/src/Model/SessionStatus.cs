/*
 * Session states whose numbers are not in lifecycle order: Opening (2) comes after Open (1).
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public enum SessionStatus
    {
        Initialized = 0,

        Open = 1,

        Opening = 2,

        OpenCancelling = 3,

        OpenCancelled = 4,

        Closed = 5,

        Closing = 6
    }
}
