using System;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Autofac;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// The app in copy-card mode: DesktopApp with an empty reader and the copy-card controllers and
    /// clients registered as Bootstrapping/Bootstrapper.BuildContainer registers them.
    /// </summary>
    internal sealed class CopyCardApp : IDisposable
    {
        private readonly DesktopApp _app = new DesktopApp(false, builder =>
        {
            builder.RegisterType<VersionInfoController>().As<IVersionInfoController>().SingleInstance();
            builder.RegisterType<CopyCardWorkflowController>().As<ICopyCardWorkflowController>().SingleInstance();
            builder.RegisterType<PostIssuanceController>().As<IPostIssuanceController>().SingleInstance();
            builder.RegisterType<DesktopSigningController>().SingleInstance();
            builder.RegisterType<DirectoryClient>().SingleInstance();
        });

        public CopyCardApp()
        {
            Model.CopyCardData.EnvironmentCode = "NL2";

            // Created up front, as CopyCardBaseViewModel's constructor and its PIN view do.
            Get<ISecureElementController>();
            Authentication = Get<IAuthenticationController>();
            Workflow = Get<ICopyCardWorkflowController>();
            PostIssuance = Get<IPostIssuanceController>();
            DirectoryClient = Get<DirectoryClient>();
            Signing = Get<DesktopSigningController>();
            DirectoryClient.DirectoryClientReady += sender => SendClientCertificateOnMono();
            Workflow.StartCopySucceeded += (sender, args) => Outcome = args;
            Workflow.StartCopyFailed += (sender, args) => Outcome = args;
            Workflow.ContinueCopySucceeded += (sender, args) => Outcome = args;
            Workflow.ContinueCopyFailed += (sender, args) => Outcome = args;
            Workflow.GenerateSucceeded += (sender, args) => Outcome = args;
            Workflow.GenerateFailed += (sender, args) => Outcome = args;
            Workflow.StartPersonalisationSucceeded += (sender, args) => Outcome = args;
            Workflow.StartPersonalisationFailed += (sender, args) => Outcome = args;
        }

        public IModelContainer Model => _app.Model;

        private string Folder => _app.ReaderFolder;

        /// <summary>The event the last workflow step raised.</summary>
        public EventArgs Outcome { get; private set; }

        public IAuthenticationController Authentication { get; }
        public ICopyCardWorkflowController Workflow { get; }
        public IPostIssuanceController PostIssuance { get; }
        public DirectoryClient DirectoryClient { get; }
        public DesktopSigningController Signing { get; }

        public T Get<T>() => ServiceLocator.Current.GetInstance<T>();

        /// <summary>Inserts a new UZI card with a UZI number of its own, as the one test card of this run.</summary>
        public string InsertUziCard()
        {
            var uziNumber = new Random().Next(100000000, 999999999).ToString();
            return TestCards.Insert(TestCards.CreateUziCard(uziNumber: uziNumber), Folder, "uzi");
        }

        /// <summary>Inserts a new blank card and waits until the app has seen it.</summary>
        public async Task<string> InsertBlankCardAsync()
        {
            var inserted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Get<ISecureElementController>().SecureElementInserted += (sender, args) => inserted.TrySetResult(true);
            var path = TestCards.Insert(TestCards.CreateBlankCard(), Folder, "blank");
            await Within(inserted.Task);
            return path;
        }

        /// <summary>
        /// The PIN login of EnterPinViewModel: the directory client is ready once it returns.
        /// </summary>
        public async Task LoginAsync()
        {
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            DirectoryClient.DirectoryClientReady += sender => ready.TrySetResult(true);
            Authentication.AuthenticationFailed += (sender, args) => ready.TrySetResult(false);
            var secure = new SecureString();
            foreach (var c in "1234")
                secure.AppendChar(c);
            Authentication.Authenticate(secure);
            if (!await Within(ready.Task))
                throw new InvalidOperationException("Login failed: " + Model.Authentication.FailedReason);
        }

        /// <summary>
        /// Mono 6.8's HttpClientHandler offers a client certificate only if
        /// X509Certificate2Collection.Find(FindByApplicationPolicy) keeps it, which on Mono keeps only
        /// certificates without extensions, so the card certificate DirectoryClient adds is never sent.
        /// Without that filter Mono's SslStream sends ClientCertificates[0], as .NET Framework does.
        /// </summary>
        private void SendClientCertificateOnMono()
        {
            if (Type.GetType("Mono.Runtime") == null)
                return;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var httpClient = typeof(DirectoryClient).GetField("_httpClient", flags).GetValue(DirectoryClient);
            var handler = typeof(HttpMessageInvoker).GetField("_handler", flags).GetValue(httpClient);
            var inner = typeof(HttpClientHandler).GetField("_delegatingHandler", flags).GetValue(handler);
            var sslOptions = inner.GetType().GetProperty("SslOptions").GetValue(inner);
            sslOptions.GetType().GetProperty("LocalCertificateSelectionCallback").SetValue(sslOptions, null);
        }

        /// <summary>The task's result, or a TimeoutException after 60 s.</summary>
        public static async Task<T> Within<T>(Task<T> task)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) != task)
                throw new TimeoutException();
            return await task;
        }

        public static async Task Within(Task task)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) != task)
                throw new TimeoutException();
            await task;
        }

        public void Dispose() => _app.Dispose();
    }
}
