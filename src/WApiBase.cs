/*
 * Base for API clients that record the outcome of their last request in properties that only
 * subclasses can set.
 */
using System;

namespace weldaVo.Work.Tools
{
    public abstract class WApiBase
    {
        public int LastReturnCode { get; protected set; }
        public string LastRequestError { get; protected set; }
        public Exception LastRequestException { get; protected set; }
        public string LastResponse { get; protected set; } // for requests returning response to caller (e.g. GetAvailableCallback)
        public int XRateLimit { get; protected set; }

        protected bool IsReturnCodeOK(int retCode)
        {
            // Only 0 and 200 through 202 pass; 204 or 1 do not.
            return (retCode == 0 || (retCode >= 200) && retCode <= 202);
        }
    }
}
