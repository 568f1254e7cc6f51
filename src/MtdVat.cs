/*
 * Exposes the VAT obligations, returns, liabilities and payments operations, each as a blocking
 * method that waits on its async counterpart. Every async method logs its inputs, then asks the
 * API control for an override keyed "ResponseFor" plus the scenario name. When that override
 * exists, a canned result built from it is returned without any network call. Otherwise the method
 * builds a URI for the given VRN under the VAT address part and hands it to HttpCaller. It also
 * passes the MTD VAT usage and the scenario name, which HttpCaller uses for logging and for the
 * test-scenario header lookup.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest
{
    public class MtdVat : IMtdVat
    {
        private HttpCaller _httpCaller;
        private IHostLogging _hostLogging;
        private IApiControl _apiControl;

        /// <summary>
        /// Without a logger nothing is logged here or in the HttpCaller, since every log call is
        /// null-conditional.
        /// </summary>
        public MtdVat(IHostStorage hostStorage, IApiControl apiControl)
        {
            _apiControl = apiControl;
            _hostLogging = null;
            _httpCaller = new HttpCaller(hostStorage, null, _apiControl);
        }

        public MtdVat(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            _apiControl = apiControl;
            _hostLogging = hostLogging;
            _httpCaller = new HttpCaller(hostStorage, _hostLogging, _apiControl);
        }

        public IResult GetObligations(string identity, string vrn, string dateFrom, string dateTo, string status)
        {
            // Blocks the calling thread until the async call finishes; the other blocking methods
            // below do the same.
            return GetObligationsAsync(identity, vrn, dateFrom, dateTo, status).GetAwaiter().GetResult();
        }

        public IResult SubmitReturn(string identity, string vrn, string jsonContent)
        {
            return SubmitReturnAsync(identity, vrn, jsonContent).GetAwaiter().GetResult();
        }

        public IResult GetReturn(string identity, string vrn, string periodKey)
        {
            return GetReturnAsync(identity, vrn, periodKey).GetAwaiter().GetResult();
        }

        public IResult GetLiabilities(string identity, string vrn, string dateFrom, string dateTo)
        {
            return GetLiabilitiesAsync(identity, vrn, dateFrom, dateTo).GetAwaiter().GetResult();
        }

        public IResult GetPayments(string identity, string vrn, string dateFrom, string dateTo)
        {
            return GetPaymentsAsync(identity, vrn, dateFrom, dateTo).GetAwaiter().GetResult();
        }

        public async Task<IResult> GetObligationsAsync(string identity, string vrn, string dateFrom, string dateTo, string status)
        {
            string apiName = CommonConstants.ScenarioMtdGetObligations;

            _hostLogging?.LogInfo(apiName, $"Identity={identity}, VRN={vrn}, DateFrom={dateFrom}, DateTo={dateTo}, Status={status}");

            // Any non-null override, including an empty string, skips the request and goes to
            // FakeResult.
            var fake = _apiControl.GetOverride("ResponseFor" + apiName);
            if (fake != null)
            {
                _hostLogging?.LogInfo(apiName, "Fixed response=" + fake);
                return FakeResult(fake);
            }

            // The VRN and both dates are placed into the URI as given, without encoding.
            var requestUri = $"{CommonConstants.VatAddressPart}/{vrn}/obligations?from={dateFrom}&to={dateTo}";
            // A null or empty status is left out, leaving only from and to. A status of "O", for
            // example, appends "&status=O".
            requestUri += string.IsNullOrEmpty(status) ? string.Empty : $"&status={status}";

            _hostLogging?.LogInfo(apiName, $"URI={requestUri}");

            // HMRCRestException and AggregateException failures, including a missing token, come
            // back from DoHttpGet as a failed IResult rather than as an exception.
            return await _httpCaller.DoHttpGet(CommonConstants.UsageForMtdVat, identity, requestUri, CommonConstants.MediaType10Json, apiName);
        }

        public async Task<IResult> SubmitReturnAsync(string identity, string vrn, string jsonContent)
        {
            string apiName = CommonConstants.ScenarioMtdSubmitReturn;

            _hostLogging?.LogInfo(apiName, $"Identity={identity}, VRN={vrn}, Json={jsonContent}");

            var fake = _apiControl.GetOverride("ResponseFor" + apiName);
            if (fake != null)
            {
                _hostLogging?.LogInfo(apiName, "Fixed response=" + fake);
                return FakeResult(fake);
            }

            // The JSON body goes to HttpCaller unchanged and is sent as ASCII with an
            // application/json content type.
            var requestUri = $"{CommonConstants.VatAddressPart}/{vrn}/returns";

            _hostLogging?.LogInfo(apiName, $"URI={requestUri}");

            return await _httpCaller.DoHttpPost(CommonConstants.UsageForMtdVat, identity, requestUri, CommonConstants.MediaType10Json, apiName, jsonContent);
        }

        public async Task<IResult> GetReturnAsync(string identity, string vrn, string periodKey)
        {
            string apiName = CommonConstants.ScenarioMtdGetReturn;

            _hostLogging?.LogInfo(apiName, $"Identity={identity}, VRN={vrn}, PeriodKey={periodKey}");

            var fake = _apiControl.GetOverride("ResponseFor" + apiName);
            if (fake != null)
            {
                _hostLogging?.LogInfo(apiName, "Fixed response=" + fake);
                return FakeResult(fake);
            }

            // Only the period key is URL-encoded, because it goes into the path; a "#" in it, for
            // example, becomes "%23".
            var encodedPeriodKey = HttpUtility.UrlEncode(periodKey, System.Text.Encoding.ASCII);

            var requestUri = $"{CommonConstants.VatAddressPart}/{vrn}/returns/{encodedPeriodKey}";

            _hostLogging?.LogInfo(apiName, $"URI={requestUri}");

            return await _httpCaller.DoHttpGet(CommonConstants.UsageForMtdVat, identity, requestUri, CommonConstants.MediaType10Json, apiName);

        }

        public async Task<IResult> GetLiabilitiesAsync(string identity, string vrn, string dateFrom, string dateTo)
        {
            string apiName = CommonConstants.ScenarioMtdGetLiabilities;

            _hostLogging?.LogInfo(apiName, $"Identity={identity}, VRN={vrn}, DateFrom={dateFrom}, DateTo={dateTo}");

            var fake = _apiControl.GetOverride("ResponseFor" + apiName);
            if (fake != null)
            {
                _hostLogging?.LogInfo(apiName, "Fixed response=" + fake);
                return FakeResult(fake);
            }

            // The liabilities and payments queries carry only from and to, with no status
            // parameter.
            var requestUri = $"{CommonConstants.VatAddressPart}/{vrn}/liabilities?from={dateFrom}&to={dateTo}";

            _hostLogging?.LogInfo(apiName, $"URI={requestUri}");

            return await _httpCaller.DoHttpGet(CommonConstants.UsageForMtdVat, identity, requestUri, CommonConstants.MediaType10Json, apiName);
        }

        public async Task<IResult> GetPaymentsAsync(string identity, string vrn, string dateFrom, string dateTo)
        {
            string apiName = CommonConstants.ScenarioMtdGetPayments;

            _hostLogging?.LogInfo(apiName, $"Identity={identity}, VRN={vrn}, DateFrom={dateFrom}, DateTo={dateTo}");

            var fake = _apiControl.GetOverride("ResponseFor" + apiName);
            if (fake != null)
            {
                _hostLogging?.LogInfo(apiName, "Fixed response=" + fake);
                return FakeResult(fake);
            }

            var requestUri = $"{CommonConstants.VatAddressPart}/{vrn}/payments?from={dateFrom}&to={dateTo}";

            _hostLogging?.LogInfo(apiName, $"URI={requestUri}");

            return await _httpCaller.DoHttpGet(CommonConstants.UsageForMtdVat, identity, requestUri, CommonConstants.MediaType10Json, apiName);
        }

        /// <summary>
        /// Reads a canned response made of a type letter, a three-digit status, then the body.
        /// "O200{}" gives Ok, code 200, message "{}" and Success true; "X400..." gives Rejected
        /// with Success false. A letter not listed leaves ResponseType unset. A string shorter than
        /// four characters makes Substring throw, and non-numeric status digits make int.Parse
        /// throw.
        /// </summary>
        private IResult FakeResult(string fake)
        {
            var type = fake.Substring(0, 1);
            var code = fake.Substring(1, 3);
            var content = fake.Substring(4);
            IResult returned = new Result
            {
                ResponseCode = int.Parse(code),
                Message = content,
                Success = false,
            };
            // Only "O" marks success; every other letter keeps Success false, whatever the status
            // digits say.
            switch (type)
            {
                case "O":
                    returned.ResponseType = ResponseType.Ok;
                    returned.Success = true;
                    break;
                case "R":
                    returned.ResponseType = ResponseType.NeedsAuthorisation;
                    break;
                case "V":
                    returned.ResponseType = ResponseType.Dormant;
                    break;
                case "X":
                    returned.ResponseType = ResponseType.Rejected;
                    break;
                case "S":
                    returned.ResponseType = ResponseType.Server;
                    break;
                case "?":
                    returned.ResponseType = ResponseType.Unknown;
                    break;
            }
            return returned;
        }
    }
}
