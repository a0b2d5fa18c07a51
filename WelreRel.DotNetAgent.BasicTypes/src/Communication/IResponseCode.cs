/*
 * Describes a response by numeric code, message text and category.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.Communication
{
    public interface IResponseCode
    {
        Int32 Code { get; }
        string Message { get; }
        ResponseCodeType CodeType { get; }
    }
}
