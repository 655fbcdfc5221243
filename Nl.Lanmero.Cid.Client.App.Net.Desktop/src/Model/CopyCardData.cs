/*
 * Two auto-properties that raise no change notifications when set.
 */
using Caliburn.Micro;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class CopyCardData : PropertyChangedBase
    {
        public string EnvironmentCode { get; set; }
        public string Nonce { get; set; }
    }
}
