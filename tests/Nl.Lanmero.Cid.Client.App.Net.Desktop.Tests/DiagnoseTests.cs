/*
 * Checks that the diagnose controller collects information from the desktop SDK and from a web
 * client instance, and that the result can be stored as a zip with the logs. The web client is
 * initialised under the name "DefaultInstance" with the card's authentication certificate and kept
 * open while the controller reads. The retrieved dictionary nests one set of event args per
 * source, keyed "Desktop" and "Web". DefaultDiagnoseStore then writes that dictionary to a zip
 * whose entries the test inspects.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Services;
using Nl.Lanmero.Cid.Client.Sdk;
using Web = Nl.Lanmero.Cid.Client.Sdk.Web;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// Diagnose reads the desktop SDK's and the open web client's information and saves it
    /// with the logs as a zip.
    /// </summary>
    [Collection("App")]
    public class DiagnoseTests : IDisposable
    {
        private readonly DesktopApp _app = new DesktopApp();

        public void Dispose() => _app.Dispose();

        [Fact]
        public void DiagnoseReadsTheDesktopSdkAndTheWebClientAndSavesAZipWithTheLogs()
        {
            var controller = ServiceLocator.Current.GetInstance<IDiagnoseController>();
            DiagnoseInformationRetrievedEventArgs retrieved = null;
            // The asserts come straight after ReadDiagnosticInformation, so the test expects this
            // event to fire before that call returns.
            controller.DiagnoseInformationRetrieved += (sender, args) => retrieved = args;

            // The web client opened as SessionController.OpenSessionClient opens it, with the card's
            // authentication certificate (the card's first key).
            var configuration = new ApplicationConfiguration();
            // Keys[0] is the first key of the shared UZI test card.
            var certificate = DesktopApp.UziCard.Value.Keys[0].GetCertificate();
            Web.InstanceManager.InitializeClient(new Web.Configuration(configuration.ServerUri, certificate, "Nl.Lanmero.Cid.Client.App.Net.Desktop")
                { LogPath = TestEnvironment.AppDataFolder, LogFilePrefix = "ZORG-ID_SDK_Client_", EnableCsp = true },
                configuration.Environments, "DefaultInstance");
            // The instance is disposed right after the read, so it stays open only while the
            // controller reads.
            using (Web.InstanceManager.Instance("DefaultInstance"))
                controller.ReadDiagnosticInformation();

            Assert.NotNull(retrieved);
            var desktop = Assert.IsType<DiagnoseInformationRetrievedEventArgs>(retrieved.DiagnoseInformation["Desktop"]);
            Assert.NotEmpty(desktop.DiagnoseInformation);
            var web = Assert.IsType<DiagnoseInformationRetrievedEventArgs>(retrieved.DiagnoseInformation["Web"]);
            // The web entry must name the environment "ZD0" and report the server as reachable;
            // true is compared with the boxed value.
            Assert.Equal("ZD0", web.DiagnoseInformation["Environment"]);
            Assert.Equal(true, web.DiagnoseInformation["ServerReachable"]);

            // Store returns the path of the zip it wrote.
            var path = new DefaultDiagnoseStore().Store(retrieved.DiagnoseInformation);

            using (var zip = ZipFile.OpenRead(path))
            {
                // Entry names are taken without folders, so the log is found however the zip nests
                // it.
                var names = zip.Entries.Select(entry => entry.Name).ToList();
                Assert.Contains("diagnose.txt", names);
                Assert.Contains("Application.log", names);
                using (var reader = new StreamReader(zip.GetEntry("diagnose.txt").Open()))
                    Assert.Contains("Desktop", reader.ReadToEnd());
            }
        }
    }
}
