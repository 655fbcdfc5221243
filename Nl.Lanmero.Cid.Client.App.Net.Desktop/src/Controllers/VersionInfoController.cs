/*
 * Decides whether a newer desktop release exists by comparing the running assembly's product
 * version with one fetched from a web service, and records the result and download link in the
 * shared VersionInfo model. The check runs once from the constructor, which blocks until the
 * request finishes or fails. It runs again whenever a secure element is inserted or diagnostic
 * information is retrieved.
 */
using Newtonsoft.Json;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using CommonServiceLocator;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class VersionInfoController : IVersionInfoController
    {
        public VersionInfoController()
        {
            CommonServiceLocator.ServiceLocator.Current.GetInstance<ISecureElementController>().SecureElementInserted += _secureElementController_SecureElementInserted;
            CommonServiceLocator.ServiceLocator.Current.GetInstance<IDiagnoseController>().DiagnoseInformationRetrieved += _diagnoseController_DiagnoseInformationRetrieved;
            CheckLatestVersion();
        }

        void _secureElementController_SecureElementInserted(object sender, SecureElementInsertedEventArgs args)
        {
            CheckLatestVersion();
        }

        void _diagnoseController_DiagnoseInformationRetrieved(object sender, DiagnoseInformationRetrievedEventArgs args)
        {
            CheckLatestVersion();
        }

        public void CheckLatestVersion()
        {
            VersionInfo versionInfo = ServiceLocator.Current.GetInstance<IModelContainer>().VersionInfo;
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            int majorBuild = fileVersionInfo.ProductMajorPart;
            int minBuild = fileVersionInfo.ProductMinorPart;
            int version = fileVersionInfo.ProductBuildPart;
            try
            {
                ApplicationConfiguration applicationConfiguration = new ApplicationConfiguration();
                // Only the host of PublicInfoUri is kept; the scheme and path are replaced by a
                // fixed HTTPS path.
                string host = new Uri(applicationConfiguration.PublicInfoUri).Host.ToLower().Trim();
                WebRequest request = WebRequest.Create(string.Format("https://"+host+"/system-rest/v1/info/app-version?s={0}&p={1}", "CyroRoDesktop", "Windows"));
                using WebResponse response = request.GetResponse();
                Stream responseDataStream = response.GetResponseStream();
                using StreamReader reader = new StreamReader(responseDataStream);
                var responseText = reader.ReadToEnd();
                dynamic json = JsonConvert.DeserializeObject(responseText);
                // The link is stored before the version is parsed, so it is kept even when parsing
                // then fails.
                versionInfo.DownloadLink = json.link;
                string[] versionParts = ((string)json.version).Split('.');
                int newMajorBuild = int.Parse(versionParts[0]);
                int newMinBuild = int.Parse(versionParts[1]);
                int newVersion = int.Parse(versionParts[2]);
                // The parts are compared in order and the first one that differs decides. Running
                // 2.3.10 against a published 2.4.0 gives equal majors, then 4 > 3, so an update is
                // available; against 2.3.9 it is not.
                if (newMajorBuild != majorBuild)
                    versionInfo.UpdateAvailable = (newMajorBuild > majorBuild);
                else if (newMinBuild != minBuild)
                    versionInfo.UpdateAvailable = (newMinBuild > minBuild);
                else if (newVersion != version)
                    versionInfo.UpdateAvailable = (newVersion > version);
                else 
                    versionInfo.UpdateAvailable = false;
            }
            catch
            {
                // Any failure, such as a network error, an unparsable part or fewer than three
                // parts, reports no update.
                versionInfo.UpdateAvailable = false;
            }
        }
    }
}
