/*
 * The single member is numbered 1, so a default value of 0 matches no named member.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{

    public enum CredentialsType
    {
        UsernameRegistrationCode = 1,
    }
}
