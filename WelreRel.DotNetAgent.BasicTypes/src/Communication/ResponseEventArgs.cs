/*
 * Event argument that hands an IResponseCode to handlers of a communication result.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Communication;

namespace WelreRel.DotNetAgent.BasicTypes.Communication
{
    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(IResponseCode responseCode)
        {
            ResponseCode = responseCode;
        }

        /// <summary>
        /// Assigned once in the constructor. The private setter stops handlers from replacing it.
        /// </summary>
        public IResponseCode ResponseCode { get; private set; }
    }
}
