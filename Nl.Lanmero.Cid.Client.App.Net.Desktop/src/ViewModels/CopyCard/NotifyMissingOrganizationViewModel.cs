/*
 * Shows the user id and PUK produced by card generation, and lets the user copy both and confirm.
 * The values arrive through the workflow controller's GenerateSucceeded event, which is subscribed
 * in the constructor. The view model must therefore exist before generation succeeds, or the
 * values are never shown. After the first copy the button label switches to its copied text and
 * stays that way.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Caliburn.Micro;
using CommonServiceLocator;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard
{
    public class NotifyMissingOrganizationViewModel : PropertyChangedBase
    {
        private readonly ICopyCardWorkflowController _copyCardWorkflowController;

        private bool _copyButtonClicked;

        internal event ClosedEventHandler Closed;
        internal event NotificationConfirmedEventHandler Confirmed;

        public string UserName { get; set; }
        public string Puk { get; set; }
        /// <summary>
        /// Reflects whether CopyDetails has run at least once. Nothing here resets it.
        /// </summary>
        public string CopyButtonText => _copyButtonClicked ? StringResources.btn_copied : StringResources.btn_copy;

        public NotifyMissingOrganizationViewModel()
        {
            CopyDetailsCommand = new DelegateCommand<string>(_ => CopyDetails());
            ConfirmedCommand = new DelegateCommand<string>(_ => Confirm());

            // The subscription is made in the constructor, so every instance created receives each
            // later GenerateSucceeded event.
            _copyCardWorkflowController = ServiceLocator.Current.GetInstance<ICopyCardWorkflowController>();
            _copyCardWorkflowController.GenerateSucceeded += OnGenerateSucceeded;

            _copyButtonClicked = false;
        }

        public DelegateCommand<string> CopyDetailsCommand { get; }
        private void CopyDetails()
        {
            // Builds five lines: a fixed label, the user id, a blank line, a PUK label and the
            // PUK. For example, user u1 with PUK 123 gives "ZORG-ID ID", "u1", "", "Pukcode",
            // "123". A null value becomes an empty line.
            var details = $"ZORG-ID ID{Environment.NewLine}{UserName}{Environment.NewLine}{Environment.NewLine}Pukcode{Environment.NewLine}{Puk}";
            Clipboard.SetText(details);

            _copyButtonClicked = true;

            NotifyOfPropertyChange(() => CopyButtonText);
        }

        public DelegateCommand<string> ConfirmedCommand { get; }
        private void Confirm()
        {
            // Confirmed is raised at background priority, after this command handler has returned.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { Confirmed?.Invoke(this); }));
        }

        private void OnGenerateSucceeded(object sender, GenerateSucceededEventArgs args)
        {
            // The properties are set directly and then announced, because their auto-property
            // setters raise no notification.
            UserName = args.UserId;
            Puk = args.Puk;

            NotifyOfPropertyChange(() => UserName);
            NotifyOfPropertyChange(() => Puk);
        }
    }
}
