/*
 * Holds a server-reported error code and description; ResponseParser fills in placeholder text for
 * missing parts.
 */
namespace Nl.Lanmero.Cid.BlueX.CopyCard.Responses
{
    public class Error
    {
        public readonly string Code;

        public readonly string Description;

        public Error(string code, string description)
        {
            Code = code;
            Description = description;
        }
    }
}
