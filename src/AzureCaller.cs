/*
 * Sends GET requests to the relay service and returns the response body as text. The base address
 * comes from the BaseForAzure override or the built-in default. Before each request the default
 * headers are rebuilt from overrides whose names start with "AFH.Gov-". Any failure, including a
 * non-success status, is logged and returns null rather than an exception.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest
{
    internal class AzureCaller
    {
        private readonly HttpClient _httpClient;
        private readonly IHostLogging _hostLogging;
        private IApiControl _apiControl;

        internal AzureCaller(IHostLogging hostLogging, IApiControl apiControl)
        {
            _hostLogging = hostLogging;

            Utils.EnableBestTlsLevel();
            _httpClient = new HttpClient { BaseAddress = new System.Uri(apiControl.GetOverride("BaseForAzure") ?? CommonConstants.BaseForAzure) };
            _apiControl = apiControl;
        }

        internal async Task<string> DoHttpGet(string uri)
        {
            string result = null;

            try
            {
                SetHttpClientHeaders();
                // A non-success status throws HMRCRestException from ProcessHttpGetAsync; the
                // catch below logs it, so callers receive null.
                result = (await ProcessHttpGetAsync(uri).ConfigureAwait(false)).Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Replies carrying token data are logged as fixed text, so the token values
                // themselves are not written to the log.
                _hostLogging?.LogInfo("Azure", (result != null && result.Contains("||||")) ? "Token data received" : result);
            }
            catch (System.Exception ex)
            {
                _hostLogging?.LogError("Azure", "HttpGet failed", ex.Message);
            }

            return result;
        }

        private void SetHttpClientHeaders()
        {
            // Clearing first stops headers from an earlier call piling up; each override name,
            // prefix included, is used as the header name unchanged.
            _httpClient.DefaultRequestHeaders.Clear();

            foreach (KeyValuePair<string, string> kvp in _apiControl.GetOverridesWithPrefix("AFH.Gov-"))
            {
                _httpClient.DefaultRequestHeaders.Add(kvp.Key, kvp.Value);
            }
        }

        private async Task<HttpResponseMessage> ProcessHttpGetAsync(string requestUri)
        {
            var response = await _httpClient.GetAsync(requestUri).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                _hostLogging?.LogError("Azure", $"HttpGet({(int)response.StatusCode}={response.StatusCode})", content);

                throw new HMRCRestException(content)
                {
                    ResponseCode = (int)response.StatusCode,
                    ResponseContent = content,
                    ResponseIsLocal = false
                };
            }

            return response;
        }
    }
}
