/*
 * Presents the generated user id and PUK in two steps: a viewing state, where both can be copied
 * to the clipboard, and a confirming state. Next moves to confirming and Back returns to viewing.
 * Finish raises Finished on the dispatcher. The values come from the workflow controller's
 * GenerateSucceeded event, subscribed in the constructor. IsViewing and IsConfirming derive from
 * the single _state field, so exactly one of them is true at a time.
 */
using System;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Caliburn.Micro;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard
{
    public class ShowPukViewModel : PropertyChangedBase
    {
        private readonly ICopyCardWorkflowController _copyCardWorkflowController;

        private ILogger _logger;

        internal event FinishedEventHandler Finished;

        private State _state;

        private bool _copyButtonClicked;

        public enum State
        {
            Viewing,
            Confirming
        }

        public string UserName { get; set; }
        public string Puk { get; set; }
        public string CopyButtonText => _copyButtonClicked ? StringResources.btn_copied : StringResources.btn_copy;
        public bool IsViewing =>  _state == State.Viewing;
        public bool IsConfirming =>  _state == State.Confirming;

        public ShowPukViewModel()
        {
            _logger = ServiceLocator.Current.GetInstance<ILoggerFactory>().CreateLogger<ShowPukViewModel>();

            CopyDetailsCommand = new DelegateCommand<string>(_ => CopyDetails());
            NextCommand = new DelegateCommand<string>(_ => Next());
            BackCommand = new DelegateCommand<string>(_ => Back());
            FinishCommand = new DelegateCommand<string>(_ => Finish());

            _copyCardWorkflowController = ServiceLocator.Current.GetInstance<ICopyCardWorkflowController>();
            _copyCardWorkflowController.GenerateSucceeded += OnGenerateSucceeded;

            _copyButtonClicked = false;
            // Starts in Viewing with the uncopied button label.
            _state = State.Viewing;
        }

        public DelegateCommand<string> CopyDetailsCommand { get; }
        private void CopyDetails()
        {
            // Uses the same five-line layout as NotifyMissingOrganizationViewModel: a label, the
            // user id, a blank line, a label and the PUK.
            var details = $"ZORG-ID ID{Environment.NewLine}{UserName}{Environment.NewLine}{Environment.NewLine}Pukcode{Environment.NewLine}{Puk}";
            Clipboard.SetText(details);

            _copyButtonClicked = true;
            NotifyOfPropertyChange(() => CopyButtonText);
        }

        public DelegateCommand<string> NextCommand { get; }
        private void Next()
        {
            // Only the state changes here. The copied label survives until Back resets it.
            _state = State.Confirming;
            NotifyOfPropertyChange(() => IsViewing);
            NotifyOfPropertyChange(() => IsConfirming);
        }

        public DelegateCommand<string> BackCommand { get; }
        private void Back()
        {
            _state = State.Viewing;
            // Back also resets the copy label, so returning to viewing shows the uncopied text
            // even if the details were copied earlier.
            _copyButtonClicked = false;
            NotifyOfPropertyChange(() => CopyButtonText);
            NotifyOfPropertyChange(() => IsViewing);
            NotifyOfPropertyChange(() => IsConfirming);
        }

        public DelegateCommand<string> FinishCommand { get; }
        private void Finish()
        {
            // Finished is raised at background priority, after this command handler has returned.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { Finished?.Invoke(this); }));
        }

        /// <summary>
        /// The log line carries the user id; the PUK itself is not passed to the logger.
        /// </summary>
        private void OnGenerateSucceeded(object sender, GenerateSucceededEventArgs args)
        {
            // {ArgsUserId} is a structured-logging placeholder, filled from args.UserId rather
            // than interpolated into the string.
            _logger.LogInformation("ShowPukViewModel::OnGenerateSucceeded: UserName: [[{ArgsUserId}]]", args.UserId);

            UserName = args.UserId;
            Puk = args.Puk;

            NotifyOfPropertyChange(() => UserName);
            NotifyOfPropertyChange(() => Puk);
        }
    }
}
