namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    #region Usings

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Describes a contract for a diagnose data store.
    /// </summary>
    public interface IDiagnoseStore
    {
        /// <summary>
        /// Stores the diagnose information.
        /// </summary>
        /// <param name="diagnoseInformation">The diagnose information</param>
        /// <returns>The file path of the stored diagnose information.</returns>
        string Store(Dictionary<string, object> diagnoseInformation);
    }
}
