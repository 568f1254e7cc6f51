/*
 * Outcome of a call: a success flag, an HTTP-style code, a category, a message and an untyped
 * extra payload such as a token.
 */
namespace Pegasus.HMRCRestInterfaces
{
    public interface IResult
    {
        bool Success { get; set; }
        int ResponseCode { get; set; }
        ResponseType ResponseType { get; set; }
        string Message { get; set; }
        object ExtraData { get; set; }
    }
}
