namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    #region Using Directives

    using Nl.Lanmero.Cid.Client.App.Net.Desktop.Settings;
    #endregion

    /// <summary>
    /// Define a contract for a application settings store.
    /// </summary>
    public interface ISettingsStore
    {
        /// <summary>
        /// Stores the application settings.
        /// </summary>
        /// <param name="aplicationSettings">The application settings.</param>
        void Store(ApplicationSettings aplicationSettings);

        /// <summary>
        /// Retrieves the application settings.
        /// </summary>
        /// <returns>The application settings.</returns>
        ApplicationSettings Retrieve();
    }
}
