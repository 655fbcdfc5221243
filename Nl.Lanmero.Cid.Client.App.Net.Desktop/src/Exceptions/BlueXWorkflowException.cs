/*
 * Exception type with only a parameterless constructor, carrying no message or data.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Exceptions
{
    class BlueXWorkflowException : Exception
    {
        public BlueXWorkflowException()
        {
        }
    }
}
