// Stand-in for the FastAuth SDK's server calls (not served): pending requests, signed Accept/Deny
// answers and push-token updates over HTTPS to the server of each license.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;

namespace FastAuthSDK
{
    public static class Core
    {
        public static Task AcceptFastAuthAuthenticationChallengeAsync(AuthenticationChallenge challenge, bool? allowAnyHTTPSCertificate = null, IList<string> selectedOptions = null, IList<string> enteredValues = null, string comment = null)
        {
            return AnswerAsync(null, challenge, true, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        public static Task DenyFastAuthAuthenticationChallengeAsync(AuthenticationChallenge challenge, bool? allowAnyHTTPSCertificate = null, IList<string> selectedOptions = null, IList<string> enteredValues = null, string comment = null)
        {
            return AnswerAsync(null, challenge, false, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        public static Task AcceptFastAuthNotificationChallengeAsync(NotificationChallenge challenge, bool? allowAnyHTTPSCertificate = null, IList<string> selectedOptions = null, IList<string> enteredValues = null, string comment = null)
        {
            return AnswerAsync(null, challenge, true, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        public static Task DenyFastAuthNotificationChallengeAsync(NotificationChallenge challenge, bool? allowAnyHTTPSCertificate = null, IList<string> selectedOptions = null, IList<string> enteredValues = null, string comment = null)
        {
            return AnswerAsync(null, challenge, false, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        public static Task AcceptPendingFastAuthAsync(PendingFastAuth pending, bool? allowAnyHTTPSCertificate = null, IList<string> selectedOptions = null, IList<string> enteredValues = null, string comment = null)
        {
            return AnswerAsync(pending.License, TransactionChallenge.FromBase64(pending.Challenge), true, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        public static Task DenyPendingFastAuthAsync(PendingFastAuth pending, bool? allowAnyHTTPSCertificate = null, IList<string> selectedOptions = null, IList<string> enteredValues = null, string comment = null)
        {
            return AnswerAsync(pending.License, TransactionChallenge.FromBase64(pending.Challenge), false, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        /// <summary>The login and transaction requests waiting at the license's server.</summary>
        public static async Task<IList<PendingFastAuth>> GetPendingFastAuthsAsync(FastAuthLicense license, bool allowAnyHTTPSCertificate = false)
        {
            var reply = await ServerApi.PostAsync<ServerApi.PendingReply>(license.Server, "/fastauth/pending", new { serialNumber = license.SerialNumber }, allowAnyHTTPSCertificate);
            return (reply.Pending ?? new List<ServerApi.PendingItem>()).Select(p => new PendingFastAuth
            {
                Challenge = p.Challenge,
                NotificationTitle = p.NotificationTitle,
                NotificationBody = p.NotificationBody,
                Purpose = p.Purpose,
                License = license,
            }).ToList();
        }

        /// <summary>For every FastAuth license: asks the factory for the token of its sender id and sends it when it changed.</summary>
        public static async Task<IList<UpdateFCMTokenResult>> UpdateFCMTokenAsync(Func<string, Task<string>> pushTokenFactory, bool allowAnyHTTPSCertificate = false)
        {
            var results = new List<UpdateFCMTokenResult>();
            foreach (var license in await LicenseStorage.Instance.GetFastAuthLicensesAsync())
            {
                var status = UpdateFCMTokenStatus.Failed;
                try
                {
                    var token = await pushTokenFactory(license.FcmSenderId);
                    if (token == license.PushToken)
                    {
                        status = UpdateFCMTokenStatus.Unchanged;
                    }
                    else if (token != null)
                    {
                        await ServerApi.PostAsync<ServerApi.Empty>(license.Server, "/fastauth/pushtoken", new { serialNumber = license.SerialNumber, pushToken = token }, allowAnyHTTPSCertificate);
                        await LicenseStorage.Instance.SetPushTokenAsync(license, token);
                        status = UpdateFCMTokenStatus.Updated;
                    }
                }
                catch (Exception)
                {
                }
                results.Add(new UpdateFCMTokenResult { License = license, Status = status });
            }
            return results;
        }

        /// <summary>Signs "&lt;challenge id&gt;:ACCEPT" or ":DENY" with the license's key and sends it to its server.</summary>
        static async Task AnswerAsync(FastAuthLicense license, Challenge challenge, bool accept, bool? allowAny, IList<string> selectedOptions, IList<string> enteredValues, string comment)
        {
            license ??= await FindLicenseAsync(challenge);
            var answer = accept ? "ACCEPT" : "DENY";
            string signature;
            using (var key = LicenseStorage.Instance.LoadKey(license))
            {
                signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge.Id + ":" + answer), HashAlgorithmName.SHA256));
            }
            await ServerApi.PostAsync<ServerApi.Empty>(license.Server, "/fastauth/answer", new
            {
                serialNumber = license.SerialNumber,
                challengeId = challenge.Id,
                answer,
                signature,
                selectedOptions,
                enteredValues,
                comment,
            }, allowAny ?? false);
        }

        /// <summary>The newest FastAuth license of the challenge's user at the challenge's server.</summary>
        static async Task<FastAuthLicense> FindLicenseAsync(Challenge challenge)
        {
            var authority = new Uri(challenge.Server).Authority;
            var license = (await LicenseStorage.Instance.GetFastAuthLicensesAsync()).LastOrDefault(l =>
                string.Equals(new Uri(l.Server).Authority, authority, StringComparison.OrdinalIgnoreCase)
                && string.Equals(l.Username, challenge.Username, StringComparison.OrdinalIgnoreCase));
            return license ?? throw new TokenNotAssociatedException();
        }
    }

    /// <summary>JSON over HTTPS to a FastAuth server; maps certificate failures and the server's refusals.</summary>
    internal static class ServerApi
    {
        internal sealed class Empty
        {
        }

        internal sealed class OfferedLicense
        {
            public string SerialNumber { get; set; }

            public string FcmSenderId { get; set; }

            public string ActivationCode { get; set; }
        }

        internal sealed class RegisterReply
        {
            public List<OfferedLicense> Licenses { get; set; }
        }

        internal sealed class PendingItem
        {
            public string Challenge { get; set; }

            public string NotificationTitle { get; set; }

            public string NotificationBody { get; set; }

            public string Purpose { get; set; }
        }

        internal sealed class PendingReply
        {
            public List<PendingItem> Pending { get; set; }
        }

        sealed class Refusal
        {
            public string Error { get; set; }

            public string Code { get; set; }

            public string ReplyMessage { get; set; }
        }

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        internal static async Task<T> PostAsync<T>(string server, string path, object body, bool allowAnyCertificate)
        {
            var certificateFailed = false;
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                {
                    certificateFailed = errors != SslPolicyErrors.None && !allowAnyCertificate;
                    return allowAnyCertificate || errors == SslPolicyErrors.None;
                },
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            HttpResponseMessage response;
            try
            {
                response = await client.PostAsJsonAsync(server.TrimEnd('/') + path, body, Json);
            }
            catch (HttpRequestException e) when (certificateFailed || e.InnerException is System.Security.Authentication.AuthenticationException)
            {
                throw new InvalidCertificateException("The server's certificate is not trusted: " + server, e);
            }
            using (response)
            {
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<T>(Json) ?? Activator.CreateInstance<T>();
                }
                Refusal refusal = null;
                try
                {
                    refusal = await response.Content.ReadFromJsonAsync<Refusal>(Json);
                }
                catch (Exception)
                {
                }
                if (refusal?.Code != null)
                {
                    throw new AuthenticationException(refusal.Code, refusal.ReplyMessage);
                }
                if (refusal?.Error != null)
                {
                    throw SignatureException.For(refusal.Error);
                }
                throw new HttpRequestException("The server answered " + (int)response.StatusCode + " " + response.ReasonPhrase, null, response.StatusCode);
            }
        }
    }
}
