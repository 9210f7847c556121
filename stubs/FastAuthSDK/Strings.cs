// Stand-in for the FastAuth SDK's texts (not served): signature error messages the app may replace.
using System.Collections.Generic;

namespace FastAuthSDK.i18n
{
    /// <summary>
    /// Maps the error keys a refused signature can carry to display texts; Message falls back to
    /// the UNKNOWN_ERROR text for a null or unlisted key.
    /// </summary>
    public static class Strings
    {
        /// <summary>Error keys; the server answers a refused signature with one of them.</summary>
        public static class SignatureErrorKeys
        {
            public const string CHALLENGE_NOT_FOUND_OR_SIGNED = "CHALLENGE_NOT_FOUND_OR_SIGNED";
            public const string CHALLENGE_EXPIRED = "CHALLENGE_EXPIRED";
            public const string CHALLENGE_NOT_BELONG_TO_USER = "CHALLENGE_NOT_BELONG_TO_USER";
            public const string SIGNATURE_VERIFICATION_FAILED = "SIGNATURE_VERIFICATION_FAILED";
            public const string TOKEN_NOT_ASSOCIATED = "TOKEN_NOT_ASSOCIATED";
            public const string UNKNOWN_ERROR = "UNKNOWN_ERROR";
        }

        public static IDictionary<string, string> SignatureErrors { get; } = new Dictionary<string, string>
        {
            [SignatureErrorKeys.CHALLENGE_NOT_FOUND_OR_SIGNED] = "The request was not found or has already been answered.",
            [SignatureErrorKeys.CHALLENGE_EXPIRED] = "The request has expired.",
            [SignatureErrorKeys.CHALLENGE_NOT_BELONG_TO_USER] = "The request does not belong to this user.",
            [SignatureErrorKeys.SIGNATURE_VERIFICATION_FAILED] = "The signature could not be verified.",
            [SignatureErrorKeys.TOKEN_NOT_ASSOCIATED] = "No token on this device is associated with the request.",
            [SignatureErrorKeys.UNKNOWN_ERROR] = "The request could not be signed.",
        };

        internal static string Message(string key)
        {
            return key != null && SignatureErrors.TryGetValue(key, out var text) ? text : SignatureErrors[SignatureErrorKeys.UNKNOWN_ERROR];
        }
    }
}
