using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Services;
using Nl.Lanmero.Cid.Client.Sdk;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// J10: diagnose reads the SDK's information and saves it with the logs as a zip.
    /// </summary>
    [Collection("App")]
    public class DiagnoseTests : IDisposable
    {
        private readonly DesktopApp _app = new DesktopApp();

        public void Dispose() => _app.Dispose();

        [Fact]
        public void DiagnoseReadsTheDesktopSdkAndSavesAZipWithTheLogs()
        {
            var controller = ServiceLocator.Current.GetInstance<IDiagnoseController>();
            DiagnoseInformationRetrievedEventArgs retrieved = null;
            controller.DiagnoseInformationRetrieved += (sender, args) => retrieved = args;

            // No web client is open, so only the desktop SDK answers.
            controller.ReadDiagnosticInformation();

            Assert.NotNull(retrieved);
            var desktop = Assert.IsType<DiagnoseInformationRetrievedEventArgs>(retrieved.DiagnoseInformation["Desktop"]);
            Assert.NotEmpty(desktop.DiagnoseInformation);
            Assert.False(retrieved.DiagnoseInformation.ContainsKey("Web"));

            var path = new DefaultDiagnoseStore().Store(retrieved.DiagnoseInformation);

            using (var zip = ZipFile.OpenRead(path))
            {
                var names = zip.Entries.Select(entry => entry.Name).ToList();
                Assert.Contains("diagnose.txt", names);
                Assert.Contains("Application.log", names);
                using (var reader = new StreamReader(zip.GetEntry("diagnose.txt").Open()))
                    Assert.Contains("Desktop", reader.ReadToEnd());
            }
        }
    }
}
