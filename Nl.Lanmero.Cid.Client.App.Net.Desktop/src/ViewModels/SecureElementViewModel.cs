/*
 * Declares an internal view model with an empty internal constructor and no state, commands or
 * properties.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Caliburn.Micro;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal class SecureElementViewModel : PropertyChangedBase
    {
        internal SecureElementViewModel()
        {
        }
    }
}
