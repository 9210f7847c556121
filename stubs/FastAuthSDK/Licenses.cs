// Stand-in for the FastAuth SDK's license models (not served): FastAuth licenses and RFC 6238 TOTP tokens.
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace FastAuthSDK.Models
{
    /// <summary>
    /// Models the stored licenses, which are written to JSON with a "kind" field that picks the
    /// FastAuth or TOTP subclass; two licenses are equal when their serial numbers match. A TOTP
    /// code starts from the Unix time divided by the period, taken as an 8-byte big-endian counter.
    /// An HMAC (SHA256, SHA512, otherwise SHA1) is computed over that counter with the
    /// base32-decoded secret as key. The code is the result of truncation at an offset set by the
    /// hash's last nibble, taken modulo 10^Digits and padded with zeros.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
    [JsonDerivedType(typeof(FastAuthLicense), "FastAuth")]
    [JsonDerivedType(typeof(TOTPLicense), "TOTP")]
    public abstract class License
    {
        [JsonInclude]
        public string SerialNumber { get; internal set; }

        /// <summary>"FastAuth" or "TOTP".</summary>
        [JsonIgnore]
        public abstract string Type { get; }

        /// <summary>What the instance list shows.</summary>
        [JsonIgnore]
        public abstract string Str { get; }

        public override bool Equals(object obj)
        {
            return obj is License other && other.SerialNumber == SerialNumber;
        }

        public override int GetHashCode()
        {
            return SerialNumber?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Type + " " + Str;
        }
    }

    public class FastAuthLicense : License
    {
        [JsonInclude]
        public string Server { get; internal set; }

        [JsonInclude]
        public string Username { get; internal set; }

        [JsonInclude]
        public string FcmSenderId { get; internal set; }

        [JsonInclude]
        public string PushToken { get; internal set; }

        [JsonIgnore]
        public override string Type => "FastAuth";

        [JsonIgnore]
        public override string Str => Username + "@" + (Uri.TryCreate(Server, UriKind.Absolute, out var uri) ? uri.Authority : Server);
    }

    public class TOTPLicense : License
    {
        [JsonInclude]
        public string Issuer { get; internal set; }

        [JsonInclude]
        public string Account { get; internal set; }

        [JsonInclude]
        public string FriendlyName { get; internal set; }

        [JsonInclude]
        internal string Secret { get; set; }

        [JsonInclude]
        internal string Algorithm { get; set; } = "SHA1";

        [JsonInclude]
        internal int Digits { get; set; } = 6;

        [JsonInclude]
        internal int Period { get; set; } = 30;

        [JsonIgnore]
        public override string Type => "TOTP";

        [JsonIgnore]
        public override string Str => string.IsNullOrEmpty(Issuer) ? Account : Issuer + ":" + Account;

        /// <summary>The current code (RFC 6238).</summary>
        public string Code => ComputeCode(DateTimeOffset.UtcNow);

        /// <summary>The code in two halves, e.g. "123 456".</summary>
        public string FormattedCode
        {
            get
            {
                var code = Code;
                var half = (code.Length + 1) / 2;
                return code.Substring(0, half) + " " + code.Substring(half);
            }
        }

        /// <summary>Part of the period left, 1 at its start down to 0 at its end.</summary>
        public double Progress
        {
            get
            {
                var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var periodMs = Period * 1000L;
                return (periodMs - ms % periodMs) / (double)periodMs;
            }
        }

        internal string ComputeCode(DateTimeOffset time)
        {
            var counter = time.ToUnixTimeSeconds() / Period;
            var message = new byte[8];
            for (var i = 7; i >= 0; i--)
            {
                message[i] = (byte)counter;
                counter >>= 8;
            }
            var key = OTPAuthLink.DecodeBase32(Secret);
            byte[] hash;
            switch (Algorithm)
            {
                case "SHA256": hash = HMACSHA256.HashData(key, message); break;
                case "SHA512": hash = HMACSHA512.HashData(key, message); break;
                default: hash = HMACSHA1.HashData(key, message); break;
            }
            var offset = hash[hash.Length - 1] & 0x0F;
            var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            var modulo = 1L;
            for (var i = 0; i < Digits; i++)
            {
                modulo *= 10;
            }
            return (binary % modulo).ToString().PadLeft(Digits, '0');
        }
    }

    public enum UpdateFCMTokenStatus
    {
        Updated,
        Unchanged,
        Failed
    }

    public class UpdateFCMTokenResult
    {
        public License License { get; internal set; }

        public UpdateFCMTokenStatus Status { get; internal set; }
    }
}
