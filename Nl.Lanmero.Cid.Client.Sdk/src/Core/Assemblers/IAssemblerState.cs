namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    /// <summary>
    /// Marker for the state a token assembler stores on a request between Prepare and Assemble.
    /// It lives here because SignDataRequest carries it.
    /// </summary>
    internal interface IAssemblerState
    {
    }
}
