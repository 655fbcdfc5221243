/*
 * Holds no state or behaviour; it only inherits change notification from PropertyChangedBase.
 */
using Caliburn.Micro;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal class InfoViewModel : PropertyChangedBase
    {
        public InfoViewModel()
        {
        }
    }
}
