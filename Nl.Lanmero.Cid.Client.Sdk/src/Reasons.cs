/*
 * Reasons reported when a session opening is cancelled, a session closes or a transaction is
 * cancelled.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// The gateway matches server reason strings to these member names, so an unknown name such as
    /// "SignerCancelled" becomes Cancelled.
    /// </summary>
    public enum SessionOpenCancelledReason
    {
        OtherTechnicalError,
        Cancelled,
        Timeout,
        Disconnected,
        ApplicationRequested,
        OperatorNotAuthorized,
        ErrorWhileSigningNonce,
        IncorrectPin,
        IncorrectPinMaxTriesLeft,
        Locked,
        SecureElementNotAvailable
    }

    public enum SessionClosedReason
    {
        ApplicationRequested,
        SignerRequested,
        Disconnected
    }

    public enum TransactionCancelledReason
    {
        OtherTechnicalError,
        SignatureInvalid,
        Cancelled,
        Timeout,
        SessionClosed,
        SecureElementMissing
    }
}
