using System;

namespace PelveTec.Core.Api
{
    /// <summary>
    /// Error of an API call: the HTTP status (0 when no response came) and the wire error code.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public int Status { get; }
        public string Code { get; }

        public ApiException(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }
}
