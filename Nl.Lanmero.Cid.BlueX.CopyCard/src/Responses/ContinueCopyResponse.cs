/*
 * Result of ContinueCopy: on success, the session and user ids read from the reply, either of
 * which may be null. On an error, both ids stay null.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard.Responses
{
    public class ContinueCopyResponse : PersonalisationResponse
    {
        public readonly string SessionId;
        
        public readonly string UserId;

        public ContinueCopyResponse(int version, string statement, string sessionId, string userId) 
            : base(version, statement)
        {
            SessionId = sessionId;
            UserId = userId;
        }

        public ContinueCopyResponse(int version, string statement, Error error) 
            : base(version, statement, error)
        {
        }
    }
}
