/*
 * String constants naming failure reasons: user cancellation, missing certificate, failed PIN, and
 * a generic error.
 */
namespace PelveTec.Core.Protocol
{
    public static class FailCodes
    {
        public const string UserCancelled = "user_cancelled";
        public const string NoCertificate = "no_certificate";
        public const string PinFailed = "pin_failed";
        public const string Error = "error";
    }
}
