namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    #region Using Directives

    using Configuration;

    #endregion
    /// <summary>
    /// Define a contract for an application configuration store.
    /// </summary>
    public interface IConfigurationStore
    {
        /// <summary>
        /// Retrieves the application configuration.
        /// </summary>
        /// <returns>The application configuration.</returns>
        ApplicationConfiguration Retrieve();
    }
}
