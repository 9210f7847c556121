// Stand-in for the FastAuth SDK's exceptions (not served): what the SDK throws for refusals of the server.
using System;
using FastAuthSDK.i18n;

namespace FastAuthSDK.Exceptions
{
    /// <summary>Base of the SDK's own errors.</summary>
    public class IxranixException : Exception
    {
        public IxranixException(string message) : base(message)
        {
        }
    }

    /// <summary>The server's certificate was not trusted (and the caller did not allow any certificate).</summary>
    public class InvalidCertificateException : Exception
    {
        public InvalidCertificateException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>Registration refused: Code is "ACCESS_REJECT" or "ACCESS_CHALLENGE" (a further code is asked for).</summary>
    public class AuthenticationException : IxranixException
    {
        public string Code { get; }

        public string ReplyMessage { get; }

        public AuthenticationException(string code, string replyMessage)
            : base(string.IsNullOrEmpty(replyMessage) ? (code == "ACCESS_CHALLENGE" ? "A further code is required." : "Access rejected.") : replyMessage)
        {
            Code = code;
            ReplyMessage = replyMessage;
        }
    }

    /// <summary>A signature (answer to a challenge) was refused; ErrorMessage comes from Strings.SignatureErrors.</summary>
    public class SignatureException : IxranixException
    {
        public string ErrorKey { get; }

        public string ErrorMessage { get; }

        public SignatureException(string errorKey) : this(errorKey, Strings.Message(errorKey))
        {
        }

        private SignatureException(string errorKey, string errorMessage) : base(errorMessage)
        {
            ErrorKey = errorKey;
            ErrorMessage = errorMessage;
        }

        internal static SignatureException For(string errorKey)
        {
            switch (errorKey)
            {
                case Strings.SignatureErrorKeys.CHALLENGE_EXPIRED: return new SignatureExpiredException();
                case Strings.SignatureErrorKeys.CHALLENGE_NOT_FOUND_OR_SIGNED: return new SignatureNotFoundException();
                case Strings.SignatureErrorKeys.CHALLENGE_NOT_BELONG_TO_USER: return new NotBelongToUserException();
                case Strings.SignatureErrorKeys.SIGNATURE_VERIFICATION_FAILED: return new SignVerificationException();
                case Strings.SignatureErrorKeys.TOKEN_NOT_ASSOCIATED: return new TokenNotAssociatedException();
                default: return new SignatureException(errorKey ?? Strings.SignatureErrorKeys.UNKNOWN_ERROR);
            }
        }
    }

    public class SignatureExpiredException : SignatureException
    {
        public SignatureExpiredException() : base(Strings.SignatureErrorKeys.CHALLENGE_EXPIRED)
        {
        }
    }

    public class SignatureNotFoundException : SignatureException
    {
        public SignatureNotFoundException() : base(Strings.SignatureErrorKeys.CHALLENGE_NOT_FOUND_OR_SIGNED)
        {
        }
    }

    public class NotBelongToUserException : SignatureException
    {
        public NotBelongToUserException() : base(Strings.SignatureErrorKeys.CHALLENGE_NOT_BELONG_TO_USER)
        {
        }
    }

    public class SignVerificationException : SignatureException
    {
        public SignVerificationException() : base(Strings.SignatureErrorKeys.SIGNATURE_VERIFICATION_FAILED)
        {
        }
    }

    public class TokenNotAssociatedException : SignatureException
    {
        public TokenNotAssociatedException() : base(Strings.SignatureErrorKeys.TOKEN_NOT_ASSOCIATED)
        {
        }
    }
}
