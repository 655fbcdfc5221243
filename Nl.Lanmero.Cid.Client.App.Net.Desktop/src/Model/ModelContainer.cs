/*
 * Root model that builds and holds one instance of each part of the application state for its
 * whole life. NonRepudiation derives a warning text and two opposite enabled flags from its
 * verification status. VersionInfo is a plain holder that starts with no update available.
 * Authentication is handed the container itself, so creation order in the constructor matters.
 */
using Caliburn.Micro;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class NonRepudiation : PropertyChangedBase
    {
        private VerificationStatus _status;

        public VerificationStatus VerifiedStatus
        {
            get => _status;
            // All three derived properties are refreshed, because each one reads VerifiedStatus.
            set
            {
                _status = value;
                NotifyOfPropertyChange(() => VerifiedStatus);
                NotifyOfPropertyChange(() => WarningDisplay);
                NotifyOfPropertyChange(() => IsEnabled);
                NotifyOfPropertyChange(() => IsNotEnabled);
            }
        }
        public string WarningDisplay
        {
            get
            {
                if (VerifiedStatus is VerificationStatus.NotVerified)
                    return StringResources.lbl_non_repudiation_pincode_info;
                return string.Empty;
            }
        }
        /// <summary>
        /// Every status except NotVerified counts as enabled.
        /// </summary>
        public bool IsEnabled => !(VerifiedStatus is VerificationStatus.NotVerified);
        public bool IsNotEnabled => !IsEnabled;
    }

    public class VersionInfo
    {
        public VersionInfo()
        {
            UpdateAvailable = false;
        }
        public bool UpdateAvailable { get; set; }
        public string DownloadLink { get; set; }
    }

    public class ModelContainer : IModelContainer
    {
        public ModelContainer()
        {
            VersionInfo = new VersionInfo();
            SecureElementDevice = new SecureElementDevice();
            // Must follow the SecureElementDevice line: Authentication's constructor reads that
            // property from this container and would get null if built earlier.
            Authentication = new Authentication(this);
            Sessions = new Sessions();
            Transactions = new Transactions();
            NonRepudiation = new NonRepudiation();
            CopyCardData = new CopyCardData();
        }

        /// <summary>
        /// This is the only part that can be replaced after construction.
        /// </summary>
        public NonRepudiation NonRepudiation { get; set; }

        public SecureElementDevice SecureElementDevice { get; }

        public Authentication Authentication { get; }

        public Sessions Sessions { get; }

        public Transactions Transactions { get; }

        public VersionInfo VersionInfo { get; }

        public CopyCardData CopyCardData { get; }
    }
}
