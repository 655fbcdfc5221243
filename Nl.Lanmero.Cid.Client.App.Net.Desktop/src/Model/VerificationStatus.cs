/*
 * Verification states stored as a byte; None (0) is the default.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public enum VerificationStatus : byte
    {
        None = 0,
        Verifying = 1,
        NotVerified = 2,
        Verified = 3
    }
}
