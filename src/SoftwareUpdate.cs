/*
 * Checks a ClickOnce deployment for a different build and installs it, blocking the caller until
 * the outcome is known. UpdateApplication downloads the manifest at the deployment's update
 * location and reads its assembly version. When that version differs from the running one, it
 * calls BeginUpdate, which starts ClickOnce's asynchronous update. The static UpdateEvent joins
 * the two threads: it is reset before the check and set by each finishing path (no update, check
 * failure, start failure and every outcome of AdUpdateCompleted), so the final WaitOne releases
 * the caller. The progress handlers only log, using _updateProgressPercentage to skip repeated
 * percentages.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Deployment.Application;
using log4net;

namespace Garvifen.Terminal.Watchdog
{
    public class SoftwareUpdate
    {
        private static readonly ILog Logger = LogManager.GetLogger("SoftwareUpdate");
        /// <summary>
        /// Starts at -1, below any real percentage, so the first progress event, even at 0%, is
        /// logged; it is reset to -1 before each download.
        /// </summary>
        private int _updateProgressPercentage = -1;
        private string _availableVersion = string.Empty;
        /// <summary>
        /// Created signaled, so a call made outside a network deployment passes WaitOne without
        /// blocking; being static, it is shared by every instance.
        /// </summary>
        private static readonly ManualResetEvent UpdateEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set only by a successful AdUpdateCompleted; it tells UpdateApplication whether a started
        /// update finished.
        /// </summary>
        private bool _updateCompletedSuccessfully;

        /// <summary>
        /// Вызов выполнения обновления.
        /// </summary>
        /// <param name="hasUpdate">Установлено ли обновление</param>
        /// <returns>Признак успешности обновления</returns>
        public bool UpdateApplication(out bool hasUpdate)
        {
            // The result is false when the app is not network deployed or the check throws, and
            // true when the check finds no update. When an update was found, it is true only if
            // AdUpdateCompleted reported success.
            var result = false;
            hasUpdate = false;

            // Outside a ClickOnce deployment nothing is checked, hasUpdate stays false and the
            // method returns false.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                // Must happen before BeginUpdate so that the later WaitOne blocks until the
                // asynchronous update calls Set.
                UpdateEvent.Reset();

                var ad = ApplicationDeployment.CurrentDeployment;

                // Cleared here so that BeginUpdate's guard does not skip a new update.
                _inUpdateProcess = false;

                // Окрема перевірка наявності оновлень.
                // Якщо у нас погана інтрнет-лінія повідомлення про реальне неоновлення не буде перехоплено.
                try
                {
                    _updateProgressPercentage = -1;

                    var browserClient = new System.Net.WebClient();
                    browserClient.DownloadProgressChanged += AdCheckForUpdateProgressChanged;

                    Logger.Info("Завантаження Application manifest...");
                    string manifestData = browserClient.DownloadString(ad.UpdateLocation);
                    Logger.Info("Завантаження Application manifest завершено.");

                    // Text before the first '<' is cut off first, because XDocument.Parse rejects
                    // content ahead of the XML.
                    XDocument data = XDocument.Parse(RemoveBOM(manifestData));

                    XNamespace nameSpace = "urn:schemas-microsoft-com:asm.v1";
                    // The version comes from the first assemblyIdentity element in the asm.v1
                    // namespace; a missing element or attribute throws and ends in the catch
                    // below.
                    Version newVersion = new Version(data.Descendants(nameSpace + "assemblyIdentity")
                        .First().Attribute("version").Value);

                    if (newVersion != ApplicationDeployment.CurrentDeployment.CurrentVersion)
                    {
                        hasUpdate = true;
                        _availableVersion = newVersion.ToString();
                        Logger.Info($"Доступне оновлення Версія: {newVersion}. Встановлюємо оновлення...");
                        BeginUpdate();
                    }
                    else
                    {
                        Logger.Info("Оновлення відсутні.");
                        UpdateEvent.Set();
                    }

                    result = true;
                }
                catch (Exception e)
                {
                    // The message goes to Info and the full exception to Error; result stays false
                    // and hasUpdate is left unchanged.
                    Logger.Info("Не вдалося перевірити оновлення. " + e.Message);
                    Logger.Error(e);
                    UpdateEvent.Set();
                }
            }

            // Blocks until one of the Set calls; for a started update that is AdUpdateCompleted,
            // raised after UpdateAsync finishes.
            UpdateEvent.WaitOne();

            // A found update that was cancelled or failed overrides the true result set after the
            // check.
            if (hasUpdate && !_updateCompletedSuccessfully)
            {
                return false;
            }

            return result;
        }

        // Окрема функція для початку апдейта.
        bool _inUpdateProcess;
        private void BeginUpdate()
        {
            try
            {
                // Prevents subscribing the handlers and starting UpdateAsync a second time while
                // an update is running.
                if (_inUpdateProcess)
                    return;

                _inUpdateProcess = true;

                var ad = ApplicationDeployment.CurrentDeployment;
                ad.UpdateCompleted += AdUpdateCompleted;
                _updateProgressPercentage = -1;
                ad.UpdateProgressChanged += AdUpdateProgressChanged;

                ad.UpdateAsync();
            }
            catch
            {
                // Without this, a failure to start the update would leave UpdateEvent unset and
                // the caller blocked in WaitOne.
                UpdateEvent.Set();
                // ignored
            }
        }

        private void AdCheckForUpdateProgressChanged(
            object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            try
            {
                // Logs only when the percentage changes. Sizes are whole kilobytes by integer
                // division, e.g. 3500 bytes shows as 3K.
                if (e.ProgressPercentage != _updateProgressPercentage)
                {
                    // This event occurs in the context of this browser thread, but we're officially supposed to handle it
                    // in the update thread. It's just a progress indicator so there isn't any real problem except this
                    // output may show up at the wrong point in the sequence and make debugging confusing. Possibly
                    // we should arrange to capture this and output it later.
                    Logger.Info($"Завантаження: Application manifest. {e.BytesReceived / 1024:D}K з {e.TotalBytesToReceive / 1024:D}K завантажено.");
                    _updateProgressPercentage = e.ProgressPercentage;
                }
            }
            catch (Exception exp)
            {
                Logger.Error(exp);
                // ignore write exceptions
            }
        }

        /// <summary>
        /// Maps the deployment state to a label for progress lines; any state other than the two
        /// named ones is labelled as the deployment manifest.
        /// </summary>
        private string GetProgressString(DeploymentProgressState state)
        {
            if (state == DeploymentProgressState.DownloadingApplicationFiles)
            {
                return "Application files";
            }
            else if (state == DeploymentProgressState.DownloadingApplicationInformation)
            {
                return "Application manifest";
            }
            else
            {
                return "Deployment manifest";
            }
        }

        private void AdCheckForUpdateCompleted(
            object sender, CheckForUpdateCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Logger.Error("Помилка під час оновлення: " + e.Error.Message, e.Error);
                _inUpdateProcess = false;
                UpdateEvent.Set();
                return;
            }

            if (e.Cancelled)
            {
                Logger.Info("Оновлення скасоване");
                _inUpdateProcess = false;
                UpdateEvent.Set();
                return;
            }

            if (e.UpdateAvailable)
            {
                _availableVersion = e.AvailableVersion.ToString();
                Logger.Info($"Доступне оновлення Версія: {e.AvailableVersion}. Встановлюємо оновлення...");
                BeginUpdate();
            }
            else
            {
                Logger.Info("Оновлення відсутні.");
                UpdateEvent.Set();
            }
        }

        private void AdUpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cleared first so that a later UpdateApplication can start another update;
            // cancellation is checked before Error.
            _inUpdateProcess = false;

            if (e.Cancelled)
            {
                Logger.Info("Оновлення скасовано.");
                UpdateEvent.Set();
                return;
            }

            if (e.Error != null)
            {
                Logger.Error("Помилка під час оновлення: " + e.Error.Message, e.Error);
                UpdateEvent.Set();
                return;
            }

            Logger.Info("Оновлення встановленно успішно. Версія:" + _availableVersion);
            // Set before UpdateEvent, so UpdateApplication sees the flag once WaitOne returns.
            _updateCompletedSuccessfully = true;
            UpdateEvent.Set();
        }

        private void AdUpdateProgressChanged(object sender,
            DeploymentProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage != _updateProgressPercentage)
            {
                Logger.Info($"{GetProgressString(e.State)}: {e.BytesCompleted / 1024:D}K з {e.BytesTotal / 1024:D}K завантажено - {e.ProgressPercentage:D}%");
                _updateProgressPercentage = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Drops every character before the first '&lt;'; e.g. one leading byte-order mark gives
        /// position 1. A string that starts with '&lt;' or holds none is returned unchanged.
        /// </summary>
        private string RemoveBOM(string xml)
        {
            var position = xml.IndexOf('<');
            if (position > 0)
                xml = xml.Substring(position, xml.Length - position);
            return xml;
        }
    }
}
