/*
 * Builds the personalisation start request from the user id and session id alone, with the session
 * id sent as PersonalizeSessionID. It carries Version 0 and the fixed statement like the other
 * requests, with no further payload.
 */
using System;
using System.Xml.Linq;

namespace Nl.Lanmero.Cid.BlueX.CopyCard.Requests
{
    public class StartPersonalisationRequest : PersonalisationRequest
    {
        public readonly string UserId;
        public readonly string SessionId;

        public StartPersonalisationRequest(string userId, string sessionId)
        {
            UserId  = userId;
            SessionId = sessionId;
        }

        public override XElement ToXElement()
        {
            return new XElement("PersonalisationRequest",
                new XAttribute("Version", "0"),
                new XElement("Statement", Constants.Statement),
                new XElement("UserID", UserId),
                new XElement("PersonalizeSessionID", SessionId)
            );
        }
    }
}
