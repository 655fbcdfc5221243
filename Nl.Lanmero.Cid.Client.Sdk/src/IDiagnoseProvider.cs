using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Collects diagnostic values; the result arrives through DiagnoseInformationRetrieved.
    /// </summary>
    public interface IDiagnoseProvider
    {
        event EventHandler<DiagnoseInformationRetrievedEventArgs> DiagnoseInformationRetrieved;

        void RequestDiagnoseInformation();
    }
}
