/*
 * Result of StartCopy: on success it holds the ids, the uid and the iat value parsed to a long. On
 * an error the strings stay null and IssuedAt stays 0, so check IsSuccessful before reading them.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard.Responses
{
    public class StartCopyResponse : PersonalisationResponse
    {
        public readonly string UserId;
        
        public readonly string SessionId;

        public readonly string UniqueId;

        public readonly long IssuedAt;

        public StartCopyResponse(int version, string statement, string userId, string sessionId, string uniqueId, long issuedAt) 
            : base(version, statement)
        {
            UserId = userId;
            SessionId = sessionId;
            UniqueId = uniqueId;
            IssuedAt = issuedAt;
        }

        public StartCopyResponse(int version, string statement, Error error) 
            : base(version, statement, error)
        {
        }
    }
}
