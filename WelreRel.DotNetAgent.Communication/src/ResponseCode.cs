/*
 * Holds a numeric code, its message and its category, set only by the constructor. The class has
 * no access modifier, so it is internal, and other assemblies see it only through IResponseCode.
 */
using WelreRel.DotNetAgent.BasicTypes.Communication;

namespace WelreRel.DotNetAgent.Communication
{
    class ResponseCode : IResponseCode
    {
        public ResponseCode(int responseCode, string responseMessage, ResponseCodeType codeType)
        {
            this.Code = responseCode;
            this.Message = responseMessage;
            this.CodeType = codeType;
        }
        public int Code
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }

        public ResponseCodeType CodeType
        {
            get;
            private set;
        }
    }
}
