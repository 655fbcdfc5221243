namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    /// <summary>
    /// The outcome of ReadDiagnosticInformation is delivered through DiagnoseInformationRetrieved,
    /// not returned.
    /// </summary>
    internal interface IDiagnoseController
    {
        /// <summary>
        /// Occurs when diagnose information is retrieved.
        /// </summary>
        event DiagnoseInformationRetrievedEventHandler DiagnoseInformationRetrieved;

        void ReadDiagnosticInformation();
    }
}
