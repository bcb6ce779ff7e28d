/*
 * Gives the watchdog typed calls for fetching commands, reporting their status and uploading logs
 * and status info. It creates its APIClient lazily from the terminal certificate and terminal id.
 * When that client cannot be created, every call returns null or does nothing instead of throwing.
 * Log data and info objects are archived with ArchiverSerializer before they are posted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvifen.BusinessObjects.WatchDog;
using RestSharp;
using Garvifen.BusinessObjects.Archiver;
using Garvifen.Terminal.Modules;

namespace Garvifen.Terminal.Watchdog.Remote
{
    public class APIService
    {
        /// <summary>
        /// Seconds, converted to milliseconds for RestSharp, so 10 becomes 10000.
        /// </summary>
        const int Timeout = 10; //sec 
        const int ReadWriteTimeout = 10; // sec

        private APIClient _client;
        /// <summary>
        /// A null result is not cached, so each access tries to create the client again until one
        /// creation succeeds.
        /// </summary>
        protected APIClient Client
        {
            get
            {
                if (_client != null)
                    return _client;

                _client = CreateAPIClient();

                return _client;
            }
        }

        /// <summary>
        /// Getting the list of watchdog commands to execute on terminal
        /// </summary>
        /// <returns></returns>
        public List<WatchDogCommand> GetWatchDogCommandsToExecute()
        {
            // With no certificate or terminal id, callers get null rather than an exception.
            if (Client == null)
                return null;

            return Client.Get<List<WatchDogCommand>>(APIClient.GetWatchDogCommandsToExecute);
        }

        /// <summary>
        /// Watchdog command to execute
        /// </summary>
        /// <returns></returns>
        public WatchDogCommand GetWatchDogCommandToExecute()
        {
            if (Client == null)
                return null;

            return Client.Get<WatchDogCommand>(APIClient.GetWatchDogCommandToExecute);
        }
        
        /// <summary>
        /// Check if there is any command to set
        /// </summary>
        /// <returns></returns>
        public WatchDogCommandCount GetWatchDogCommandsCountToExecute()
        {
            if (Client == null)
                return null;

            return Client.Get<WatchDogCommandCount>(APIClient.GetWatchDogCommandsCountToExecute);
        }

        /// <summary>
        /// Setting the executed watchdog command
        /// </summary>
        /// <param name="command"></param>
        public void SetWatchDogCommandStatus(WatchDogCommand command)
        {
            if (Client == null)
                return;

            Client.Post(APIClient.SetWatchDogCommandStatus, command );
        }

        /// <summary>
        /// Sending watchdog logs
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        public void SendLogs(long watchDogCommandId, string fileName, byte[] data)
        {
            if (Client == null)
                return;

            // The raw bytes are archived before upload. The command id goes in the query string,
            // not the body.
            var archive = ArchiverSerializer.ArchiveObject(data);
            Client.PostFile(APIClient.SaveWatchDogCommandLogs, fileName, archive, new Parameter("id", watchDogCommandId, ParameterType.QueryString));
        }
        
        /// <summary>
        /// Sending watchdog info
        /// </summary>
        /// <param name="info"></param>
        public void SendInfo(WatchDogInfo info)
        {
            if (Client == null)
                return;

            // The info object itself is archived, and the archive is the posted body.
            var archive = ArchiverSerializer.ArchiveObject(info);
            Client.Post(APIClient.SendWatchDogInfo, archive);
        }

        /// <summary>
        /// Needs both a certificate and a terminal id other than -1. Any exception, such as a
        /// failure reading the certificate, yields null and another attempt on the next access. The
        /// first built-in URL is passed only as a fallback for an empty address list.
        /// </summary>
        private APIClient CreateAPIClient()
        {
            try
            {
                var terminalCertificate = Certificates.GetTerminalCertificate();
                var terminalID = Certificates.GetTerminalID();

                if (terminalCertificate == null || terminalID == -1)
                    return null;

                var client = new RestClient
                {
                    Encoding = Encoding.UTF8,
                    Timeout = (int)TimeSpan.FromSeconds(Timeout).TotalMilliseconds,
                    ReadWriteTimeout = (int)TimeSpan.FromSeconds(ReadWriteTimeout).TotalMilliseconds
                };

                return new APIClient(client, APIClient.AddressesURL.First(), terminalID, terminalCertificate);
            }
            catch (Exception)
            {

            }

            return null;
        }
    }
}
