/*
 * Event payload that hands a string array of arguments to subscribers.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class ArgumentsReceivedEventArguments : EventArgs
    {
        public string[] Args;
    }
}
