/*
 * Pairs a response code with whatever untyped payload a communication call returned.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.Communication
{
    public interface ICommunicationStatus
    {
        IResponseCode Status { get; set; }
        Object Data { get; set; }
    }
}
