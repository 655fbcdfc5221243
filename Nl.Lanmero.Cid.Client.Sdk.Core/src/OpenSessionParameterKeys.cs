/*
 * Defines parameter key strings for opening a session; only Ura is present.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class OpenSessionParameterKeys
    {
        public const string Ura = "Ura";
    }
}
