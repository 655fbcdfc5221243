/*
 * Holds the element and attribute names ResponseParser reads from replies. XName lookup is
 * case-sensitive, so the lower-case uid and iat must match replies exactly.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard
{
    public static class Fields
    {
        public const string Version = "Version";
        public const string Statement = "Statement";
        public const string UserID = "UserID";
        public const string SessionID = "SessionID";

        public const string UniqueID = "uid";
        public const string IssuedAt = "iat";
        
        public const string PUK = "PUK";
        public const string ReaderName = "ReaderName";
        public const string Secret = "Secret";
    }
}
