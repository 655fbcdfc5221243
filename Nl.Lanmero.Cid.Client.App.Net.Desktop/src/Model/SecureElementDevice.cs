/*
 * Observable flags for the card reader: Ready and Inserted. Each setter raises a notification even
 * when the value does not change, and Authentication reads Ready in its derived properties.
 */
using Caliburn.Micro;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class SecureElementDevice : PropertyChangedBase
    {
        private bool _ready;
        private bool _inserted;

        public bool Ready
        {
            get => _ready;
            set
            {
                _ready = value;
                NotifyOfPropertyChange(() => Ready);
            }
        }

        public bool Inserted
        {
            get => _inserted;
            set
            {
                _inserted = value;
                NotifyOfPropertyChange(() => Inserted);
            }
        }
    }
}
