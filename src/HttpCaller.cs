/*
 * Sends authenticated GET and POST requests to the VAT service and turns each outcome into an
 * IResult. Each call first gets a bearer token through SecurityHelpers, then rewrites the default
 * headers on the one HttpClient held by the instance and sends the request. A success response is
 * parsed; a failure status throws an HMRCRestException, which is converted into a failed result.
 * Both paths take their ResponseType from one status-code mapping that also reads any JSON error
 * body. The base address is fixed at construction from the API control overrides, so changing
 * those overrides later does not move an existing caller.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest
{
    internal class HttpCaller
    {
        /// <summary>
        /// One client per caller. Its default headers are rewritten before every request, so at any
        /// time they belong to the most recent call made through this instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IHostStorage _hostStorage;
        private readonly IHostLogging _hostLogging;
        private IApiControl _apiControl;

        internal HttpCaller(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            _hostStorage = hostStorage;
            _hostLogging = hostLogging;
            // Widens the process-wide TLS setting before the client is created and before any
            // request is sent.
            Utils.EnableBestTlsLevel();
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri(Utils.GetBaseUri(apiControl)),
            };
            _apiControl = apiControl;
        }

        internal async Task<IResult> DoHttpGet(string usage, string identity, string uri, string mediaType, string scenario)
        {
            IResult returned = null;

            try
            {
                // For a missing token, or one that needs reauthentication, this throws an
                // HMRCRestException with ResponseIsLocal set. The first catch turns that into a
                // 401 NeedsAuthorisation result without sending any request.
                var accessToken = SecurityHelpers.RetrieveAccessTokenWithAutoRefresh(usage, identity, _hostStorage, _hostLogging, _apiControl);
                SetHttpClientHeaders(accessToken, mediaType, scenario);
                // A non-success status throws here instead of returning. ParseResponse therefore
                // only sees 2xx responses, and the result it builds has Success true.
                var response = await ProcessHttpGetAsync(uri, scenario);
                returned = ParseResponse(response);
                _hostLogging?.LogInfo(scenario ?? "unknown", $"HttpGet({(int)response.StatusCode}={response.StatusCode})\r\n{returned.Message}");
            }
            catch (HMRCRestException rex)
            {
                return FormatExceptionToIResult(rex);
            }
            catch (AggregateException agEx)
            {
                // Any inner exception that is not an HMRCRestException reaches the formatter with
                // its message.
                return FormatExceptionToIResult(agEx.InnerExceptions[0] as HMRCRestException ?? new HMRCRestException(agEx.InnerExceptions[0].Message));
            }
            return returned;
        }

        internal async Task<IResult> DoHttpPost(string usage, string identity, string uri, string mediaType, string scenario, string content)
        {
            IResult returned;

            try
            {
                // Follows the same token, header, send and parse order as DoHttpGet. The headers
                // must be set before the send because they live on the shared client, not on the
                // request.
                var accessToken = SecurityHelpers.RetrieveAccessTokenWithAutoRefresh(usage, identity, _hostStorage, _hostLogging, _apiControl);
                SetHttpClientHeaders(accessToken, mediaType, scenario);
                var response = await ProcessHttpPostAsync(uri, scenario, content);
                returned = ParseResponse(response);
                _hostLogging?.LogInfo(scenario ?? "unknown", $"HttpPost({(int)response.StatusCode}={response.StatusCode})\r\n{returned.Message}");
            }
            catch (HMRCRestException rex)
            {
                return FormatExceptionToIResult(rex);
            }
            catch (AggregateException agEx)
            {
                return FormatExceptionToIResult(agEx.InnerExceptions[0] as HMRCRestException ?? new HMRCRestException(agEx.InnerExceptions[0].Message));
            }
            return returned;
        }

        /// <summary>
        /// Builds the headers for the next request from scratch: the accept type, the bearer token,
        /// every override whose key starts with "AFH.Gov-", an optional Gov-Test-Scenario, and the
        /// fixed connection method. Clearing first stops headers from an earlier call, such as a
        /// test scenario, from carrying into this one.
        /// </summary>
        private void SetHttpClientHeaders(string accessToken, string mediaType, string scenario)
        {
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // Set any "AFH.Gov-" prefixed headers
            foreach (var p in _apiControl.GetOverridesWithPrefix("AFH.Gov-"))
            {
                // Dropping the first four characters removes "AFH.". An override keyed "AFH.Gov-X"
                // is therefore sent as header "Gov-X" with the override's value.
                _httpClient.DefaultRequestHeaders.Add(p.Key.Substring(4), p.Value);
                _hostLogging?.LogInfo(scenario ?? "unknown", p.Key + "=" + p.Value);
            }

            // Set any Scenario header
            if (!string.IsNullOrEmpty(scenario))
            {
                // The override key is "ScenarioFor" joined with the scenario name. A scenario
                // named "Obligations" would look up "ScenarioForObligations".
                var scenarioKey = "ScenarioFor" + scenario;
                var scenarioValue = _apiControl.GetOverride(scenarioKey);
                if (!string.IsNullOrEmpty(scenarioValue))
                {
                    _hostLogging?.LogInfo(scenario, "Gov-Test-Scenario=" + scenarioValue);
                    _httpClient.DefaultRequestHeaders.Add("Gov-Test-Scenario", scenarioValue);
                }
            }

            // Set required Gov-Client-Connection-Method
            _httpClient.DefaultRequestHeaders.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
        }

        private async Task<HttpResponseMessage> ProcessHttpGetAsync(string requestUri, string scenario)
        {
            // The relative request URI is resolved against the BaseAddress set in the constructor.
            var response = await _httpClient.GetAsync(requestUri);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read before throwing so it can travel in the exception.
                // FormatExceptionToIResult later parses it as JSON and passes it on as ExtraData.
                var returned = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                _hostLogging?.LogError(scenario ?? "unknown", $"HttpGet({(int)response.StatusCode}={response.StatusCode})", returned);
                // The body becomes both the exception message and ResponseContent. ResponseIsLocal
                // false marks it as coming from the server, unlike the exceptions thrown in
                // SecurityHelpers.
                throw new HMRCRestException(returned)
                {
                    ResponseCode = (int)response.StatusCode,
                    ResponseContent = returned,
                    ResponseIsLocal = false,
                };
            }
            return response;
        }

        private async Task<HttpResponseMessage> ProcessHttpPostAsync(string requestUri, string scenario, string content)
        {
            // The body is encoded as ASCII. The next line replaces the content type so it reads
            // "application/json" with no charset parameter.
            var sendContent = new StringContent(content, System.Text.Encoding.ASCII);
            sendContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var response = await _httpClient.PostAsync(requestUri, sendContent);
            if (!response.IsSuccessStatusCode)
            {
                var returned = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                _hostLogging?.LogError(scenario ?? "unknown", $"HttpPost({response.StatusCode})", returned);
                throw new HMRCRestException(returned)
                {
                    ResponseCode = (int)response.StatusCode,
                    ResponseContent = returned,
                    ResponseIsLocal = false,
                };
            }
            return response;
        }

        private IResult ParseResponse(HttpResponseMessage response)
        {
            // Success comes from the status, which is 2xx here, and the message is the raw
            // response body.
            var returned = new Result();
            returned.Success = response.IsSuccessStatusCode;
            returned.ResponseCode = (int)response.StatusCode;
            // GetResponseType reads the body as a JsonError before the line below reads it again
            // as a string.
            returned.ResponseType = GetResponseType(response);
            returned.Message = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return returned;
        }

        private IResult FormatExceptionToIResult(HMRCRestException ex)
        {
            // Reads the exception message as JSON in either the {error, error_description} or
            // {code, message} shape; a message that is not JSON, such as an HTML page, gives none.
            JsonError jsonError = null;
            // A message that is not JSON makes DeserializeObject throw a JsonException. It is
            // swallowed, so jsonError stays null and a 403 or 405 falls back to
            // NeedsAuthorisation.
            try { jsonError = JsonConvert.DeserializeObject<JsonError>(ex.Message); } catch (JsonException) { }
            // ExtraData keeps the raw response content. ResponseCode is the HTTP status, or for a
            // local failure the code the exception was built with, such as 401.
            return new Result
            {
                ResponseCode = ex.ResponseCode,
                ResponseType = GetResponseType(ex.ResponseCode, jsonError),
                Message = ex.Message,
                Success = false,
                ExtraData = ex.ResponseContent,
            };
        }

        /// <summary>
        /// Examples of the mapping: 204 gives Ok; 400 and 401 give NeedsAuthorisation. A 403 with
        /// {"code":"INVALID_VRN"} gives Rejected, while a 403 with
        /// {"code":"CLIENT_OR_AGENT_NOT_AUTHORISED"} gives NeedsAuthorisation. 404 gives Dormant,
        /// 429 and 503 give Server, and anything else, such as 302 or 409, gives Unknown.
        /// </summary>
        private ResponseType GetResponseType(int responseCode, JsonError jsonError)
        {
            switch (responseCode)
            {
                case var x when x >= 200 && x <= 299:
                    return ResponseType.Ok;
                case 400:
                case 401:
                    return ResponseType.NeedsAuthorisation;
                case 403:
                case 405:
                    // A 403 or 405 without a JSON error code counts as needing authorisation; only
                    // a body with an error other than CLIENT_OR_AGENT_NOT_AUTHORISED counts as
                    // rejected.
                    if (jsonError?.Error == null) { return ResponseType.NeedsAuthorisation; }
                    // Upper-casing makes the comparison with the error code case-insensitive.
                    if (jsonError.Error.ToUpperInvariant() == "CLIENT_OR_AGENT_NOT_AUTHORISED")
                        return ResponseType.NeedsAuthorisation;
                    return ResponseType.Rejected;
                case 404:
                    return ResponseType.Dormant;
                case 429: // too many requests (rate limiting)
                case var x when x >= 500 && x <= 599:
                    return ResponseType.Server;
                default:
                    return ResponseType.Unknown;
            }
        }

        private ResponseType GetResponseType(HttpResponseMessage response)
        {
            var responseCode = (int)response.StatusCode;
            // Blocks on the asynchronous read. Any failure inside it surfaces as an
            // AggregateException, which the second catch in DoHttpGet and DoHttpPost handles.
            var jsonError = response.Content.ReadAsAsync<JsonError>().Result;
            return GetResponseType(responseCode, jsonError);
        }

        // Error/code or description/message (honestly!)
        public class JsonError
        {
            /// <summary>
            /// Each backing field serves two property names, so a body in either the {error,
            /// error_description} or {code, message} shape fills the same values. If a body carries
            /// both names of one pair, whichever is set last during deserialization is kept.
            /// </summary>
            private string _error;
            private string _description;
            public string Error { get { return _error; } set { _error = value; } }
            public string Code { get { return _error; } set { _error = value; } }
            public string Error_Description { get { return _description; } set { _description = value; } }
            public string Message { get { return _description; } set { _description = value; } }
        }
    }
}
