/*
 * Request helpers of APIClient built on RestSharp: a GET, a JSON POST and a file POST. Each one
 * passes through AddHeader and GetResponse, which are defined elsewhere in the class. GetToken
 * asks for a short token anonymously and, on any exception, logs it and returns null.
 */
using System;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses.Client;
using Newtonsoft.Json;
using RestSharp;

namespace Garvifen.Terminal.Watchdog.Remote
{
    public partial class APIClient
    {
        public T Get<T>(string resource)
        {
            var request = new RestRequest(resource, Method.GET);
            // Post is the only call here that does not pass isSign: false.
            AddHeader(request, isSign: false);

            return GetResponse(_client.Execute<T>, request).Data;
        }

        public void Post(string resource, object body)
        {
            var request = new RestRequest(resource, Method.POST);
            // A RequestBody parameter named with the content type makes RestSharp send the
            // serialized text as the raw body.
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            AddHeader(request);

            GetResponse(_client.Execute, request);
        }

        public void PostFile(string resource, string fileName, byte[] data, Parameter parameter)
        {
            var request = new RestRequest(resource, Method.POST);
            // The bytes are sent as a multipart form field named file, under the file name given.
            request.AddFile("file", data, fileName);
            request.AddParameter(parameter);
            AddHeader(request, isSign: false);

            GetResponse(_client.Execute, request);
        }

        private ShortToken GetToken()
        {
            try
            {
                var request = new RestRequest(GetShortToken, Method.GET);
                AddHeader(request, isSign: false, isAnonymous: true);

                return GetResponse(_client.Execute<ShortToken>, request).Data;
            }
            catch (Exception e)
            {
                Log.Error($"Could not get a Kiosk.Api token: {e.Message}", e);
                // Callers get null, not an exception, when no token could be fetched.
                return null;
            }
        }
    }
}
