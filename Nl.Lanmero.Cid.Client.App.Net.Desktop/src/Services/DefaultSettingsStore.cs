/*
 * Saves application settings as JSON in a file in the user's application data folder and loads
 * them back. On the first load it writes default settings before reading them.
 */
using System.IO;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Extensions;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Settings;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public class DefaultSettingsStore : ISettingsStore
    {
        private readonly string _path =
            Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ApplicationData),
                "ZORG-ID");

        private const string FileName = "data.bin";

        public void Store(ApplicationSettings applicationSettings)
        {
            // Does nothing if the folder already exists; it is needed so the first write has a
            // folder to go into.
            Directory.CreateDirectory(_path);
            File.WriteAllText(Path.Combine(_path, FileName), applicationSettings.ToJson());
        }

        public ApplicationSettings Retrieve()
        {
            var applicationSettingFile = Path.Combine(_path, FileName);

            if(!File.Exists(applicationSettingFile))
            {
                // Generate default settings
                var applicationSettings = new ApplicationSettings();
                // Writes defaults so the read below finds a file; the result still goes through a
                // JSON round trip.
                Store(applicationSettings);
            }

            return File.ReadAllText(applicationSettingFile).ToObject<ApplicationSettings>();
        }
    }
}
