/*
 * Observable authentication state for the inserted secure element, built on Caliburn.Micro change
 * notification. It holds the session id, status, failure reason and tries left. It also derives
 * IsBlocked, CanAuthenticate and a warning text from those and from the element's authentication
 * certificate warnings. Device readiness comes from the shared SecureElementDevice in the
 * ModelContainer. Each setter raises notifications for the derived properties that depend on it,
 * so bound views update.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Helpers;
using Nl.Lanmero.Cid.Client.Sdk;
using Caliburn.Micro;
using System;

using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class Authentication : PropertyChangedBase
    {
        private readonly SecureElementDevice _secureElementDevice;
        private SecureElement _secureElement;
        private Guid _sessionId;
        private AuthenticationStatus _status;
        private AuthenticationFailedReason? _failedReason;
        private int? _triesLeft;

        /// <summary>
        /// Keeps the container's device object, so later changes to its Ready flag are seen here.
        /// </summary>
        public Authentication(ModelContainer modelContainer)
        {
            _secureElementDevice = modelContainer.SecureElementDevice;
        }

        public SecureElement SecureElement
        {
            get => _secureElement;
            set
            {
                _secureElement = value;
                NotifyOfPropertyChange(() => SecureElement);
                // The derived properties that read the element's certificate and metadata are
                // refreshed with it.
                NotifyOfPropertyChange(() => WarningDisplayText);
                NotifyOfPropertyChange(() => IsBlocked);
            }
        }

        /// <summary>
        /// Decodes the base64 certificate and parses it again on every read. SecureElement must be
        /// set first, because it is dereferenced without a check.
        /// </summary>
        public UziCertificate UziCertificate => UziCertificateParser.Parse(Convert.FromBase64String(_secureElement.AuthenticationCertificate.RawValue));

        public Guid SessionId
        {
            get => _sessionId;
            set
            {
                _sessionId = value;
                NotifyOfPropertyChange(() => SessionId);
            }
        }

        /// <summary>
        /// A Locked failure blocks at once, even when the device is not ready. Otherwise, blocking
        /// needs a ready device, a present and personalized element, and an Expired, NotYetValid or
        /// Revoked certificate warning.
        /// </summary>
        public bool IsBlocked
        {
            get
            {
                if (Status == AuthenticationStatus.Failed && FailedReason == AuthenticationFailedReason.Locked)
                    return true;

                if (!_secureElementDevice.Ready)
                    return false;

                if (_secureElement is null)
                    return false;

                // Only the exact text "False" counts as not personalized; any other value goes on
                // to the certificate checks.
                if (_secureElement.MetaData["IsPersonalized"] == "False")
                    return false;

                if (_secureElement.AuthenticationCertificate.Warnings.Contains(CertificateWarning.Expired) ||
                    _secureElement.AuthenticationCertificate.Warnings.Contains(CertificateWarning.NotYetValid) ||
                    _secureElement.AuthenticationCertificate.Warnings.Contains(CertificateWarning.Revoked))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// True only when the device is ready, no authentication is done or running, and IsBlocked
        /// is false.
        /// </summary>
        public bool CanAuthenticate
        {
            get
            {
                if (!_secureElementDevice.Ready)
                    return false;

                if (Status == AuthenticationStatus.Authenticated ||
                    Status == AuthenticationStatus.Authenticating)
                    return false;

                if (IsBlocked)
                    return false;

                return true;
            }
        }

        public AuthenticationStatus Status
        {
            get => _status;
            set
            {
                // IsBlocked, CanAuthenticate and WarningDisplayText read Status or its outcome.
                _status = value;
                NotifyOfPropertyChange(() => Status);
                NotifyOfPropertyChange(() => IsBlocked);
                NotifyOfPropertyChange(() => CanAuthenticate);
                NotifyOfPropertyChange(() => WarningDisplayText);
            }
        }

        public AuthenticationFailedReason? FailedReason
        {
            get => _failedReason;
            set
            {
                _failedReason = value;
                NotifyOfPropertyChange(() => FailedReason);
                NotifyOfPropertyChange(() => WarningDisplayText);
                NotifyOfPropertyChange(() => IsBlocked);
            }
        }

        public int? TriesLeft
        {
            get => _triesLeft;
            set
            {
                _triesLeft = value;
                NotifyOfPropertyChange(() => TriesLeft);
            }
        }

        /// <summary>
        /// A failure reason comes first: IncorrectPin with exactly 1 or 2 tries left, or Locked,
        /// gives its message. Otherwise the first Expired, NotYetValid or Revoked warning in list
        /// order is used. For example, IncorrectPin with 3 tries left and a Revoked certificate
        /// gives the revoked message.
        /// </summary>
        public string WarningDisplayText
        {
            get
            {
                if (FailedReason.HasValue)
                {
                    switch (FailedReason.Value)
                    {
                        case AuthenticationFailedReason.IncorrectPin when TriesLeft is 1:
                            return StringResources.msg_incorrect_pin_entry_1_remaining;

                        case AuthenticationFailedReason.IncorrectPin when TriesLeft is 2:
                            return StringResources.msg_incorrect_pin_entry_2_remaining;

                        case AuthenticationFailedReason.Locked:
                            return StringResources.msg_incorrect_pin_entry_blocked;
                    }
                }

                // The null-conditional check lets this run before any secure element is set.
                if (SecureElement?.AuthenticationCertificate != null && SecureElement.AuthenticationCertificate.HasWarnings)
                {
                    foreach (var warning in SecureElement.AuthenticationCertificate.Warnings)
                    {
                        switch (warning)
                        {
                            case CertificateWarning.Expired:
                                return StringResources.msg_certificate_warning_aftervalidtimespan;

                            case CertificateWarning.NotYetValid:
                                return StringResources.msg_certificate_warning_beforevalidtimespan;

                            case CertificateWarning.Revoked:
                                return StringResources.msg_certificate_warning_revoked;
                        }
                    }
                }

                // An empty string means there is no warning to show.
                return string.Empty;
            }
        }
    }
}
