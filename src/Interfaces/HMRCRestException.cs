/*
 * Exception whose message comes with a settable response code, content and local flag, left at 0,
 * null and false unless set.
 */
using System;

namespace Pegasus.HMRCRestInterfaces
{
    public class HMRCRestException : Exception
    {
        public HMRCRestException(string message) : base(message)
        {
        }

        public int ResponseCode { get; set; }
        public string ResponseContent { get; set; }
        public bool ResponseIsLocal { get; set; }
    }
}
