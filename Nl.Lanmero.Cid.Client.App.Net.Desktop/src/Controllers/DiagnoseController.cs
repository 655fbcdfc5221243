/*
 * Gathers diagnostic information from a web provider and a desktop provider, one after the other,
 * and publishes both in one event. ReadDiagnosticInformation blocks its caller. It asks the web
 * provider, if one can be found, and waits up to 5.5 seconds, then asks the desktop provider and
 * waits up to 5 seconds, so a call can take about 10.5 seconds. Each provider handler stores its
 * reply in a shared dictionary under a fixed key and signals the same AutoResetEvent, which wakes
 * the waiting step.
 */
using Nl.Lanmero.Cid.Client.Sdk;
using System.Collections.Generic;
using System.Threading;
using CommonServiceLocator;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    internal class DiagnoseController : IDiagnoseController
    {
        private readonly IDiagnoseProvider _desktopDiagnoseProvider;
        private readonly Dictionary<string, object> eventDictionary = new Dictionary<string, object>();
        private readonly AutoResetEvent _waitHandle = new AutoResetEvent(false);
        private const string WEB = "Web";
        private const string DESKTOP = "Desktop";
        public event DiagnoseInformationRetrievedEventHandler DiagnoseInformationRetrieved;


        public DiagnoseController()
        {
            _desktopDiagnoseProvider = CommonServiceLocator.ServiceLocator.Current.GetInstance<IDiagnoseProvider>();
            _desktopDiagnoseProvider.DiagnoseInformationRetrieved += _desktopDiagnoseProvider_DiagnoseInformationRetrieved;
        }

        public void ReadDiagnosticInformation()
        {
            // Resetting the one handle at each call keeps a late signal that an earlier read left
            // from releasing this wait.
            _waitHandle.Reset();
            lock (eventDictionary) eventDictionary.Clear();
            bool successWeb = true;
            IDiagnoseProvider webDiagnoseProvider = null;
            // Any exception while looking up the web instance, or a missing instance or provider,
            // skips the web step; the result then has no "Web" entry.
            try
            {
                webDiagnoseProvider = Nl.Lanmero.Cid.Client.Sdk.Web.InstanceManager.Instance("DefaultInstance")?.DiagnoseProvider;
            }
            catch
            {
                successWeb = false;
            }
            if (successWeb)
            {
                if (webDiagnoseProvider != null)
                {
                    webDiagnoseProvider.DiagnoseInformationRetrieved += _webDiagnoseProvider_DiagnoseInformationRetrieved;
                    webDiagnoseProvider.RequestDiagnoseInformation();
                    _waitHandle.WaitOne(5500);
                    webDiagnoseProvider.DiagnoseInformationRetrieved -= _webDiagnoseProvider_DiagnoseInformationRetrieved;
                }
            }
            _desktopDiagnoseProvider.RequestDiagnoseInformation();
            _waitHandle.WaitOne(5000);
            Dictionary<string, object> diagnoseInformation;
            // Subscribers get a copy taken under the lock, so a handler that fires after its
            // timeout cannot change the dictionary they receive; a provider that timed out simply
            // has no key.
            lock (eventDictionary) diagnoseInformation = new Dictionary<string, object>(eventDictionary);
            DiagnoseInformationRetrieved?.Invoke(this, new DiagnoseInformationRetrievedEventArgs(diagnoseInformation));
        }

        void _webDiagnoseProvider_DiagnoseInformationRetrieved(object sender, DiagnoseInformationRetrievedEventArgs eventArgs)
        {
            // A provider that reports twice, or late into a later read, overwrites its entry.
            lock (eventDictionary) eventDictionary[WEB] = eventArgs;
            _waitHandle.Set();
        }

        void _desktopDiagnoseProvider_DiagnoseInformationRetrieved(object sender, DiagnoseInformationRetrievedEventArgs eventArgs)
        {
            lock (eventDictionary) eventDictionary[DESKTOP] = eventArgs;
            _waitHandle.Set();
        }
    }
}
