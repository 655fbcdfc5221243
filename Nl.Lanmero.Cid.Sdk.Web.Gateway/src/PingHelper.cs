/*
 * Times a hub round trip: Ping subscribes to the "Ping" message, sends a fresh id and waits up to
 * five seconds for OnPing to signal.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway
{
    internal class PingHelper
    {
        private bool _pingReceived;
        private readonly IHubProxy _hubProxy;
        private readonly AutoResetEvent _waitHandle;
        private Guid _pingId;
        private const int PingTimeout = 5*1000;

        internal PingHelper(IHubProxy hubProxy)
        {
            _hubProxy = hubProxy;
            _waitHandle = new AutoResetEvent(false);
        }

        internal int Ping()
        {
            _pingId = Guid.NewGuid();
            // Reset on each call so a success from an earlier ping cannot count for this one.
            _pingReceived = false;

            var subscription = _hubProxy.On<Guid>("Ping", OnPing);

            try
            {
                var watch = new Stopwatch();
                watch.Start();

                _hubProxy.Invoke<Guid>("Ping", _pingId);

                _waitHandle.WaitOne(PingTimeout);

                watch.Stop();

                // A timeout or a reply with another id leaves the flag false and gives -1; a
                // matching reply after 120 ms gives 120.
                return !_pingReceived ? -1 : (int) watch.ElapsedMilliseconds;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Removes the handler so replies that arrive after return no longer reach OnPing.
                subscription.Dispose();
            }
        }

        internal void OnPing(Guid id)
        {
            if (id == _pingId)
            {
                _pingReceived = true;
            }
            // Signals even when the id does not match, which ends the wait early without success.
            _waitHandle.Set();
        }
    }
}
