/*
 * Result of Generate. The success constructor receives a PUK, reader name and secret that
 * ResponseParser has already checked are non-empty, plus ids that may be null. The error
 * constructor leaves all five fields null.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard.Responses
{
    public class GenerateResponse : PersonalisationResponse
    {
        public readonly string UserId;
        
        public readonly string SessionId;

        public readonly string Puk;
        
        public readonly string ReaderName;
        
        public readonly string Secret;

        public GenerateResponse(int version, string statement, string userId, string sessionId, string puk, string readerName, string secret) 
            : base(version, statement)
        {
            UserId = userId;
            SessionId = sessionId;
            Puk = puk;
            ReaderName = readerName;
            Secret = secret;
        }

        public GenerateResponse(int version, string statement, Error error) 
            : base(version, statement, error)
        {
        }
    }
}
