/*
 * Observable session with an id, a status and an application name. The name is copied from the
 * nonce information whenever that is assigned, including in the constructor.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk;
using Caliburn.Micro;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class Session : PropertyChangedBase
    {
        private Guid _id;
        private NonceInformation _nonceInformation;
        private SessionStatus _status;
        private string _applicationName;

        internal Session(Guid id, NonceInformation nonceInformation)
        {
            Id = id;
            // Goes through the property setter, so ApplicationName is filled in at construction.
            NonceInformation = nonceInformation;
        }

        public Guid Id
        {
            get => _id;
            set
            {
                _id = value;
                NotifyOfPropertyChange(() => Id);
            }
        }

        internal NonceInformation NonceInformation
        {
            get => _nonceInformation;
            set
            {
                _nonceInformation = value;
                NotifyOfPropertyChange(() => NonceInformation);
                // A null value keeps the previous application name.
                if (value != null)
                    ApplicationName = value.ApplicationName;
            }
        }

        public SessionStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                NotifyOfPropertyChange(() => Status);
            }
        }

        public string ApplicationName
        {
            get => _applicationName;
            set
            {
                _applicationName = value;
                NotifyOfPropertyChange(() => ApplicationName);
            }
        }
    }
}
