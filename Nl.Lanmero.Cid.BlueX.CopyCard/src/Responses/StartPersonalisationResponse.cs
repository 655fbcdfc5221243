/*
 * Result of StartPersonalisation. On success Content holds the full raw reply XML, unparsed; on an
 * error it stays null.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard.Responses
{
    public class StartPersonalisationResponse : PersonalisationResponse
    {
        public readonly string Content;

        public StartPersonalisationResponse(int version, string statement, Error error) 
            : base(version, statement, error)
        {
        }

        public StartPersonalisationResponse(int version, string statement, string content) 
            : base(version, statement)
        {
            Content = content;
        }
    }
}
