/*
 * Serialises the first copy step: the user id as an element and the authorisation code as an
 * attribute of an empty StartCopy element. Because the code is an attribute value, a null code
 * makes ToXElement throw ArgumentNullException instead of writing an empty value.
 */
using System;
using System.Xml.Linq;

namespace Nl.Lanmero.Cid.BlueX.CopyCard.Requests
{
    public class StartCopyRequest : PersonalisationRequest
    {
        public readonly string UserId;
        public readonly string AuthorisationCode;

        public StartCopyRequest(string userId, string authorisationCode)
        {
            UserId = userId;
            AuthorisationCode = authorisationCode;
        }

        public override XElement ToXElement()
        {
            return new XElement("PersonalisationRequest",
                new XAttribute("Version", "0"),
                new XElement("Statement", Constants.Statement),
                new XElement("UserID", UserId),
                new XElement("StartCopy",
                    new XAttribute("AuthorisationCode", AuthorisationCode)
                )
            );
        }
    }
}
