/*
 * Supplies the configuration store's result by building a new, default ApplicationConfiguration on
 * every Retrieve call.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public class DefaultConfigurationStore : IConfigurationStore
    {
        public ApplicationConfiguration Retrieve()
        {
            return new ApplicationConfiguration();
        }
    }
}
