/*
 * Carries the user id, session id and new PIN for the Generate step and writes them under a
 * PersonalisationRequest root with Version 0 and the fixed statement. The session id goes under
 * GenerateSessionID and the PIN under newPIN; a null value gives an empty element.
 */
using System;
using System.Xml.Linq;

namespace Nl.Lanmero.Cid.BlueX.CopyCard.Requests
{
    public class GenerateRequest : PersonalisationRequest
    {
        public readonly string UserId;
        public readonly string SessionId;
        public readonly string Pin;

        public GenerateRequest(string userId, string sessionId, string pin)
        {
            UserId  = userId;
            SessionId = sessionId;
            Pin = pin;
        }

        public override XElement ToXElement()
        {
            return new XElement("PersonalisationRequest",
                new XAttribute("Version", "0"),
                new XElement("Statement", Constants.Statement),
                new XElement("UserID", UserId),
                new XElement("GenerateSessionID", SessionId),
                new XElement("newPIN", Pin)
            );
        }
    }
}
