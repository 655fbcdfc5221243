/*
 * Exception type with only a parameterless constructor and no message or data.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Exceptions
{
    class TlsException : Exception
    {
        public TlsException() { }
    }
}
