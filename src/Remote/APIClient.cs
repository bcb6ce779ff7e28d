/*
 * Sends kiosk API requests through a RestSharp client and fails over between several base
 * addresses. The address list is built lazily: entries from the KioskApiUrls setting come first,
 * then built-in entries not already present. AddHeader adds authentication, the kiosk id, local
 * time, an optional RSA signature of the body and shared expiring headers. GetResponse treats the
 * listed status codes as a sign that the server answered. It retries once with a refreshed short
 * token on 401 and stores a new X-Token from responses. On failure it marks the address
 * unreachable and rotates to the next one, retrying across the list only until one address has
 * answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Garvifen.BusinessObjects;
using log4net;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses.Client;
using RestSharp;
using Utilities.DataStructures;

namespace Garvifen.Terminal.Watchdog.Remote
{
    public partial class APIClient
    {
        #region === Log ===

        private readonly ILog Log = LogManager.GetLogger("APIClient");

        #endregion

        /// <summary>
        /// Relative paths, resolved against whichever base address is current.
        /// </summary>
        public const string GetWatchDogCommandsToExecute = "/v1.0/Kiosk/WatchDog/Command/GetWatchDogCommandsToExecute";
        public const string GetWatchDogCommandToExecute = "/v1.0/Kiosk/WatchDog/Command/GetWatchDogCommandToExecute";
        public const string GetWatchDogCommandsCountToExecute = "/v1.0/Kiosk/WatchDog/Command/GetWatchDogCommandsCountToExecute";
        public const string SetWatchDogCommandStatus = "/v1.0/Kiosk/WatchDog/Command/SetWatchDogCommandStatus";
        public const string SaveWatchDogCommandLogs = "/v1.0/Kiosk/WatchDog/Command/SaveWatchDogCommandLogs";
        public const string SendWatchDogInfo = "/v1.0/Kiosk/WatchDog/Info/SendWatchDogInfo";
        public const string GetShortToken = "/v1.0/Kiosk/Auth/GetShortToken";

        private Address[] _addresses = null;
        /// <summary>
        /// Built on first use and rebuilt only while the cached array is null or empty. Once it
        /// holds entries, changes to KioskApiUrls later in the process are not seen.
        /// </summary>
        private Address[] Addresses
        {
            get
            {
                if(_addresses?.Length > 0)
                    return _addresses;

                _addresses = GetAddresses(AddressesURL);

                return _addresses;
            }
        }

        /// <summary>
        /// Built-in addresses merged after the configured ones. APIService also passes the first
        /// entry as the constructor's fallback uri.
        /// </summary>
        public static string[] AddressesURL =
        {
            "https://api.paygate.example:8443/api/",
            "http://api.paygate.example:8088/api",

            "https://api.kioskhub.example:8443/api",
            "http://api.kioskhub.example:8088/api",

            "http://203.0.113.10:8088/api",
            
            "https://api1.kioskhub.example:9143/api",
            "http://api1.kioskhub.example:9180/api",

            "https://api2.kioskhub.example:9243/api",
        };

        /// <summary>
        /// Union keeps the configured entries in order, then appends built-in entries not already
        /// present, comparing exact strings. For example, config "A;B" with built-in "B","C" gives
        /// A,B,C, but an entry ending in "/api/" and one ending in "/api" are both kept. A
        /// malformed entry makes new Uri throw, so the whole list fails to build.
        /// </summary>
        private static Address[] GetAddresses(string[] addressesURL)
        {
            addressesURL = GetConfigAddresses().Union(addressesURL).ToArray();
            Address[] res = new Address[addressesURL.Length];
            for (int i = 0; i < addressesURL.Length; i++)
            {
                res[i] = new Address(new Uri(addressesURL[i]));
            }
            return res;
        }

        private static IEnumerable<string> GetConfigAddresses()
        {
            // RemoveEmptyEntries drops the empty piece after a trailing semicolon. A null setting
            // yields an empty list, leaving only the built-in addresses.
            return Main.Default.KioskApiUrls?.Split(new[] { ';' },StringSplitOptions.RemoveEmptyEntries)?.ToList() ?? new List<string>();
        }

        private const string AuthHeaderName = "City24Auth";
        private const string XTokenName = "X-Token";

        /// <summary>
        /// Reads and writes the XToken setting directly. The setter skips the assignment when the
        /// value is unchanged.
        /// </summary>
        private string XToken
        {
            get => Main.Default.XToken;
            set
            {
                if (Main.Default.XToken == value)
                    return;

                Main.Default.XToken = value;
            }
        }


        /// <summary>
        /// -1 means no address is selected. The setter also repoints the client, but during the
        /// constructor _client is still null, so only the index changes there.
        /// </summary>
        private int _currentAddressIdx = -1;
        private int CurrentAddressIdx
        {
            get => _currentAddressIdx;
            set
            {
                _currentAddressIdx = value;
                if(_client!=null)
                    _client.BaseUrl = Addresses[value].Uri;
            }
        }

        /// <summary>
        /// Time of the last response whose status is in SuccessStatusCodes. ChangeActiveAddress
        /// measures ConnectAfter delays from this time.
        /// </summary>
        public DateTime LastOnline { get; private set; }

        private readonly ConcurrentItem<ShortToken> _shortToken;
        private readonly IRestClient _client;
        private readonly X509Certificate2 _certificate;
        private readonly string _kioskId;

        /// <summary>
        /// Includes 3xx, 401 and 400 because any of them shows the server answered. These codes do
        /// not cause failover, and 401 gets its own single retry.
        /// </summary>
        private static readonly List<HttpStatusCode> SuccessStatusCodes = new List<HttpStatusCode>()
        {
            //SUCCESS
            HttpStatusCode.OK,
            HttpStatusCode.Created,
            HttpStatusCode.Accepted,
            HttpStatusCode.NoContent,
            HttpStatusCode.PartialContent,

            // WARNING
            HttpStatusCode.MultipleChoices,
            HttpStatusCode.MovedPermanently,
            HttpStatusCode.Found,
            HttpStatusCode.NotModified,

            // ERROR
            HttpStatusCode.Unauthorized,
            HttpStatusCode.BadRequest,
        };

        /// <summary>
        /// _firstTryCount counts failed attempts during the initial sweep. _tryAllAddresses is
        /// cleared by the first answered request, and from then on a failure rotates the address
        /// without retrying the request.
        /// </summary>
        private int _firstTryCount;
        private bool _tryAllAddresses = true;

        /// <summary>
        /// Static, so every instance adds the same current header values to each request.
        /// </summary>
        private static readonly ExpirationList<KeyValuePair<string, string>> Headers = new ExpirationList<KeyValuePair<string, string>>();
        
        public APIClient(IRestClient client, string uri, int kioskId, X509Certificate2 certificate)
        {
            // Picks the first address whose reachability is unknown or true. If every known
            // address is unreachable it falls back to index 0, and it stays at -1 only when the
            // list is empty.
            CurrentAddressIdx = Array.FindIndex(Addresses, a => a.Reachable == null || a.Reachable.Value);
            // Если все адреса недоступны
            if (CurrentAddressIdx == -1 && Addresses.Any())
                CurrentAddressIdx = 0;

            _kioskId = kioskId.ToString();
            _certificate = certificate;

            _client = client;
            // BaseUrl is set explicitly because the CurrentAddressIdx setter ran before _client
            // was assigned. The uri argument is used only when there are no addresses.
            _client.BaseUrl = new Uri(CurrentAddressIdx == -1 ? uri : Addresses[CurrentAddressIdx].Uri.AbsoluteUri);

            Log.Info($"Current Kiosk.Api URL: {_client.BaseUrl}");
            
            // Holds the short token created by GetToken. AddHeader reads it through Get, and
            // OnUnauthorizedHandler renews it through RefreshThisValue.
            _shortToken = new ConcurrentItem<ShortToken>(GetToken);
        }

        /// <summary>
        /// Anonymous requests skip the auth header. When isSign is set and a certificate exists,
        /// the request must already have a body parameter, or First throws. Shared headers are
        /// added before additionalHeaders.
        /// </summary>
        private void AddHeader(IRestRequest request, Dictionary<string, string> additionalHeaders = null, bool isSign = true, bool isAnonymous = false)
        {
            if (!isAnonymous)
                request.AddHeader(AuthHeaderName, _shortToken.Get()?.AccessToken.ToString());
            request.AddHeader("KioskId", _kioskId);
            // Local time as fourteen digits, year through seconds, with no time zone.
            request.AddHeader("KioskLocalDate", DateTime.Now.ToString("yyyyMMddHHmmss"));

            
            if (isSign && _certificate != null)
                request.AddHeader("Sign", Sign(request.Parameters.First(x => x.Type == ParameterType.RequestBody).Value.ToString(), _certificate));

            if (Headers.Any())
            {
                foreach (var header in Headers.GetValues())
                    request.AddHeader(header.Key, header.Value);
            }

            if (additionalHeaders == null)
                return;

            foreach (var header in additionalHeaders)
                request.AddHeader(header.Key, header.Value);
        }

        /// <summary>
        /// Signs the UTF-8 bytes of the body with SHA-1 and the certificate's private key and
        /// returns Base64. The cast requires that key to be an RSACryptoServiceProvider.
        /// </summary>
        private string Sign(string request, X509Certificate2 certificate)
        {
            return Convert.ToBase64String(((RSACryptoServiceProvider)certificate.PrivateKey).SignData(Encoding.UTF8.GetBytes(request), new SHA1CryptoServiceProvider()));
        }
        /// <summary>
        /// Example with three addresses during the first sweep: address 0 returns status 0, which
        /// is not in the list. OnErrorHandler marks it unreachable and moves to 1, and because
        /// _firstTryCount=1&lt;3 the request is sent again. If address 1 returns 200, it is kept as
        /// reachable, _tryAllAddresses becomes false and the response is returned. If every attempt
        /// fails, the last failed response is returned. Exceptions rotate the address and are
        /// rethrown.
        /// </summary>
        private IRestResponse<T> GetResponse<T>(Func<IRestRequest, IRestResponse<T>> action, IRestRequest request, bool repeated = false)
        {
            IRestResponse<T> response;

            try
            {
                response = action.Invoke(request);

                if (SuccessStatusCodes.Contains(response.StatusCode))
                {

                    // The repeated flag limits this to one retry with a refreshed token. A second
                    // 401 is returned like any other listed status.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && !repeated)
                    {
                        OnUnauthorizedHandler(request);
                        return GetResponse(action, request, true);
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        OnBadRequestHandler(response);
                    }

                    // Reaching this point means the server answered, which ends the first-sweep
                    // retry mode.
                    ChangeCurrentAddressStatus();

                    var xToken = response?.Headers?.SingleOrDefault(x => x.Name == XTokenName)?.Value?.ToString();
                    if (!string.IsNullOrEmpty(xToken) && xToken != XToken)
                        XToken = xToken;

                    LastOnline = DateTime.Now;

                    return response;
                }

                OnErrorHandler();

                // Retries happen only during the first sweep. The prefix increment counts this
                // failure before comparing with the address count.
                if (_tryAllAddresses && ++_firstTryCount < Addresses.Length)
                    return GetResponse(action, request);
            }
            catch (Exception)
            {
                OnErrorHandler();
                throw;
            }
            return response;
        }

        /// <summary>
        /// Same flow as the generic overload, for responses without a typed body.
        /// </summary>
        private IRestResponse GetResponse(Func<IRestRequest, IRestResponse> action, IRestRequest request, bool repeated = false)
        {
            IRestResponse response;

            try
            {
                response = action.Invoke(request);

                if (SuccessStatusCodes.Contains(response.StatusCode))
                {

                    if (response.StatusCode == HttpStatusCode.Unauthorized && !repeated)
                    {
                        OnUnauthorizedHandler(request);
                        return GetResponse(action, request, true);
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        OnBadRequestHandler(response);
                    }

                    ChangeCurrentAddressStatus();

                    var xToken = response?.Headers?.SingleOrDefault(x => x.Name == XTokenName)?.Value?.ToString();
                    if (!string.IsNullOrEmpty(xToken) && xToken != XToken)
                        XToken = xToken;

                    LastOnline = DateTime.Now;

                    return response;
                }

                OnErrorHandler();

                if (_tryAllAddresses && ++_firstTryCount < Addresses.Length)
                    return GetResponse(action, request);
            }
            catch (Exception)
            {
                OnErrorHandler();
                throw;
            }
            return response;
        }

        /// <summary>
        /// Moves to the next address, wrapping from the last to 0. It skips, by recursion, any
        /// address whose ConnectAfter minutes since LastOnline have not yet passed. For example,
        /// with ConnectAfter 10, LastOnline 12:00 and now 12:05, that address is skipped. Nothing
        /// changes while the index is -1 or there is only one address.
        /// </summary>
        private void ChangeActiveAddress()
        {
            if (CurrentAddressIdx != -1 && Addresses.Length > 1)
            {
                if (CurrentAddressIdx < Addresses.Length - 1)
                {
                    CurrentAddressIdx++;
                }
                else
                {
                    CurrentAddressIdx = 0;
                }

                var address = Addresses[CurrentAddressIdx];

                if ((address.ConnectAfter != null && address.ConnectAfter > 0) &&
                    (DateTime.Now <= LastOnline.AddMinutes(address.ConnectAfter.Value)))
                {
                    ChangeActiveAddress();
                    return;
                }

                if (_client != null)
                    _client.BaseUrl = address.Uri;
            }

            Log.Info($"Kiosk.Api url was changed. Current Kiosk.Api URL: {_client?.BaseUrl}");
        }
        
        /// <summary>
        /// A success clears _tryAllAddresses. Reachable is written only when it actually changes,
        /// or when a failure is the first result seen. Traces: null+success stays null,
        /// null+failure becomes false, false+success becomes true.
        /// </summary>
        private void ChangeCurrentAddressStatus(bool isReachable = true)
        {
            if (isReachable)
                _tryAllAddresses = false;

            if (CurrentAddressIdx != -1)
            {
                Address address = Addresses[CurrentAddressIdx];

                if ((address.Reachable != null && address.Reachable.Value != isReachable) ||
                    (!isReachable && address.Reachable == null))
                {
                    address.Reachable = isReachable;
                }
            }
        }

        /// <summary>
        /// The address is marked unreachable before rotating, so the constructor's reachability
        /// check of the next client instance skips it.
        /// </summary>
        private void OnErrorHandler()
        {
            ChangeCurrentAddressStatus(false);
            ChangeActiveAddress();
        }

        /// <summary>
        /// The parsed error is not kept and parse failures are ignored, so the 400 response reaches
        /// the caller unchanged.
        /// </summary>
        private void OnBadRequestHandler(IRestResponse response)
        {
            try
            {
                JsonConvert.DeserializeObject<ErrorResponse>(response?.Content);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The current token is passed to RefreshThisValue before the new one is read. The old auth
        /// header is removed before the new one is added, so the retried request carries a single
        /// value.
        /// </summary>
        private void OnUnauthorizedHandler(IRestRequest request)
        {
            Log.Info("Имеющейся токен невалидный. Получение нового токена для терминала..");
            _shortToken.RefreshThisValue(_shortToken.Get());
            request.Parameters.RemoveAll(x => x.Name == AuthHeaderName);
            request.AddHeader(AuthHeaderName, _shortToken.Get()?.AccessToken.ToString());
        }
    }
}
