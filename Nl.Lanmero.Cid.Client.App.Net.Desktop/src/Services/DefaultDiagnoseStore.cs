/*
 * Writes a zip file to the user's personal folder. The zip holds the given diagnostic dictionary
 * as indented JSON, plus a copy of every .log file in the application's data folder, and Store
 * returns the zip's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Extensions;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public class DefaultDiagnoseStore : IDiagnoseStore
    {
        private const string DiagnoseFileName = "diagnose.txt";
        private const string DateTimeFormat = "yyyyMMddTHHmmssZ";
        private static readonly string _logFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZORG-ID");

        /// <summary>
        /// Worked out once when the object is created, so every Store call on the same instance
        /// targets the same file name.
        /// </summary>
        private string archivePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZORG-ID Diagnose " + DateTime.UtcNow.ToString(DateTimeFormat) + ".zip");

        public string Store(Dictionary<string, object> diagnoseInformation)
        {
            // Create mode fails if the file already exists, so a second Store on the same instance
            // throws.
            using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry(DiagnoseFileName).Open()))
                {
                    writer.WriteLine(diagnoseInformation.ToJson());
                }

                // Throws if the log folder does not exist; only files directly inside the folder
                // with a .log extension are added.
                foreach (var file in Directory.EnumerateFiles(_logFolderPath, "*.log"))
                {
                    var fileInfo = new FileInfo(file);

                    using (var writer = new StreamWriter(archive.CreateEntry(fileInfo.Name).Open()))
                    {
                        // Sharing ReadWrite lets a log file be read while another writer still has
                        // it open.
                        using (var logReader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        {
                            writer.WriteLine(logReader.ReadToEnd());
                        }
                    }
                }

                // The archive is disposed on leaving the using block, so the zip is complete
                // before the caller gets the path.
                return archivePath;
            }
        }
    }
}
