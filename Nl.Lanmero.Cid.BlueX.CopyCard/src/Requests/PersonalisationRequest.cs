/*
 * Base for all four requests. Subclasses build the XML tree, and ToStringContent turns it into
 * unindented UTF-8 text tagged with the application/xml media type.
 */
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace Nl.Lanmero.Cid.BlueX.CopyCard.Requests
{
    public abstract class PersonalisationRequest
    {
        public abstract XElement ToXElement();

        public StringContent ToStringContent()
        {
            return new StringContent(ToXElement().ToString(SaveOptions.DisableFormatting), Encoding.UTF8, Constants.MediaTypeApplicationXml);
        }
    }
}
