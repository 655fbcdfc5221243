/*
 * Reasons for a failed authentication; IncorrectPin is 0, so an unset value reads as IncorrectPin.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public enum AuthenticationFailedReason
    {
        IncorrectPin = 0,
        Locked = 1,
        SecureElementNotAvailable = 2,
        TimedOut = 3,
        Other = 4,
    }
}
