/*
 * Drives a desktop workflow that copies a user's credential from an inserted UZI card onto a
 * second card, conducting one child screen at a time. The constructor resolves shared services,
 * wires the child view models' and controllers' events to handlers here, and shows the card-insert
 * screen. After that, control moves only through events. In the reading phase, a card insert leads
 * to PIN entry and login. Then one of three server registration paths stores the username and
 * domain-group flag and starts the copy workflow, whose session ID and a signed proof of ownership
 * carry the flow forward. In the writing phase the second card is inserted, a new PIN chosen, keys
 * generated, personalization attached and started, and the PUK and finished screens follow; fatal
 * errors and closes funnel into Exit, which acts only once.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Exceptions;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Helpers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Services;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Tokens;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Views;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using CommonServiceLocator;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
  /// <summary>
  /// As a Conductor&lt;Object&gt; it shows one active child screen; each ActivateItemAsync call
  /// here replaces the current screen with another child.
  /// </summary>
  public class CopyCardBaseViewModel : Conductor<Object>, INotifyPropertyChanged
  {
    /// <summary>
    /// Starts at Reading (the default 0) and becomes Writing only in OnContinueCopySucceeded; the
    /// card-insert and card-removed handlers use it to decide which card is meant.
    /// </summary>
    private enum State
    {
      Reading = 0,
      Writing = 1
    }

    /// <summary>
    /// Shared authentication model; its UziCertificate and SecureElement feed the proof of
    /// ownership, and its Status changes reset the birthdate screen.
    /// </summary>
    private readonly Model.Authentication _authentication;

    private readonly DirectoryClient _directoryClient;

    /// <summary>
    /// Signs the proof bytes; results come back through DataSigned or DataSigningFailed and are
    /// matched on the request ID returned by SignData.
    /// </summary>
    private readonly DesktopSigningController _desktopSigningController;

    /// <summary>
    /// Each server step (start, continue, generate, start personalisation) reports its outcome
    /// through a Succeeded or Failed event rather than a return value, so the flow continues in
    /// those handlers.
    /// </summary>
    private readonly ICopyCardWorkflowController _copyCardWorkflowController;

    /// <summary>
    /// Attaches the generated personalization to the second card, and brackets the personalisation
    /// step in a transaction that the handlers below end again.
    /// </summary>
    private readonly IPostIssuanceController _postIssuanceController;

    /// <summary>
    /// The child screens are created once in the constructor and reused on every activation, so
    /// their state carries over unless reset, as the birthdate screen is on authentication.
    /// </summary>
    private readonly InsertUziCardViewModel _insertUziCardViewModel;

    private readonly EnterPinViewModel _enterPinViewModel;

    private readonly ProvideBirthdateViewModel _provideBirthdateViewModel;

    private readonly InsertCyroRoCardViewModel _insertCyroRoCardViewModel;

    private readonly RequestNewPinViewModel _requestNewPinViewModel;

    private readonly ShowPukViewModel _showPukViewModel;

    private readonly FinishedViewModel _finishedViewModel;

    private readonly NotifyMissingOrganizationViewModel _notifyMissingOrganizationViewModel;

    private readonly ILogger _logger;

    /// <summary>
    /// Reading until the copy has been continued; only then does a supported card insert count as
    /// the second card.
    /// </summary>
    private State _state;

    /// <summary>
    /// Becomes true only when the second card is accepted; before that, removing a card in the
    /// Writing state is ignored.
    /// </summary>
    private bool _removeCardIsFatal;

    /// <summary>
    /// Null until a registration response sets it. Only an explicit false routes to the
    /// missing-organization screen; null and true both go straight to the PUK screen.
    /// </summary>
    private bool? _hasDomainGroupMembership;

    /// <summary>
    /// Set once by Exit so that a second close or fatal error arriving later does nothing.
    /// </summary>
    private bool _exited;

    /// <summary>
    /// Username from whichever registration path succeeded; every later workflow call is made for
    /// it.
    /// </summary>
    private string _username;

    /// <summary>
    /// Guid.Empty means no signing request is in flight. A non-empty value blocks a second proof
    /// and must equal the TransactionId of the DataSigned event it answers.
    /// </summary>
    private Guid _signingRequestId = Guid.Empty;

    /// <summary>
    /// Session ID from StartCopySucceeded, passed to ContinueCopy, Generate and
    /// StartPersonalisation.
    /// </summary>
    private string _workflowSessionId;

    /// <summary>
    /// Built in OnStartCopySucceeded and completed in OnDataSigned; kept in a field because the
    /// signature arrives by a separate event.
    /// </summary>
    private ProofOfOwnership _proof;

    /// <summary>
    /// Help address handed to ErrorDialog for most failures; connection errors are shown without
    /// it.
    /// </summary>
    private readonly string CyroRoSupportLink = "https://www.support.example/zorg-id/support";

    private Visibility _busyIndicatorVisibility;

    public string BusyIndicatorMessage { get; set; }

    /// <summary>
    /// The setter also raises a change for BusyIndicatorMessage, because that auto-property raises
    /// none itself; the message must therefore be set before the visibility, as the two helpers
    /// below do.
    /// </summary>
    public Visibility BusyIndicatorVisibility
    {
      get => this._busyIndicatorVisibility;
      set
      {
        this._busyIndicatorVisibility = value;
        this.NotifyOfPropertyChange(() => this.BusyIndicatorVisibility);
        this.NotifyOfPropertyChange(() => this.BusyIndicatorMessage);
      }
    }

    /// <summary>
    /// Message first, then visibility, so the single notification carries the new text. An empty
    /// message shows the indicator without text.
    /// </summary>
    private void ShowBusyIndicator(string message = "")
    {
      this.BusyIndicatorMessage = message;
      this.BusyIndicatorVisibility = Visibility.Visible;
    }

    /// <summary>
    /// Visibility.Hidden keeps the indicator's layout space reserved, unlike Collapsed.
    /// </summary>
    private void HideBusyIndicator()
    {
      this.BusyIndicatorMessage = string.Empty;
      this.BusyIndicatorVisibility = Visibility.Hidden;
    }

    /// <summary>
    /// Every handler is wired before the first screen is activated, so events raised as soon as the
    /// insert screen appears already reach this class.
    /// </summary>
    public CopyCardBaseViewModel()
    {
      this.DisplayName = StringResources.CopyCardDisplayName;
      this._logger = CommonServiceLocator.ServiceLocator.Current.GetInstance<ILoggerFactory>().CreateLogger<CopyCardBaseViewModel>();
      CommonServiceLocator.ServiceLocator.Current.GetInstance<ISecureElementController>().SecureElementRemoved += this.OnSecureElementRemoved;
      this._authentication = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>().Authentication;
      this._authentication.PropertyChanged += this.OnAuthenticationPropertyChanged;
      this._directoryClient = CommonServiceLocator.ServiceLocator.Current.GetInstance<DirectoryClient>();
      this._directoryClient.DirectoryClientReady += this.OnDirectoryClientReady;
      this._desktopSigningController = CommonServiceLocator.ServiceLocator.Current.GetInstance<DesktopSigningController>();
      this._copyCardWorkflowController = CommonServiceLocator.ServiceLocator.Current.GetInstance<ICopyCardWorkflowController>();
      this._copyCardWorkflowController.StartCopySucceeded += this.OnStartCopySucceeded;
      this._copyCardWorkflowController.StartCopyFailed += this.OnStartCopyFailed;
      this._copyCardWorkflowController.ContinueCopySucceeded += this.OnContinueCopySucceeded;
      this._copyCardWorkflowController.ContinueCopyFailed += this.OnContinueCopyFailed;
      this._copyCardWorkflowController.GenerateSucceeded += this.OnGenerateSucceeded;
      this._copyCardWorkflowController.GenerateFailed += this.OnGenerateFailed;
      this._copyCardWorkflowController.StartPersonalisationSucceeded += this.OnStartPersonalisationSucceeded;
      this._copyCardWorkflowController.StartPersonalisationFailed += this.OnStartPersonalisationFailed;
      this._postIssuanceController = CommonServiceLocator.ServiceLocator.Current.GetInstance<IPostIssuanceController>();
      this._postIssuanceController.Attached += this.OnAttachPersonalizationSuccess;
      this._postIssuanceController.AttachFailed += this.OnAttachPersonalizationFailed;
      this._insertUziCardViewModel = new InsertUziCardViewModel();
      this._insertUziCardViewModel.SupportedCardInserted += this.OnInsertUziCardSupportedCardInserted;
      this._insertUziCardViewModel.Closed += this.OnClosed;
      this._enterPinViewModel = new EnterPinViewModel();
      this._enterPinViewModel.PinEntered += this.OnPinEntered;
      this._enterPinViewModel.IncorrectPin += this.OnIncorrectPin;
      this._enterPinViewModel.Closed += this.OnClosed;
      this._provideBirthdateViewModel = new ProvideBirthdateViewModel();
      this._provideBirthdateViewModel.BirthdateConfirmed += this.OnBirthdateConfirmed;
      this._provideBirthdateViewModel.Closed += this.OnClosed;
      this._insertCyroRoCardViewModel = new InsertCyroRoCardViewModel();
      this._insertCyroRoCardViewModel.SupportedCardInserted += this.OnInsertCyroRoCardSupportedCardInserted;
      this._insertCyroRoCardViewModel.Closed += this.OnClosed;
      this._requestNewPinViewModel = new RequestNewPinViewModel();
      this._requestNewPinViewModel.PinChosen += this.OnPinChosen;
      this._requestNewPinViewModel.Closed += this.OnClosed;
      this._showPukViewModel = new ShowPukViewModel();
      this._showPukViewModel.Finished += this.OnFinished;
      this._finishedViewModel = new FinishedViewModel();
      this._finishedViewModel.Closed += this.OnClosed;
      this._notifyMissingOrganizationViewModel = new NotifyMissingOrganizationViewModel();
      this._notifyMissingOrganizationViewModel.Confirmed += this.OnConfirmed;
      this._notifyMissingOrganizationViewModel.Closed += this.OnClosed;
      this.HideBusyIndicator();
      // A constructor cannot await, so the activation task is started without waiting for it.
      this.ActivateItemAsync(this._insertUziCardViewModel);
    }

    /// <summary>
    /// Acts only while Reading; during Writing the second card is handled by
    /// OnInsertCyroRoCardSupportedCardInserted instead.
    /// </summary>
    private void OnInsertUziCardSupportedCardInserted(Object sender)
    {
      if (this._state != State.Reading)
        return;
      this.ActivateItemAsync(this._enterPinViewModel);
    }

    /// <summary>
    /// Only the Status property reaching Authenticated resets the birthdate screen, so a value
    /// entered earlier does not carry into a new login.
    /// </summary>
    private void OnAuthenticationPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (args.PropertyName == "Status" && this._authentication.Status == Model.AuthenticationStatus.Authenticated)
        this._provideBirthdateViewModel.Reset();
    }

    /// <summary>
    /// While Reading, removal drops the busy indicator and returns to the insert screen so the user
    /// can start over. While Writing, it is a fatal error only after the second card was accepted.
    /// </summary>
    private void OnSecureElementRemoved(object sender, SecureElementRemovedEventArgs eventArgs)
    {
      if (this._state == State.Reading)
      {
        this.HideBusyIndicator();
        this.ActivateItemAsync(this._insertUziCardViewModel);
      }
      else
      {
        if (!this._removeCardIsFatal)
          return;
        this.ShowError(StringResources.msg_card_removed_error, true);
      }
    }

    /// <summary>
    /// The login message stays visible until a later handler hides it. OnIncorrectPin hides it so
    /// the PIN screen can be used again.
    /// </summary>
    private void OnPinEntered(Object sender)
    {
      this.ShowBusyIndicator(StringResources.msg_login);
    }

    private void OnIncorrectPin(Object sender)
    {
      this.HideBusyIndicator();
    }
    /// <summary>
    /// A non-empty nonce in CopyCardData selects device preregistration. Otherwise an unknown user
    /// is asked for a birthdate. A known user either resumes a pending copied registration, is
    /// stopped as already enrolled when any smart-card certificate exists, or gets a certificate
    /// registration.
    /// </summary>
    private async void OnDirectoryClientReady(object sender)
    {
      string nonce = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>().CopyCardData.Nonce;
      if (!string.IsNullOrEmpty(nonce))
      {
        await this.CompleteDevicePreregistration(nonce);
      }
      else
      {
        try
        {
          RetrieveCurrentUserResponse currentUserResponseBody = await this._directoryClient.RetrieveCurrentUser();
          if (currentUserResponseBody.IsSuccess)
          {
            // Only pending registrations are fetched; a failed fetch is fatal and shows its error
            // code.
            RetrieveCurrentUserRegistrationsResponse registrationsResponse = await this._directoryClient.RetrieveCurrentUserRegistrations(RegistrationStatus.Pending);
            if (!registrationsResponse.IsSuccess)
            {
              this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, registrationsResponse.ErrorCode), true, this.CyroRoSupportLink);
              return;
            }
            // The first pending registration stored on a smart card with origin CopiedUzi wins,
            // and its stored registration code restarts that copy. The return keeps later matches
            // and the certificate check from running.
            foreach (Registration registration in registrationsResponse.Registrations)
            {
              if (registration.StorageType == StorageType.SmartCard && registration.Origin == Origin.CopiedUzi)
              {
                this._username = registration.Credentials.Username;
                this._hasDomainGroupMembership = registration.HasDomainGroupMembership;
                await this._copyCardWorkflowController.StartCopyAsync(registration.Credentials.Username, registration.Credentials.RegistrationCode);
                return;
              }
            }
            // Reached only when no pending copied registration matched; one smart-card certificate
            // is enough to stop the flow.
            foreach (UserCertificateInfo certificateInfo in currentUserResponseBody.CertificateInfo)
            {
              if (certificateInfo.StorageType == StorageType.SmartCard)
              {
                this._logger.LogError("User exists and is already enrolled. User: {User}", currentUserResponseBody.Username);
                this.ShowError(StringResources.msg_already_enrolled, true, this.CyroRoSupportLink);
                return;
              }
            }
            await this.RegisterCertificate(currentUserResponseBody.Id);
          }
          else
          {
            // An unsuccessful current-user lookup is treated as a user still to be registered, so
            // the busy indicator is hidden and the birthdate form gets input.
            this.HideBusyIndicator();
            await this.ActivateItemAsync(this._provideBirthdateViewModel);
          }
        }
        catch (ConnectionException)
        {
          // Each failure in this handler is fatal: ShowError with true closes the application
          // after the dialog is dismissed.
          this.ShowError(StringResources.msg_no_internet, true);
        }
        catch (BlueXWorkflowException)
        {
          this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
        }
        catch (TlsException)
        {
          this.ShowError(StringResources.msg_tls_error, true, this.CyroRoSupportLink);
        }
      }
    }

    /// <summary>
    /// The busy indicator set here stays up until a later failure handler hides it or an error ends
    /// the application.
    /// </summary>
    private async void OnBirthdateConfirmed(object sender, DateTime birthdate)
    {
      this._logger.LogInformation("OnBirthdateConfirmed | birthdate: [[{DateTime}]]", birthdate);
      this.ShowBusyIndicator(StringResources.msg_busy_registering);
      await this.RegisterUserWithUzi(birthdate);
    }

    /// <summary>
    /// A null response is reported as error code 0 in the enrolment message. Error code 5005 gets
    /// the domain-not-found message, and any other code becomes the format argument of the generic
    /// enrolment message, so code 42 shows msg_failed_enrolment_error with 42 filled in.
    /// </summary>
    private async Task RegisterUserWithUzi(DateTime birthDate)
    {
      try
      {
        RegisterUserWithUziResponse response = await this._directoryClient.RegisterUserWithUzi(birthDate);
        if (response == null)
        {
          this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, 0), true, this.CyroRoSupportLink);
          return;
        }
        if (response.IsSuccess)
        {
          this._logger.LogInformation("RegisterUserWithUzi succeeded, Username: [[{ResponseUsername}]]", response.Username);
          // Username and domain-group flag are stored before StartCopyAsync, because the success
          // handlers of later steps read them.
          this._username = response.Username;
          this._hasDomainGroupMembership = response.HasDomainGroupMembership;
          await this._copyCardWorkflowController.StartCopyAsync(response.Username, response.RegistrationCode);
        }
        else
        {
          this._logger.LogInformation("RegisterUserWithUzi failed, SubmissionId: [[{ResponseSubmissionId}]], ErrorCode: [[{ResponseErrorCode}]]", response.SubmissionId, response.ErrorCode);
          if (response.ErrorCode == 5005)
            this.ShowError(StringResources.msg_domain_not_found, true, this.CyroRoSupportLink);
          else
            this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, response.ErrorCode), true, this.CyroRoSupportLink);
        }
      }
      catch (ConnectionException)
      {
        this.ShowError(StringResources.msg_no_internet, true);
      }
      catch (BlueXWorkflowException)
      {
        this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
      }
      catch (TlsException)
      {
        this.ShowError(StringResources.msg_tls_error, true, this.CyroRoSupportLink);
      }
    }

    /// <summary>
    /// Same shape as RegisterUserWithUzi, but for an existing user ID. Any failure code, including
    /// a null response as 0, goes to the generic enrolment message.
    /// </summary>
    private async Task RegisterCertificate(Guid targetUserId)
    {
      try
      {
        RegisterCertificateResponse response = await this._directoryClient.RegisterCertificate(targetUserId);
        if (response == null)
        {
          this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, 0), true, this.CyroRoSupportLink);
          return;
        }
        if (response.IsSuccess)
        {
          this._logger.LogInformation("RegisterCertificate succeeded, Username: [[{ResponseUsername}]]", response.Username);
          this._username = response.Username;
          this._hasDomainGroupMembership = response.HasDomainGroupMembership;
          await this._copyCardWorkflowController.StartCopyAsync(response.Username, response.RegistrationCode);
        }
        else
        {
          this._logger.LogInformation("RegisterCertificate failed, SubmissionId: [[{ResponseSubmissionId}]], ErrorCode: [[{ResponseErrorCode}]]", response.SubmissionId, response.ErrorCode);
          this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, response.ErrorCode), true, this.CyroRoSupportLink);
        }
      }
      catch (ConnectionException)
      {
        this.ShowError(StringResources.msg_no_internet, true);
      }
      catch (BlueXWorkflowException)
      {
        this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
      }
    }

    /// <summary>
    /// Used when a nonce is present in the copy-card data. A null response is reported as code 0,
    /// and a failure shows the returned code.
    /// </summary>
    private async Task CompleteDevicePreregistration(string nonce)
    {
      try
      {
        CompleteDevicePreregistrationResponse response = await this._directoryClient.CompleteDevicePreregistration(nonce);
        if (response == null)
        {
          this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, 0), true, this.CyroRoSupportLink);
          return;
        }
        if (response.IsSuccess)
        {
          this._username = response.Username;
          this._hasDomainGroupMembership = response.HasDomainGroupMembership;
          this._logger.LogInformation("CompleteDevicePreregistration succeeded, Username: [[{ResponseUsername}]]", response.Username);
          await this._copyCardWorkflowController.StartCopyAsync(response.Username, response.RegistrationCode);
        }
        else
        {
          this._logger.LogInformation("CompleteDevicePreregistration failed, SubmissionId: [[{ResponseSubmissionId}]], ErrorCode: [[{ResponseErrorCode}]]", response.SubmissionId, response.ErrorCode);
          this.ShowError(string.Format(StringResources.msg_failed_enrolment_error, response.ErrorCode), true, this.CyroRoSupportLink);
        }
      }
      catch (ConnectionException)
      {
        this.ShowError(StringResources.msg_no_internet, true);
      }
      catch (BlueXWorkflowException)
      {
        this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
      }
      catch (TlsException)
      {
        this.ShowError(StringResources.msg_tls_error, true, this.CyroRoSupportLink);
      }
    }

    /// <summary>
    /// Stores the session ID even when it returns early. Builds and signs a proof of ownership only
    /// when no signing request is in flight, so a repeated success does not start a second
    /// signature.
    /// </summary>
    private void OnStartCopySucceeded(
      object sender,
      StartCopySucceededEventArgs args)
    {
      this._logger.LogInformation("OnStartCopySucceeded: [[{Serialize}]]", JsonSerializer.Serialize(args));
      this._workflowSessionId = args.SessionId;
      if (this._signingRequestId != Guid.Empty)
      {
        this._logger.LogInformation("Already working on a proof of ownership, returning early!");
      }
      else
      {
        this._logger.LogInformation("Starting creation of proof of ownership");
        UziCertificate uziCertificate = this._authentication.UziCertificate;
        // If the UZI certificate lacks any of Ura, Uzi or RoleCode, this handler only logs and
        // returns; no proof is built and no signing is requested.
        if (string.IsNullOrEmpty(uziCertificate.Ura) || string.IsNullOrEmpty(uziCertificate.Uzi) || string.IsNullOrEmpty(uziCertificate.RoleCode))
        {
          this._logger.LogError("UziCertificate missed any of Ura, Uzi, or RoleCode");
        }
        else
        {
          // The proof needs the card's non-repudiation certificate; a card without one is likewise
          // only logged.
          Nl.Lanmero.Cid.Client.Sdk.Certificate certificate = this._authentication.SecureElement.SelectCertificate(CertificateKeyUsageFilter.NonRepudiation);
          if (certificate == null)
          {
            this._logger.LogError("No non-repudiation certificate found on card. A named UZI card is expected.");
          }
          else
          {
            string base64EncodedCertificate = certificate.RawValue;
            this._logger.LogInformation("Non-repudiation certificate RawValue base64: {CertificateBase64}", base64EncodedCertificate);
            string ura = uziCertificate.Ura;
            string uzi = uziCertificate.Uzi;
            string roleCode = uziCertificate.RoleCode;
            this._logger.LogInformation("Creating Proof of Ownership with iat [[{ProofIssuedAt}]] jti [[{ProofUniqueId}]] URA [[{Ura}]] UZI [[{Uzi}]] RoleCode [[{RoleCode}]]", args.IssuedAt, args.UniqueId, ura, uzi, roleCode);
            // The proof combines the certificate, the server's issued-at and unique ID from the
            // start response, and the three UZI fields; the signing input bytes are derived from
            // it.
            this._proof = new ProofOfOwnership(base64EncodedCertificate, args.IssuedAt, args.UniqueId, ura, uzi, roleCode);
            byte[] inputBytes = this._proof.GetSigningInputBytes();
            // The signing handlers are attached before SignData is called, so a result that
            // arrives straight away is not lost. An earlier proof's attachment is removed first.
            this._desktopSigningController.DataSigned -= this.OnDataSigned;
            this._desktopSigningController.DataSigningFailed -= this.OnDataSigningFailed;
            this._desktopSigningController.DataSigned += this.OnDataSigned;
            this._desktopSigningController.DataSigningFailed += this.OnDataSigningFailed;
            // The returned request ID is what OnDataSigned compares against, and holding it blocks
            // new proofs until a result arrives.
            this._signingRequestId = this._desktopSigningController.SignData(inputBytes);
          }
        }
      }
    }

    private void OnStartCopyFailed(
      object sender,
      BlueXWorkflowErrorEventArgs args)
    {
      this._logger.LogError("OnStartCopyFailed: Error: {Error}", args.Error);
      this.HideBusyIndicator();
    }

    /// <summary>
    /// Results for any other transaction ID are ignored. A match clears the request ID, attaches
    /// the signature to the stored proof and sends its compact form to the server.
    /// </summary>
    private void OnDataSigned(object sender, DataSignedEventArgs args)
    {
      this._logger.LogInformation("_signingRequestId: {SigningRequestId} TransactionId: {ArgsTransactionId}, signature base64: {ToBase64String}", this._signingRequestId, args.TransactionId, Convert.ToBase64String(args.Signature));
      if (args.TransactionId != this._signingRequestId)
        return;
      this._signingRequestId = Guid.Empty;
      this._logger.LogInformation("Proof hash signed!");
      this._proof.SetSignature(args.Signature);
      string compactSerialization = this._proof.SerializeCompact();
      this._logger.LogInformation("Proof of Ownership Compact Serialization: {CompactSerialization}", compactSerialization);
      // The continue call is queued on the UI dispatcher at background priority, so ShowError's
      // dialog and the screen changes of the success handlers are raised from the UI thread after
      // this handler returns.
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (async () =>
      {
        try
        {
          await this._copyCardWorkflowController.ContinueCopyAsync(this._username, this._workflowSessionId, compactSerialization);
        }
        catch (ConnectionException)
        {
          this.ShowError(StringResources.msg_no_internet, true);
        }
        catch (BlueXWorkflowException)
        {
          this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
        }
      }));
    }

    /// <summary>
    /// Clearing the request ID lets a later StartCopySucceeded build and sign a new proof.
    /// </summary>
    private void OnDataSigningFailed(
      object sender,
      DataSigningFailedEventArgs args)
    {
      this._logger.LogError("Failed to sign data. TransactionId: [[{ArgsTransactionId}]] Reason: [[{ArgsReason}]]", args.TransactionId, args.Reason);
      this._signingRequestId = Guid.Empty;
    }

    /// <summary>
    /// The server has accepted the proof, so the flow switches to the second card: the insert
    /// screen is shown and the state becomes Writing, which enables
    /// OnInsertCyroRoCardSupportedCardInserted.
    /// </summary>
    private void OnContinueCopySucceeded(
      object sender,
      ContinueCopySucceededEventArgs args)
    {
      this._logger.LogInformation("OnContinueCopySucceeded: [[{Serialize}]]", JsonSerializer.Serialize(args));
      this._logger.LogInformation("Showing {InsertCyroRoCardViewModelName}", "_insertCyroRoCardViewModel");
      this.HideBusyIndicator();
      this.ActivateItemAsync(this._insertCyroRoCardViewModel);
      this._state = State.Writing;
    }

    private void OnContinueCopyFailed(
      object sender,
      BlueXWorkflowErrorEventArgs args)
    {
      this._logger.LogError("OnContinueCopyFailed: ErrorCode: [[{ArgsCode}]], Error: {Error}", args.Code, args.Error);
      this.HideBusyIndicator();
    }

    /// <summary>
    /// Ignored unless Writing. From here on, pulling a card out ends the application through
    /// OnSecureElementRemoved.
    /// </summary>
    private void OnInsertCyroRoCardSupportedCardInserted(Object sender)
    {
      if (this._state != State.Writing)
        return;
      this._removeCardIsFatal = true;
      this.ActivateItemAsync(this._requestNewPinViewModel);
    }

    /// <summary>
    /// The chosen PIN goes to GenerateAsync. BeginInvoke returns before the queued call runs, so
    /// the busy indicator below is already showing when generation starts.
    /// </summary>
    private void OnPinChosen(Object sender, string pin)
    {
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (async () =>
      {
        try
        {
          await this._copyCardWorkflowController.GenerateAsync(this._username, this._workflowSessionId, pin);
        }
        catch (ConnectionException)
        {
          this.ShowError(StringResources.msg_no_internet, true);
        }
        catch (BlueXWorkflowException)
        {
          this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
        }
      }));
      this.ShowBusyIndicator(StringResources.msg_busy_personalizing);
    }

    /// <summary>
    /// The Secret arrives base64 encoded; it is decoded to bytes, read as UTF-8 text and attached
    /// to the reader reported by the server.
    /// </summary>
    private void OnGenerateSucceeded(
      object sender,
      GenerateSucceededEventArgs args)
    {
      this._logger.LogInformation("OnGenerateSucceeded: ReaderName: [[{ArgsReaderName}]] ", args.ReaderName);
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (async () =>
      {
        try
        {
          await this._postIssuanceController.AttachPersonalizationAsync(args.ReaderName, Encoding.UTF8.GetString(Convert.FromBase64String(args.Secret)));
        }
        catch (ArgumentNullException)
        {
          this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
        }
      }));
    }

    private void OnGenerateFailed(
      object sender,
      BlueXWorkflowErrorEventArgs args)
    {
      this._logger.LogError("OnGenerateFailed: Error: {Error}", args.Error);
      this.HideBusyIndicator();
    }

    /// <summary>
    /// Opens the card transaction before asking the server to start personalisation. If either call
    /// throws a connection or workflow exception, the transaction is ended before the fatal error.
    /// </summary>
    private void OnAttachPersonalizationSuccess(object sender)
    {
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (async () =>
      {
        try
        {
          await this._postIssuanceController.BeginTransactionAsync();
          // On success or failure of this call, the transaction is ended in
          // OnStartPersonalisationSucceeded or OnStartPersonalisationFailed.
          await this._copyCardWorkflowController.StartPersonalisationAsync(this._username, this._workflowSessionId);
        }
        catch (ConnectionException)
        {
          await this._postIssuanceController.EndTransactionAsync();
          this.ShowError(StringResources.msg_no_internet, true);
        }
        catch (BlueXWorkflowException)
        {
          await this._postIssuanceController.EndTransactionAsync();
          this.ShowError(StringResources.msg_bluex_exception, true, this.CyroRoSupportLink);
        }
      }));
    }

    private void OnAttachPersonalizationFailed(Object sender)
    {
      this._logger.LogError("OnAttachPersonalizationFailed");
      this.HideBusyIndicator();
    }
    
    /// <summary>
    /// Ends the transaction opened in OnAttachPersonalizationSuccess, then picks the next screen: a
    /// flag of false shows the missing-organization notice, while true or null shows the PUK.
    /// </summary>
    private void OnStartPersonalisationSucceeded(
      object sender,
      StartPersonalisationSucceededEventArgs args)
    {
      this._logger.LogInformation("OnStartPersonalisationSucceeded");
      this._postIssuanceController.EndTransactionAsync();
      this.HideBusyIndicator();
      if (this._hasDomainGroupMembership == false)
        this.ActivateItemAsync(this._notifyMissingOrganizationViewModel);
      else
        this.ActivateItemAsync(this._showPukViewModel);
    }

    /// <summary>
    /// Ends the card transaction and hides the indicator so the screen no longer shows progress.
    /// </summary>
    private void OnStartPersonalisationFailed(
      object sender,
      BlueXWorkflowErrorEventArgs args)
    {
      this._logger.LogError("OnStartPersonalisationFailed: ErrorCode: [[{ArgsCode}]], Error: {Error}", args.Code, args.Error);
      this._postIssuanceController.EndTransactionAsync();
      this.HideBusyIndicator();
    }

    /// <summary>
    /// After the missing-organization notice is confirmed, the flow rejoins the normal path at the
    /// PUK screen.
    /// </summary>
    private void OnConfirmed(Object sender)
    {
      this.ActivateItemAsync(this._showPukViewModel);
    }

    /// <summary>
    /// The finished screen's Closed event then routes to Exit.
    /// </summary>
    private void OnFinished(Object sender)
    {
      this.ActivateItemAsync(this._finishedViewModel);
    }

    /// <summary>
    /// The dialog is modal, so the code waits until it is dismissed. A fatal error then exits
    /// without a confirmation prompt; every call in this class passes true.
    /// </summary>
    public void ShowError(string message, bool fatal = false, string helpUrl = "")
    {
      new ErrorDialog(message, helpUrl){ Topmost = true }.ShowDialog();
      if (!fatal)
        return;
      this.Exit(false);
    }

    /// <summary>
    /// Each child screen's Closed event supplies whether the user should be asked before exiting.
    /// </summary>
    private void OnClosed(object sender, bool confirm)
    {
      this.Exit(confirm);
    }

    /// <summary>
    /// With confirm, a Yes/No box defaulting to Yes is shown, and any answer but Yes keeps the app
    /// running. _exited is set before shutdown so any later call returns at once.
    /// </summary>
    public void Exit(bool confirm = true)
    {
      if (this._exited)
        return;
      if (confirm && MessageBox.Show(StringResources.lbl_stop_copy_card, StringResources.cpt_stop_copy_card, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        return;
      this._exited = true;
      try
      {
        // The bootstrapper is disposed only if the locator returns one. Exceptions from disposal
        // or Shutdown are swallowed so the finally block always runs.
        CommonServiceLocator.ServiceLocator.Current.GetInstance<IBootstrapper>()?.Dispose();
        Application.Current.Shutdown(0);
      }
      catch { }
      finally
      {
        // Whether or not Shutdown succeeded, a task waits 100 ms and then forces the process to
        // end with exit code 0.
        Task.Factory.StartNew((Action) (() =>
        {
          System.Threading.Thread.Sleep(100);
          System.Environment.Exit(0);
        }));
      }
    }
  }
}
