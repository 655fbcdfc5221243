/*
 * Declares the threading mode enum, an enqueue notification delegate, and a command contract with
 * an invocation id and Execute.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal enum ExecutionMode
    {
        SingleThreaded,
        Multithreaded
    }

    internal delegate void CommandEnqueuedDelegate(object sender, EventArgs arguments);

    internal interface ICommand
    {
        Guid InvocationId { get; set; }

        void Execute();
    }
}
