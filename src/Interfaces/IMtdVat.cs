/*
 * VAT calls for one VRN, made for an identity whose stored token they need: obligations,
 * submitting and reading a return, liabilities and payments, each in a blocking and a Task form.
 * Dates are strings, given as yyyy-MM-dd in the tests, and the local server lists obligations of
 * every status when status is null.
 */
using System.Threading.Tasks;

namespace Pegasus.HMRCRestInterfaces
{
    public interface IMtdVat
    {
        IResult GetObligations(string identity, string vrn, string dateFrom, string dateTo, string status);
        IResult SubmitReturn(string identity, string vrn, string jsonContent);
        IResult GetReturn(string identity, string vrn, string periodKey);
        IResult GetLiabilities(string identity, string vrn, string dateFrom, string dateTo);
        IResult GetPayments(string identity, string vrn, string dateFrom, string dateTo);
        Task<IResult> GetObligationsAsync(string identity, string vrn, string dateFrom, string dateTo, string status);
        Task<IResult> SubmitReturnAsync(string identity, string vrn, string jsonContent);
        Task<IResult> GetReturnAsync(string identity, string vrn, string periodKey);
        Task<IResult> GetLiabilitiesAsync(string identity, string vrn, string dateFrom, string dateTo);
        Task<IResult> GetPaymentsAsync(string identity, string vrn, string dateFrom, string dateTo);
    }
}
