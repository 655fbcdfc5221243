/*
 * Builds a read-only diagnostics tree for display and lets the user save the same data or open an
 * update download. The constructor takes the "Web" and "Desktop" result dictionaries out of the
 * incoming event arguments and turns each into a TreeViewItem branch through the recursive
 * CreateTreeView. It also adds an app-version node and a node per session, taken from the
 * IModelContainer resolved through the service locator. SaveCommand gathers the raw dictionaries,
 * the version and the session strings again and hands them to a DefaultDiagnoseStore.
 * UpdateCommand and ShowUpdateLink both read the container's VersionInfo at the moment they run.
 */
using Caliburn.Micro;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Services;
using Nl.Lanmero.Cid.Client.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal class DiagnoseViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Raw result dictionaries, kept so SaveDiagnosticInformation can store them unchanged;
        /// either is null when the event carried no entry under its key.
        /// </summary>
        private readonly Dictionary<string, object> desktopDiagnoseInformation;
        private readonly Dictionary<string, object> webDiagnoseInformation;
        private static readonly ResourceManager resourceManager = Properties.StringResources.ResourceManager;
        /// <summary>
        /// Null until the first save, then replaced by a new DefaultDiagnoseStore on every save.
        /// </summary>
        private IDiagnoseStore _diagnoseStore = null;
        private readonly IModelContainer _modelContainer;
        public DiagnoseViewModel(DiagnoseInformationRetrievedEventArgs eventArgs)
        {
            _modelContainer = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>();

            // GetValueOrDefault gives null for a missing "Web" key, and the null-conditional then
            // leaves the field null; a value of any other type makes the cast throw.
            webDiagnoseInformation = ((DiagnoseInformationRetrievedEventArgs)eventArgs.DiagnoseInformation.GetValueOrDefault("Web"))?.DiagnoseInformation;

            desktopDiagnoseInformation = ((DiagnoseInformationRetrievedEventArgs)eventArgs.DiagnoseInformation.GetValueOrDefault("Desktop"))?.DiagnoseInformation;

            // Both commands ignore their string parameter.
            SaveCommand = new DelegateCommand<string>(s =>
            {
                SaveDiagnosticInformation();
            });

            UpdateCommand = new DelegateCommand<string>(s =>
            {
                OpenDownloadLink();
            });

            // Version of the assembly that defines App, shown as a header with no children.
            AppVersionTreeViewItem = new TreeViewItem() { Header = $"App Version: { Assembly.GetAssembly(typeof(App)).GetName().Version }", IsExpanded = true };

            WebDiagnoseTreeViewItem = new TreeViewItem() { Header = "Web Diagnose", IsExpanded = true };

            if (webDiagnoseInformation == null)
            {
                WebDiagnoseTreeViewItem.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = true });
            }
            else
            {
                CreateTreeView(WebDiagnoseTreeViewItem, webDiagnoseInformation);
            }

            DesktopDiagnoseTreeViewItem = new TreeViewItem() { Header = "Desktop Diagnose", IsExpanded = true };

            if (desktopDiagnoseInformation == null)
            {
                DesktopDiagnoseTreeViewItem.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = true });
            }
            else
            {
                CreateTreeView(DesktopDiagnoseTreeViewItem, desktopDiagnoseInformation);
            }

            SessionIDsTreeViewItem = new TreeViewItem() { Header = "Session IDs", IsExpanded = true };

            // Sessions with an empty Guid are left out of the tree; if none remain, a single
            // "None" child is shown instead.
            var availableSessions = _modelContainer.Sessions.Where(x => x.Id != Guid.Empty).ToList();

            if (availableSessions.Count == 0)
            {

                SessionIDsTreeViewItem.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = true });
            }
            foreach (Session session in availableSessions)
            {
                SessionIDsTreeViewItem.Items.Add(new TreeViewItem() { Header = (session.Id.ToString() + " " + session.Status.ToString()), IsExpanded = true });
            }
        }
        private void CreateTreeView(TreeViewItem root, Dictionary<string, object> dataSource, bool isExpanded = true)
        {
            if (dataSource == null)
            {
                root.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = isExpanded });
                return;
            }

            foreach (KeyValuePair<string, object> kv in dataSource)
            {
                // A null value leaves type null, which matches no branch and ends in the plain
                // leaf with an empty value part.
                var type = kv.Value?.GetType();

                if (type == typeof(List<string>))
                {
                    TreeViewItem childRoot = new TreeViewItem() { Header = resourceManager.GetString(kv.Key) };

                    foreach (var entry in (List<string>)kv.Value)
                    {
                        childRoot.Items.Add(new TreeViewItem() { Header = entry, IsExpanded = false });
                    }

                    root.Items.Add(childRoot);
                }
                else if (type == typeof(List<Dictionary<string, object>>))
                {
                    TreeViewItem childRoot = new TreeViewItem() { Header = resourceManager.GetString(kv.Key), IsExpanded = isExpanded };

                    foreach (var entry in ((List<Dictionary<string, object>>)kv.Value))
                    {
                        // Each dictionary in the list must hold at least one entry, because its
                        // first entry's value becomes the node header; the recursive call then
                        // renders that entry again as a child.
                        TreeViewItem entryItem = new TreeViewItem() { Header = (entry.First()).Value, IsExpanded = false };

                        CreateTreeView(entryItem, entry, false);

                        childRoot.Items.Add(entryItem);
                    }

                    root.Items.Add(childRoot);
                }
                else if (type == typeof(Dictionary<string, object>))
                {
                    TreeViewItem childRoot;
                    // Every key containing "Server" gets the single "Server" resource text as its
                    // header, so several such keys produce identically labelled nodes.
                    if (kv.Key.Contains("Server"))
                    {
                        childRoot = new TreeViewItem() { Header = resourceManager.GetString("Server"), IsExpanded = false };
                    }
                    else
                    {
                        childRoot = new TreeViewItem() { Header = resourceManager.GetString(kv.Key), IsExpanded = false };
                    }

                    CreateTreeView(childRoot, (Dictionary<string, object>)kv.Value, false);

                    root.Items.Add(childRoot);
                }
                else if (type == typeof(List<CertificateWarning>))
                {
                    List<CertificateWarning> certificateWarnings = (List<CertificateWarning>)kv.Value;

                    TreeViewItem childRoot = new TreeViewItem() { Header = resourceManager.GetString(kv.Key), IsExpanded = isExpanded };

                    // An empty warning, address or error list shows a "None" child rather than an
                    // empty node.
                    if (certificateWarnings.Count == 0)
                    {
                        childRoot.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = isExpanded });
                    }

                    foreach (var warning in certificateWarnings)
                    {
                        childRoot.Items.Add(new TreeViewItem() { Header = warning.ToString(), IsExpanded = false });
                    }

                    root.Items.Add(childRoot);
                }
                else if (type == typeof(System.Net.IPAddress[]))
                {
                    System.Net.IPAddress[] ipAddresses = (System.Net.IPAddress[])kv.Value;

                    TreeViewItem childRoot = new TreeViewItem() { Header = resourceManager.GetString(kv.Key), IsExpanded = false };

                    if (ipAddresses.Length == 0)
                    {
                        childRoot.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = isExpanded });
                    }

                    foreach (var ipAddress in ipAddresses)
                    {
                        childRoot.Items.Add(new TreeViewItem() { Header = ipAddress.ToString(), IsExpanded = false });
                    }

                    root.Items.Add(childRoot);
                }
                else if (type == typeof(List<Tuple<DateTime, Exception>>))
                {
                    List<Tuple<DateTime, Exception>> lastDiagnoseErrors = (List<Tuple<DateTime, Exception>>)kv.Value;

                    TreeViewItem childRoot = new TreeViewItem() { Header = resourceManager.GetString(kv.Key), IsExpanded = isExpanded };

                    if (lastDiagnoseErrors.Count == 0)
                    {
                        childRoot.Items.Add(new TreeViewItem() { Header = "None", IsExpanded = isExpanded });
                    }

                    foreach (var error in lastDiagnoseErrors)
                    {
                        // Each error reads as its round-trip ("o") ISO 8601 timestamp, then " | ",
                        // then the exception's ToString text, which includes its type and message.
                        childRoot.Items.Add(new TreeViewItem() { Header = $@"{ error.Item1.ToString("o") } | { error.Item2 }", IsExpanded = false });
                    }

                    root.Items.Add(childRoot);
                }
                else
                {
                    // Scalars and unrecognised types become a single leaf that uses the value's
                    // ToString.
                    root.Items.Add(new TreeViewItem() { Header = $"{ resourceManager.GetString(kv.Key) }: { kv.Value }", IsExpanded = isExpanded });
                }

            }
        }

        /// <summary>
        /// Stores a flat dictionary with the same four groups as the tree and shows the path
        /// returned by the store in a message box. The session list here takes every session in the
        /// container, each written as its id and status joined by a space.
        /// </summary>
        private void SaveDiagnosticInformation()
        {
            _diagnoseStore = new DefaultDiagnoseStore();

            Dictionary<string, object> diagnosticInformation = new Dictionary<string, object>
            {
                {"App Version", Assembly.GetAssembly(typeof(App)).GetName().Version.ToString() },
                {"Web Diagnose", webDiagnoseInformation },
                {"Desktop Diagnose",desktopDiagnoseInformation },
                {"Session IDs", _modelContainer.Sessions.Select(x=>(x.Id.ToString() + " " +x.Status.ToString())).ToList()}
            };

            string file = _diagnoseStore.Store(diagnosticInformation);

            MessageBox.Show("De diagnose informatie is opgeslagen als : " + file, "ZORG-ID", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// When an update is flagged, passes the download link to explorer as its argument;
        /// otherwise only a confirmation box appears.
        /// </summary>
        private void OpenDownloadLink()
        {
            var versionInfo = _modelContainer.VersionInfo;

            if (versionInfo.UpdateAvailable)
            {
                System.Diagnostics.Process.Start("explorer", versionInfo.DownloadLink);
            }
            else
            {
                MessageBox.Show("Applicatie is up-to-date!");
            }
        }

        public DelegateCommand<string> SaveCommand { get; }
        public DelegateCommand<string> UpdateCommand { get; }
        public TreeViewItem WebDiagnoseTreeViewItem { get; set; }
        public TreeViewItem DesktopDiagnoseTreeViewItem { get; set; }
        public TreeViewItem AppVersionTreeViewItem { get; set; }
        public TreeViewItem SessionIDsTreeViewItem { get; set; }
        /// <summary>
        /// Evaluated on each read and raises no change notification, so the view shows VersionInfo
        /// as it was when the binding last read it; Hidden keeps the link's layout space.
        /// </summary>
        public Visibility ShowUpdateLink
        {
            get
            {
                if (_modelContainer.VersionInfo.UpdateAvailable == false)
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }
    }
}
