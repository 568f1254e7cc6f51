/*
 * Manages a host's OAuth tokens: it builds the authorisation URL, obtains and refreshes tokens
 * through the relay service reached by AzureCaller, and stores them through IHostStorage keyed by
 * identity, usage and sandbox flag. GetAuthenticationUrl has to succeed first, because it
 * registers the state and security pair with the relay; FetchToken later presents the same pair to
 * collect the token. Relay replies that carry token data are single strings whose fields are
 * joined by four pipe characters. Expected failures come back as IResult values rather than
 * exceptions, and the synchronous methods block on their async counterparts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Pegasus.HMRCRestInterfaces;
using System.Net;

namespace Pegasus.HMRCRest
{
    public class Authentication : IAuthentication
    {
        /// <summary>
        /// Its base address is fixed at construction from Utils.GetBaseUri, so overrides changed
        /// later do not move it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IHostStorage _hostStorage;
        /// <summary>
        /// Null when the two-argument constructor is used, which is why every use goes through the
        /// null-conditional operator.
        /// </summary>
        private IHostLogging _hostLogging;
        private IApiControl _apiControl;

        public Authentication(IHostStorage hostStorage, IApiControl apiControl)
        {
            _hostStorage = hostStorage;
            _hostLogging = null;

            // Runs before the HttpClient is built, so whatever protocol setting it applies is in
            // place before the client's first request.
            Utils.EnableBestTlsLevel();
            _httpClient = new HttpClient { BaseAddress = new Uri(Utils.GetBaseUri(apiControl)) };
            _apiControl = apiControl;
        }

        public Authentication(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            _hostStorage = hostStorage;
            _hostLogging = hostLogging;

            Utils.EnableBestTlsLevel();
            _httpClient = new HttpClient { BaseAddress = new Uri(Utils.GetBaseUri(apiControl)) };
            _apiControl = apiControl;
        }

        /// <summary>
        /// Property names mirror the snake_case fields of an OAuth token reply; Newtonsoft.Json
        /// matches them case-insensitively, so access_token fills Access_Token.
        /// </summary>
        public class OauthToken
        {
            public string Access_Token { get; set; }
            public string Refresh_Token { get; set; }
            public long Expires_In { get; set; }
            public string Scope { get; set; }
            public string Token_Type { get; set; }
        }

        /// <summary>
        /// Asks the relay to add a box for the state and security pair, and only when it answers
        /// exactly "Box added" returns the authorisation URL in Message. Any other reply, including
        /// null from a failed call, is logged and gives a 500 ExternalError result.
        /// </summary>
        public IResult GetAuthenticationUrl(string usage, string state, string security)
        {
            string authorizationEndpoint = $"{Utils.GetBaseUri(_apiControl)}{CommonConstants.AuthorizeAddressPart}";
            // For any usage other than UsageForMtdVat the scope stays null, and the query then
            // carries an empty "scope=" parameter.
            string scope = (usage == CommonConstants.UsageForMtdVat) ? Uri.EscapeDataString("read:vat write:vat") : null;
            string azureBase = _apiControl.GetOverride("BaseForAzure");
            // With a BaseForAzure override the redirect becomes that base plus "/setcode", the
            // same base AzureCaller sends its requests to; without one it falls back to the
            // built-in redirect constant.
            string redirect = Uri.EscapeDataString(azureBase == null ? CommonConstants.RedirectForAzure : azureBase + "/setcode");
            // The client id is read from the decrypted embedded resource through ContentGenerator
            // and escaped because it goes into the query string.
            string client_id = Uri.EscapeDataString(new ContentGenerator(_apiControl).GetClientId());
            string sandbox = "test=" + (Utils.UsingSandboxService(_apiControl) ? "1" : "0");
            string appletter = Utils.GetAppLetter(_apiControl);

            var azureCaller = new AzureCaller(_hostLogging, _apiControl);
            string endpoint = $"/addbox?state={Uri.EscapeDataString(state)}&security={Uri.EscapeDataString(security)}&product={appletter}&{sandbox}";
            // Blocks until the relay answers; DoHttpGet turns failures into null, which then falls
            // through to the error branch.
            string response = azureCaller.DoHttpGet(endpoint).Result;
            if (response == "Box added")
            {
                // Check Azure has been prepared
                string url = string.Empty;
                url += $"?response_type=code";
                url += $"&client_id={client_id}";
                url += $"&scope={scope}";
                url += $"&state={Uri.EscapeDataString(state)}";
                url += $"&redirect_uri={redirect}";

                Uri webUri = new Uri(authorizationEndpoint + url);

                return new Result() { Success = true, ResponseCode = (int)HttpStatusCode.OK, ResponseType = ResponseType.Ok, Message = webUri.ToString() };
            }
            else
            {
                _hostLogging?.LogError("GetAuthenticationUrl", "Unable to prepare for token", response);
                return new Result() { Success = false, ResponseCode = (int)HttpStatusCode.InternalServerError, ResponseType = ResponseType.ExternalError, Message = "Unable to prepare for token(A)" };
            }
        }

        /// <summary>
        /// Waits synchronously on the async version, so an unexpected exception surfaces wrapped in
        /// an AggregateException.
        /// </summary>
        public IResult RefreshToken(string identity, string usage)
        {
            return RefreshTokenAsync(identity, usage).Result;
        }

        public IResult FetchToken(string identity, string usage, string state, string security)
        {
            return FetchTokenAsync(identity, usage, state, security).Result;
        }

        /// <summary>
        /// When no token is stored, the method reports NeedsAuthorisation with a 401 and does not
        /// contact the relay. Otherwise it sends the stored refresh token and saves the new fields.
        /// It keeps the original IssuedAt and Scope and sets RefreshedAt to now.
        /// </summary>
        public async Task<IResult> RefreshTokenAsync(string identity, string usage)
        {
            bool isForSandbox = Utils.UsingSandboxService(_apiControl);
            var oldToken = _hostStorage.GetToken(identity, usage, isForSandbox);
            if (oldToken == null)
            {
                return new Result() { Success = false, ResponseCode = (int)HttpStatusCode.Unauthorized, ResponseType = ResponseType.NeedsAuthorisation, Message = CommonConstants.NeedsAuthorisationJson };
            }
            // The sandbox flag goes to the relay as test=1 or test=0, so the relay refreshes
            // against the same service whose token was read.
            string sandbox = "test=" + (isForSandbox ? "1" : "0");
            string appletter = Utils.GetAppLetter(_apiControl);
            var azureCaller = new AzureCaller(_hostLogging, _apiControl);

            string endpoint = $"/refreshtoken?refresh={oldToken.RefreshToken}&&product={appletter}&{sandbox}";
            // A null reply is replaced with fixed text so that Contains and the error log below
            // have a string to work on.
            string response = await azureCaller.DoHttpGet(endpoint).ConfigureAwait(false) ?? "Unable to refresh token(A)";

            // accessToken | refreshToken | expiresIn | tokenType
            if (response.Contains("||||"))
            {
                // Collapsing each four-pipe separator to a single pipe before splitting gives one
                // array element per field. For example, "a||||r||||3600||||bearer" becomes [a, r,
                // 3600, bearer], and a non-numeric third field makes long.Parse throw.
                string[] parts = response.Replace("||||", "|").Split('|');

                _hostStorage.SaveToken(new PersistableToken()
                {
                    Identity = identity,
                    Usage = usage,
                    ForSandbox = isForSandbox,
                    AccessToken = parts[0],
                    RefreshToken = parts[1],
                    ExpiresIn = long.Parse(parts[2]),
                    IssuedAt = oldToken.IssuedAt,
                    RefreshedAt = DateTime.Now,
                    TokenType = parts[3],
                    Scope = oldToken.Scope
                });

                return new Result() { Success = true, ResponseCode = (int)HttpStatusCode.OK, ResponseType = ResponseType.Ok, Message = "Token refreshed" };
            }
            else
            {
                _hostLogging?.LogError("RefreshTokenAsync", "Unable to refresh token", response);

                return new Result() { Success = false, ResponseCode = (int)HttpStatusCode.InternalServerError, ResponseType = ResponseType.ExternalError, Message = CommonConstants.AzureFailure };
            }
        }

        /// <summary>
        /// Collects the token the relay holds for this state and security pair and saves it, with
        /// IssuedAt and RefreshedAt both set to now. Unlike a refresh, the reply carries a fifth
        /// field for the scope.
        /// </summary>
        public async Task<IResult> FetchTokenAsync(string identity, string usage, string state, string security)
        {
            bool isForSandbox = Utils.UsingSandboxService(_apiControl);

            var azureCaller = new AzureCaller(_hostLogging, _apiControl);
            string endpoint = $"/gettoken?state={Uri.EscapeDataString(state)}&security={Uri.EscapeDataString(security)}";
            // Null from a failed call becomes an empty string, which contains no separator and so
            // takes the failure branch.
            string response = azureCaller.DoHttpGet(endpoint).GetAwaiter().GetResult() ?? string.Empty;

            // accessToken | refreshToken | expiresIn | tokenType | scope
            if (response.Contains("||||"))
            {
                // For example, "a||||r||||3600||||bearer||||read:vat" splits into five parts, and
                // parts[4] is stored as the scope.
                string[] parts = response.Replace("||||", "|").Split('|');

                _hostStorage.SaveToken(new PersistableToken()
                {
                    Identity = identity,
                    Usage = usage,
                    ForSandbox = isForSandbox,
                    AccessToken = parts[0],
                    RefreshToken = parts[1],
                    ExpiresIn = long.Parse(parts[2]),
                    IssuedAt = DateTime.Now,
                    RefreshedAt = DateTime.Now,
                    TokenType = parts[3],
                    Scope = parts[4]
                });

                return new Result() { Success = true, ResponseCode = (int)HttpStatusCode.OK, ResponseType = ResponseType.Ok, Message = "Token acquired" };
            }
            else
            {
                return new Result() { Success = false, ResponseCode = (int)HttpStatusCode.InternalServerError, ResponseType = ResponseType.ExternalError, Message = "Unable to fetch token(A)" };
            }
        }

        /// <summary>
        /// Success is always true and the message always reads "Token deleted"; a token that was
        /// not there shows only as a 404 NotFound response code and type.
        /// </summary>
        public IResult DeleteToken(string identity, string usage)
        {
            bool isForSandbox = Utils.UsingSandboxService(_apiControl);
            bool okay = _hostStorage.DeleteToken(identity, usage, isForSandbox);

            return new Result()
            {
                Success = true,
                ResponseCode = okay ? (int)HttpStatusCode.OK : (int)HttpStatusCode.NotFound,
                ResponseType = okay ? ResponseType.Ok : ResponseType.NotFound,
                Message = "Token deleted"
            };
        }

        /// <summary>
        /// On success, Message holds the access token itself and ExtraData holds the whole stored
        /// token object. A missing token gives a 404 with AuthenticationError as its response type.
        /// </summary>
        public IResult GetTokenInfo(string identity, string usage)
        {
            bool isForSandbox = Utils.UsingSandboxService(_apiControl);
            var token = _hostStorage.GetToken(identity, usage, isForSandbox);

            return new Result()
            {
                Success = token != null,
                ResponseCode = token != null ? (int)HttpStatusCode.OK : (int)HttpStatusCode.NotFound,
                ResponseType = token != null ? ResponseType.Ok : ResponseType.AuthenticationError,
                Message = token?.AccessToken ?? "Token does not exist",
                ExtraData = token
            };
        }

        /// <summary>
        /// Always reports success, even with no matching tokens; ExtraData holds whatever
        /// collection the storage returns.
        /// </summary>
        public IResult ListTokens(string identity, string usage)
        {
            bool isForSandbox = Utils.UsingSandboxService(_apiControl);
            var tokens = _hostStorage.ListTokens(identity, usage, isForSandbox);

            return new Result()
            {
                Success = true,
                ResponseCode = (int)HttpStatusCode.OK,
                ResponseType = ResponseType.Ok,
                Message = "Token list",
                ExtraData = tokens
            };
        }

        /// <summary>
        /// Posts a form-encoded body to the token path, resolved against the client's base address;
        /// ContentGenerator adds its two resource-derived pairs after the caller's values.
        /// </summary>
        private async Task<HttpResponseMessage> PostAsync(Dictionary<string, string> values)
        {
            var content = new FormUrlEncodedContent(new ContentGenerator(values, _apiControl));
            return await _httpClient.PostAsync(CommonConstants.OAuthAddressPart, content);
        }

        /// <summary>
        /// Maps a status code to a ResponseType. Examples: 401 with error
        /// INCORRECT_ACCESS_TOKEN_TYPE gives InvalidRequest and any other 400 or 401 gives
        /// AuthenticationError. 403 with CLIENT_OR_AGENT_NOT_AUTHORISED gives AuthenticationError;
        /// 429 and any 5xx give ExternalError; a code like 302 gives Unknown.
        /// </summary>
        private ResponseType GetResponseType(HttpResponseMessage response)
        {
            var statusCode = response.StatusCode;
            // The body is read as JsonError before the switch, for every status including 2xx.
            var content = response.Content.ReadAsAsync<JsonError>().Result;

            switch ((int)statusCode)
            {
                case int responseCode when responseCode >= 200 && responseCode <= 299:
                    return ResponseType.Ok;
                case (int)HttpStatusCode.BadRequest:
                case (int)HttpStatusCode.Unauthorized:
                    // The 400, 401, 403 and 405 branches need the body to carry an error or code
                    // value, because a null value makes ToUpperInvariant throw; the upper-casing
                    // makes the comparison ignore case.
                    return (content.Error.ToUpperInvariant() == "INCORRECT_ACCESS_TOKEN_TYPE") ? ResponseType.InvalidRequest : ResponseType.AuthenticationError;
                case (int)HttpStatusCode.Forbidden:
                case (int)HttpStatusCode.MethodNotAllowed:
                    return (content.Error.ToUpperInvariant() == "CLIENT_OR_AGENT_NOT_AUTHORISED") ? ResponseType.AuthenticationError : ResponseType.InvalidRequest;
                case (int)HttpStatusCode.NotFound:
                    return ResponseType.NotFound;
                case 429: // Too many requests
                case int responseCode when responseCode >= 500 && responseCode <= 599:
                    return ResponseType.ExternalError;
                default:
                    return ResponseType.Unknown;
            }
        }

        /// <summary>
        /// Error and Code share one field, and Error_Description and Message share another, so
        /// either naming of an error payload lands in the same place. If a payload carries both
        /// names, the one the deserializer sets last wins.
        /// </summary>
        public class JsonError
        {
            private string _error;
            private string _description;

            public string Error { get => _error; set => _error = value; }
            public string Code { get => _error; set => _error = value; }               // Microsoft
            public string Error_Description { get => _description; set => _description = value; }
            public string Message { get => _description; set => _description = value; } // Microsoft
        }

        /// <summary>
        /// Enumerates the caller's pairs first and then two extra pairs whose names and values are
        /// looked up in the decrypted resource. The mode and app letters from Utils choose which
        /// entries are used.
        /// </summary>
        private class ContentGenerator : IEnumerable<KeyValuePair<string, string>>
        {
            private Dictionary<string, string> _initialValues;
            private IApiControl _apiControl;

            public ContentGenerator(IApiControl apiControl)
            {
                _initialValues = new Dictionary<string, string>();
                _apiControl = apiControl;
            }

            public ContentGenerator(Dictionary<string, string> initialValues, IApiControl apiControl)
            {
                _initialValues = initialValues;
                _apiControl = apiControl;
            }

            public string GetClientId()
            {
                // The "check" override is the password used to decrypt the embedded resource.
                string check = _apiControl.GetOverride("check");
                string mode = Utils.GetServiceLetter(_apiControl);
                string app = Utils.GetAppLetter(_apiControl);
                return GetTextResource("ah1" + mode + app, check);
            }

            /// <summary>
            /// An iterator, so the overrides and resource are read each time the sequence is
            /// enumerated, not when the generator is constructed.
            /// </summary>
            public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            {
                foreach (var item in _initialValues)
                {
                    yield return item;
                }

                string check = _apiControl.GetOverride("check");
                string mode = Utils.GetServiceLetter(_apiControl);
                string app = Utils.GetAppLetter(_apiControl);

                yield return new KeyValuePair<string, string>(GetTextResource("ah0a", check), GetTextResource("ah0" + mode + app, check));
                yield return new KeyValuePair<string, string>(GetTextResource("ah1a", check), GetTextResource("ah1" + mode + app, check));
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Reads and decrypts the whole resource on every call, then finds an entry stored as
            /// "$" + name + "£" + value and ending at the next "$". For name "xy" found at index
            /// 10, the value starts at 10 + 2 + 2 = 14, skipping the "$", the name and the "£". The
            /// method returns null when the marker is absent.
            /// </summary>
            private string GetTextResource(string itemName, string check)
            {
                var assembly = Assembly.GetExecutingAssembly();
                var stream = assembly.GetManifestResourceStream("Pegasus.HMRCRest.XData.dat");
                string data = new StreamReader(stream).ReadToEnd();
                data = data.Decrypt(check);

                int index1 = data.IndexOf("$" + itemName + "£");
                if (index1 == -1)
                    return null;

                // The search starts just past the opening marker, so the leading "$" of this entry
                // is not matched again.
                int index2 = data.IndexOf("$", index1 + 2 + itemName.Length); 

                return data.Substring(index1 + 2 + itemName.Length, index2 - index1 - 2 - itemName.Length);
            }
        }

    }
}
