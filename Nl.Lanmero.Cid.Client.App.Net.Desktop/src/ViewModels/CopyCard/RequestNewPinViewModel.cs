using System;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Nl.Lanmero.Cid.Client.Sdk;
using Caliburn.Micro;
using CommonServiceLocator;
using Autofac;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard
{
	/// <summary>
	/// Collects a new PIN entered twice and validates it before handing it on. The confirm button
	/// is enabled when both entries are 6 to 8 characters long. SetPinCommand then checks that the
	/// entries match and contain only ASCII letters and digits. It sets WarningDisplayText on the
	/// first failed check; otherwise it raises PinChosen with the PIN on the dispatcher.
	/// </summary>
	public class RequestNewPinViewModel : PropertyChangedBase
	{
		private string _pin;
		private string _confirmPin;
		private string _warningDisplayText;

		internal event ClosedEventHandler Closed;
		internal event PinChosenEventHandler PinChosen;

		private readonly int MinPinLength = 6;
		private readonly int MaxPinLength = 8;
		private readonly string AllowedPinSymbols = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

		public RequestNewPinViewModel()
		{
			SetPinCommand = new DelegateCommand<string>(_ => SetPin());
			CloseCommand = new DelegateCommand<string>(_ => Close());
		}

		public string Pin
		{
			get { return _pin; }
			set
			{
				_pin = value;
				NotifyOfPropertyChange(() => ConfirmButtonEnabled);
			}
		}

		public string ConfirmPin
		{
			get { return _confirmPin; }
			set
			{
				_confirmPin = value;
				NotifyOfPropertyChange(() => ConfirmButtonEnabled);
			}
		}

		/// <summary>
		/// Read-only. SetPin writes the backing field and raises the notification itself.
		/// </summary>
		public string WarningDisplayText
		{
			get { return _warningDisplayText; }
		}

		/// <summary>
		/// Checks lengths only. Equality and allowed characters are checked later in SetPin.
		/// Example: "123456" with "1234567" enables the button even though the two differ.
		/// </summary>
		public bool ConfirmButtonEnabled
		{
			get
			{
				if (_pin == null || _confirmPin == null)
				{
					return false;
				}

				if (_pin.Length < MinPinLength || _pin.Length > MaxPinLength)
				{
					return false;
				}

				if (_confirmPin.Length < MinPinLength || _confirmPin.Length > MaxPinLength)
				{
					return false;
				}

				return true;
			}
		}

		public DelegateCommand<string> CloseCommand { get; }
		private void Close()
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { Closed?.Invoke(this, true); }));
		}

		public DelegateCommand<string> SetPinCommand { get; }
		private void SetPin()
		{
			// This is an ordinal string comparison, so "abcdef" and "ABCDEF" count as different
			// PINs.
			if (_pin != _confirmPin)
			{
				_warningDisplayText = StringResources.lbl_incorrect_pins;
				NotifyOfPropertyChange(() => WarningDisplayText);
				return;
			}

			foreach (var character in _pin)
			{
				// Example: "abc12!" stops at "!" and shows the invalid-PIN warning. Accented
				// letters such as "é" are rejected as well.
				if (!AllowedPinSymbols.Contains(character.ToString()))
				{
					_warningDisplayText = StringResources.lbl_invalid_pin;
					NotifyOfPropertyChange(() => WarningDisplayText);
					return;
				}
			}

			// The lambda reads _pin when it runs, not when it is queued, so a Pin change made in
			// between would be passed instead.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { PinChosen?.Invoke(this, _pin); }));
		}
	}
}
