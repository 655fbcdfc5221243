/*
 * Holds the fixed statement text placed in every request and the media type set on every request
 * body.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard
{
    public static class Constants
    {
        public const string Statement = "I am Example Vendor Ltd. SafeSign or BlueX approved software.";

        public const string MediaTypeApplicationXml = "application/xml";
    }
}
