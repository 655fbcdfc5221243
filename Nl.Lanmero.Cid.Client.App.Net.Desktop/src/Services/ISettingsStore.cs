/*
 * Contract for saving application settings and reading them back.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Settings;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public interface ISettingsStore
    {
        void Store(ApplicationSettings applicationSettings);
        ApplicationSettings Retrieve();
    }
}
