using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Thrown when an SDK call cannot be carried out.
    /// </summary>
    public class InvocationException : Exception
    {
        public InvocationException(string message) : base(message)
        {
        }
    }
}
