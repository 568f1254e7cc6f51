/*
 * Settable IResult; a new one is unsuccessful, with code 0, type Unknown and null message and
 * extra data.
 */
namespace Pegasus.HMRCRestInterfaces
{
    public class Result : IResult
    {
        public bool Success { get; set; }
        public int ResponseCode { get; set; }
        public ResponseType ResponseType { get; set; }
        public string Message { get; set; }
        public object ExtraData { get; set; }
    }
}
