/*
 * Collects a birthdate as text in two steps, choosing and then confirming, and raises
 * BirthdateConfirmed with the parsed date. All parsing uses the nl-NL culture and default date
 * styles, so numeric input is read day first. Setting Birthdate notifies the three derived
 * properties, which reparse the text on every read. The command methods switch the State and
 * notify IsChoosing and IsConfirming. Confirm and close results are posted to the WPF dispatcher
 * at Background priority rather than raised inline.
 */
using Caliburn.Micro;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    public class ProvideBirthdateViewModel : PropertyChangedBase
    {
        private string _birthdate;
        private State _state;
        private readonly System.Globalization.CultureInfo DefaultCulture = System.Globalization.CultureInfo.CreateSpecificCulture("nl-NL");
        /// <summary>
        /// Never assigned, so it stays DateTimeStyles.None.
        /// </summary>
        private readonly System.Globalization.DateTimeStyles DefaultStyles;

        internal event ClosedEventHandler Closed;
        internal event BirthdateConfirmedEventHandler BirthdateConfirmed;

        public ProvideBirthdateViewModel()
        {
            ChooseBirthdateCommand = new Routed.DelegateCommand<string>(_ => ChooseBirthdate());
            RechooseBirthdateCommand = new Routed.DelegateCommand<string>(_ => RechooseBirthdate());
            ConfirmBirthdateCommand = new Routed.DelegateCommand<string>(_ => ConfirmBirthdate());
            CloseCommand = new Routed.DelegateCommand<string>(_ => Close());

            _birthdate = string.Empty;
            _state = State.Choosing;
        }

        public string Birthdate
        {
            get
            {
                return _birthdate;
            }
            set
            {
                _birthdate = value;
                NotifyOfPropertyChange(() => IsValidBirthdate);
                NotifyOfPropertyChange(() => WarningDisplayText);
                NotifyOfPropertyChange(() => PrettyBirthdate);
            }
        }

        public string PrettyBirthdate
        {
            get
            {
                // Returns null for text that does not parse. The format call passes no provider,
                // so month names follow the current culture; for example, "1-6-1990" parses as the
                // first of June and shows as "1 June 1990" under an English culture.
                if (!DateTime.TryParse(_birthdate, DefaultCulture, DefaultStyles, out DateTime birthdate))
                {
                    return null;
                }

                return birthdate.ToString("d MMMM yyyy");
            }
        }

        public bool IsChoosing
        {
            get
            {
                return _state == State.Choosing;
            }
        }

        public bool IsConfirming
        {
            get
            {
                return _state == State.Confirming;
            }
        }

        public bool IsValidBirthdate
        {
            get
            {
                if (DateTime.TryParse(_birthdate, DefaultCulture, DefaultStyles, out DateTime birthdate))
                {
                    // Accepted range is 16 to 80 years old inclusive, measured against the current
                    // local date on every read. For example, on 1 June 2024 the limits are 2 June
                    // 1943 and 1 June 2008.
                    return (birthdate > DateTime.Today.AddYears(-81)) && (birthdate <= DateTime.Today.AddYears(-16));
                }

                return false;
            }
        }

        public string WarningDisplayText
        {
            get
            {
                // No warning appears while the text is unparseable, such as when it is half typed;
                // the warning shows only for a parseable date outside the accepted range.
                if (DateTime.TryParse(_birthdate, DefaultCulture, DefaultStyles, out _) && !IsValidBirthdate)
                {
                    return Properties.StringResources.lbl_invalid_birthdate;
                }
                else
                {
                    return "";
                }
            }
        }

        public Routed.DelegateCommand<string> ChooseBirthdateCommand { get; }

        private void ChooseBirthdate()
        {
            _state = State.Confirming;

            // Both flags derive from _state, so each state change must notify both.
            NotifyOfPropertyChange(() => IsChoosing);
            NotifyOfPropertyChange(() => IsConfirming);
        }

        public Routed.DelegateCommand<string> RechooseBirthdateCommand { get; }

        private void RechooseBirthdate()
        {
            _state = State.Choosing;

            NotifyOfPropertyChange(() => IsChoosing);
            NotifyOfPropertyChange(() => IsConfirming);
        }

        public Routed.DelegateCommand<string> ConfirmBirthdateCommand { get; }

        private void ConfirmBirthdate()
        {
            // The text must parse with the same culture and styles; otherwise DateTime.Parse
            // throws, and it does so when the queued action runs on the dispatcher rather than
            // here.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => BirthdateConfirmed?.Invoke(this, DateTime.Parse(_birthdate, DefaultCulture, DefaultStyles))));
        }

        public Routed.DelegateCommand<string> CloseCommand { get; }

        private void Close()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Closed?.Invoke(this, true)));
        }

        /// <summary>
        /// Restores the initial text and step without raising change notifications, so bound views
        /// see the reset only when they next read the properties.
        /// </summary>
        public void Reset()
        {
            _birthdate = string.Empty;
            _state = State.Choosing;
        }

        /// <summary>
        /// Choosing is the initial step, set by both the constructor and Reset.
        /// </summary>
        public enum State
        {
            Choosing,
            Confirming
        }
    }
}
