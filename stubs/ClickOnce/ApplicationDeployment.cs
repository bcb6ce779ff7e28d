// Stand-in for ClickOnce's System.Deployment.Application, which Mono lacks (its System.Deployment.dll
// is an empty shell). Compiled into Watchdog.exe. The deployment is the manifest Watchdog.application
// beside Watchdog.exe; an update downloads the manifest at its codebase over the local one.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        private static readonly string ManifestPath = Path.Combine(Path.GetDirectoryName(typeof(ApplicationDeployment).Assembly.Location), "Watchdog.application");
        private static readonly XNamespace AsmV1 = "urn:schemas-microsoft-com:asm.v1";
        private static readonly XNamespace AsmV2 = "urn:schemas-microsoft-com:asm.v2";

        public static bool IsNetworkDeployed => File.Exists(ManifestPath);

        /// <summary>
        /// This stub always returns an instance, whereas ClickOnce's CurrentDeployment throws
        /// InvalidDeploymentException when the application is not network deployed.
        /// </summary>
        public static ApplicationDeployment CurrentDeployment { get; } = new ApplicationDeployment();

        /// <summary>
        /// This stub reads the manifest again on each call, so the new version shows right after an
        /// update, unlike ClickOnce, whose CurrentVersion keeps the running version until restart.
        /// </summary>
        public Version CurrentVersion => new Version(ManifestValue(AsmV1 + "assemblyIdentity", "version"));

        public Uri UpdateLocation => new Uri(ManifestValue(AsmV2 + "deploymentProvider", "codebase"));

        private static string ManifestValue(XName element, string attribute)
        {
            return XDocument.Load(ManifestPath).Descendants(element).First().Attribute(attribute).Value;
        }

        public event AsyncCompletedEventHandler UpdateCompleted;

        public event DeploymentProgressChangedEventHandler UpdateProgressChanged;

        public void UpdateAsync()
        {
            new Thread(() =>
            {
                Exception error = null;
                try
                {
                    var data = new WebClient().DownloadData(UpdateLocation);
                    UpdateProgressChanged?.Invoke(this, new DeploymentProgressChangedEventArgs(100, DeploymentProgressState.DownloadingDeploymentInformation, data.Length, data.Length));
                    File.WriteAllBytes(ManifestPath, data);
                }
                catch (Exception e)
                {
                    error = e;
                }

                UpdateCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, false, null));
            }).Start();
        }
    }

    public enum DeploymentProgressState
    {
        DownloadingDeploymentInformation,
        DownloadingApplicationInformation,
        DownloadingApplicationFiles
    }

    public delegate void DeploymentProgressChangedEventHandler(object sender, DeploymentProgressChangedEventArgs e);

    public class DeploymentProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal DeploymentProgressChangedEventArgs(int progressPercentage, DeploymentProgressState state, long bytesCompleted, long bytesTotal)
            : base(progressPercentage, null)
        {
            State = state;
            BytesCompleted = bytesCompleted;
            BytesTotal = bytesTotal;
        }

        public DeploymentProgressState State { get; }

        public long BytesCompleted { get; }

        public long BytesTotal { get; }
    }

    public class CheckForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal CheckForUpdateCompletedEventArgs(bool updateAvailable, Version availableVersion)
            : base(null, false, null)
        {
            UpdateAvailable = updateAvailable;
            AvailableVersion = availableVersion;
        }

        public bool UpdateAvailable { get; }

        public Version AvailableVersion { get; }
    }
}
