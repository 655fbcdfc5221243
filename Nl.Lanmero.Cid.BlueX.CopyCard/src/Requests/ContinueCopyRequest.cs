/*
 * Holds the ContinueCopy inputs and serialises them under a PersonalisationRequest root with
 * Version 0 and the fixed statement. The session id goes in a ContinueCopySessionID element and
 * the proof of ownership in ProofOfOwnership. A null field yields an empty element rather than an
 * exception.
 */
using System;
using System.Xml.Linq;

namespace Nl.Lanmero.Cid.BlueX.CopyCard.Requests
{
    public class ContinueCopyRequest : PersonalisationRequest
    {
        public readonly string UserId;
        
        public readonly string SessionId;
        
        public readonly string ProofOfOwnership;

        public ContinueCopyRequest(string userId, string sessionId, string proofOfOwnership)
        {
            UserId = userId;
            SessionId = sessionId;
            ProofOfOwnership = proofOfOwnership;
        }

        public override XElement ToXElement()
        {
            return new XElement("PersonalisationRequest",
                new XAttribute("Version", "0"),
                new XElement("Statement", Constants.Statement),
                new XElement("UserID", UserId),
                new XElement("ContinueCopySessionID", SessionId),
                new XElement("ProofOfOwnership", ProofOfOwnership)
            );
        }
    }
}
