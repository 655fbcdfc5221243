/*
 * Startup contract: reports the current ApplicationMode, starts session or copy-card mode, and is
 * disposable.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping
{
    using Model;
    using System;

    public interface IBootstrapper : IDisposable
    {
        ApplicationMode ApplicationMode();

        void StartSessionMode();
        void StartCopyCardMode();
    }
}
