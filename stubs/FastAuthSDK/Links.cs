// Stand-in for the FastAuth SDK's link and challenge parsing (not served): otpauth, registration and
// authentication links, and the base64 JSON challenges the server issues.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace FastAuthSDK.Models
{
    /// <summary>
    /// Parses the links and challenges the app receives. An app link is absolute and either uses
    /// one of the given schemes (the default list when none is given) or, when allowed, is https on
    /// the fixed host; its action is the lowercased last path segment, or the host when the path is
    /// empty. otpauth links take the account after the label's first colon and the issuer from the
    /// query first, then from the label. They fail on an empty or undecodable secret, digits
    /// outside 6 to 8, a period of zero or less, or an unknown algorithm. Challenges also accept
    /// base64url, restore missing padding, and need an id, an absolute server URL and, where
    /// purposes are given, one of them.
    /// </summary>
    internal static class LinkParts
    {
        internal static readonly IList<string> DefaultSchemes = new[] { "juralogin" };
        internal const string HttpsHost = "juralogin.page.link";

        /// <summary>The query of a URI as name/value pairs (values unescaped, '+' kept).</summary>
        internal static Dictionary<string, string> Query(Uri uri)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(at < 0 ? pair : pair.Substring(0, at));
                result[name] = at < 0 ? "" : Uri.UnescapeDataString(pair.Substring(at + 1));
            }
            return result;
        }

        /// <summary>The action of an app link ("register", "authenticate"), or null when the URI is no app link.</summary>
        internal static string Action(Uri uri, bool allowHttps, IList<string> schemes)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return null;
            }
            var isApp = (schemes ?? DefaultSchemes).Any(s => string.Equals(s, uri.Scheme, StringComparison.OrdinalIgnoreCase));
            var isHttps = allowHttps && uri.Scheme == Uri.UriSchemeHttps && string.Equals(uri.Host, HttpsHost, StringComparison.OrdinalIgnoreCase);
            if (!isApp && !isHttps)
            {
                return null;
            }
            var path = uri.AbsolutePath.Trim('/');
            return (path.Length > 0 ? path.Substring(path.LastIndexOf('/') + 1) : uri.Host).ToLowerInvariant();
        }
    }

    public class OTPAuthLink
    {
        public string Issuer { get; private set; }

        public string Account { get; private set; }

        internal string Secret { get; private set; }

        internal string Algorithm { get; private set; }

        internal int Digits { get; private set; }

        internal int Period { get; private set; }

        public static bool IsValidOTPAuthLink(string link)
        {
            try
            {
                From(link);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Parses otpauth://totp/Issuer:account?secret=...&amp;issuer=...&amp;digits=6&amp;period=30&amp;algorithm=SHA1.</summary>
        public static OTPAuthLink From(string link)
        {
            var uri = new Uri(link);
            if (uri.Scheme != "otpauth" || !string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("Not an otpauth://totp link.");
            }
            var query = LinkParts.Query(uri);
            var label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            var colon = label.IndexOf(':');
            var result = new OTPAuthLink
            {
                Account = (colon < 0 ? label : label.Substring(colon + 1)).Trim(),
                Issuer = query.TryGetValue("issuer", out var issuer) ? issuer : (colon < 0 ? "" : label.Substring(0, colon)),
                Secret = query.TryGetValue("secret", out var secret) ? secret.Replace(" ", "").TrimEnd('=').ToUpperInvariant() : "",
                Algorithm = query.TryGetValue("algorithm", out var algorithm) ? algorithm.ToUpperInvariant() : "SHA1",
                Digits = query.TryGetValue("digits", out var digits) ? int.Parse(digits) : 6,
                Period = query.TryGetValue("period", out var period) ? int.Parse(period) : 30,
            };
            if (result.Secret.Length == 0 || DecodeBase32(result.Secret).Length == 0 || result.Digits < 6 || result.Digits > 8
                || result.Period <= 0 || !new[] { "SHA1", "SHA256", "SHA512" }.Contains(result.Algorithm))
            {
                throw new FormatException("Invalid otpauth link parameters.");
            }
            return result;
        }

        internal static byte[] DecodeBase32(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in text.TrimEnd('=').ToUpperInvariant())
            {
                var value = alphabet.IndexOf(c);
                if (value < 0)
                {
                    throw new FormatException("Invalid base32 secret.");
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                }
            }
            return bytes.ToArray();
        }
    }

    /// <summary>juralogin://juralogin/register?server=...&amp;username=...&amp;code=... (each value optional).</summary>
    public class RegistrationLink
    {
        public string Server { get; private set; }

        public string Username { get; private set; }

        public string Session => Username;

        public string Code { get; private set; }

        public static bool IsValidRegistrationLink(string link, bool allowHttps = true, IList<string> schemes = null)
        {
            return Uri.TryCreate(link, UriKind.Absolute, out var uri) && LinkParts.Action(uri, allowHttps, schemes) == "register";
        }

        public static RegistrationLink From(Uri uri, bool allowHttps = true, IList<string> schemes = null)
        {
            if (LinkParts.Action(uri, allowHttps, schemes) != "register")
            {
                throw new FormatException("Not a registration link.");
            }
            var query = LinkParts.Query(uri);
            return new RegistrationLink
            {
                Server = query.GetValueOrDefault("server"),
                Username = query.GetValueOrDefault("username") ?? query.GetValueOrDefault("session"),
                Code = query.GetValueOrDefault("code"),
            };
        }
    }

    /// <summary>juralogin://juralogin/authenticate?challenge=&lt;base64&gt;.</summary>
    public class AuthenticationLink
    {
        public AuthenticationChallenge Challenge { get; private set; }

        public static AuthenticationLink From(Uri uri)
        {
            if (LinkParts.Action(uri, true, null) != "authenticate" || !LinkParts.Query(uri).TryGetValue("challenge", out var base64))
            {
                throw new FormatException("Not an authentication link.");
            }
            return new AuthenticationLink { Challenge = Models.Challenge.Decode<AuthenticationChallenge>(base64, "AUTHENTICATION") };
        }
    }

    /// <summary>What a challenge shows: title, body and (for transactions) the transaction text.</summary>
    public class ChallengeData
    {
        public string Title { get; set; }

        public string Body { get; set; }

        public string Data { get; set; }
    }

    /// <summary>A challenge issued by the server: base64 of a small JSON object.</summary>
    public abstract class Challenge
    {
        [JsonPropertyName("server")]
        public string Server { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("purpose")]
        public string Purpose { get; set; }

        [JsonPropertyName("expires")]
        public long ExpiresUnixSeconds { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("body")]
        public string Body { get; set; }

        [JsonPropertyName("data")]
        public string TransactionData { get; set; }

        [JsonIgnore]
        public DateTimeOffset Expires => DateTimeOffset.FromUnixTimeSeconds(ExpiresUnixSeconds);

        [JsonIgnore]
        public ChallengeData Data => new ChallengeData { Title = Title, Body = Body, Data = TransactionData };

        [JsonIgnore]
        public string Base64 { get; private set; }

        internal static T Decode<T>(string base64, params string[] purposes) where T : Challenge
        {
            var text = base64.Trim().Replace('-', '+').Replace('_', '/');
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            var challenge = JsonSerializer.Deserialize<T>(Convert.FromBase64String(text));
            if (challenge == null || string.IsNullOrEmpty(challenge.Id) || string.IsNullOrEmpty(challenge.Server)
                || !Uri.TryCreate(challenge.Server, UriKind.Absolute, out _) || (purposes.Length > 0 && !purposes.Contains(challenge.Purpose)))
            {
                throw new FormatException("Not a challenge of this kind.");
            }
            challenge.Base64 = base64.Trim();
            return challenge;
        }
    }

    public class AuthenticationChallenge : Challenge
    {
        public static Task<bool> IsValidAuthenticationChallengeAsync(string base64)
        {
            try
            {
                Decode<AuthenticationChallenge>(base64, "AUTHENTICATION");
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }

        public static Task<AuthenticationChallenge> FromBase64Async(string base64)
        {
            return Task.FromResult(Decode<AuthenticationChallenge>(base64, "AUTHENTICATION"));
        }
    }

    public class NotificationChallenge : Challenge
    {
        public static NotificationChallenge FromBase64(string base64)
        {
            return Decode<NotificationChallenge>(base64);
        }
    }

    public class TransactionChallenge : Challenge
    {
        public static TransactionChallenge FromBase64(string base64)
        {
            return Decode<TransactionChallenge>(base64);
        }
    }

    /// <summary>A login or transaction request waiting at the server for this device's answer.</summary>
    public class PendingFastAuth
    {
        public string Challenge { get; internal set; }

        public string NotificationTitle { get; internal set; }

        public string NotificationBody { get; internal set; }

        /// <summary>"AUTHENTICATION" or "TRANSACTION".</summary>
        public string Purpose { get; internal set; }

        public FastAuthLicense License { get; internal set; }

        public override bool Equals(object obj)
        {
            return obj is PendingFastAuth other && other.Challenge == Challenge;
        }

        public override int GetHashCode()
        {
            return Challenge?.GetHashCode() ?? 0;
        }
    }
}
