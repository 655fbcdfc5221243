/*
 * Contract for saving diagnostic data somewhere and returning where it was stored.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public interface IDiagnoseStore
    {
        string Store(Dictionary<string, object> diagnoseInformation);
    }
}
