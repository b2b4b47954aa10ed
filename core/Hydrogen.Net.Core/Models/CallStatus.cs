using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Result of a sign-in call: no code on success, otherwise an error code (e.g. "E0000017" for
    /// wrong credentials) and an optional message.
    /// </summary>
    public class CallStatus : ICallStatus
    {
        public CallStatus() : this(null)
        {
        }

        public CallStatus(string code) : this(code, null)
        {
        }

        public CallStatus(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; set; }

        public string Message { get; set; }

        public bool IsSuccess => string.IsNullOrEmpty(Code);

        public override string ToString()
        {
            return IsSuccess ? "OK" : string.IsNullOrEmpty(Message) ? Code : Code + ": " + Message;
        }
    }
}
