/*
 * Shared base for all responses, holding the version, statement and an optional Error.
 * IsSuccessful is true exactly when no Error was given, and only then are subclass fields filled.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard.Responses
{
    public abstract class PersonalisationResponse
    {
        public readonly int Version;

        public readonly string Statement;

        public readonly Error? Error;

        public bool IsSuccessful => Error == null;

        protected PersonalisationResponse(int version, string statement, Error? error = null)
        {
            Version = version;
            Statement = statement;
            Error = error;
        }
    }
}
