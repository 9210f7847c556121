// Stand-in for the FastAuth authentication server (not available): registers devices of the users given on
// the command line, keeps their login/transaction/notification requests and verifies the signed answers.
// HTTPS for the SDK on 127.0.0.1:<port>; plain HTTP on 127.0.0.1:<admin-port> for whoever plays the web site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FastAuthServer
{
    /// <summary>
    /// Runs a local server whose state sits in static dictionaries under one lock. Each --user
    /// registers once: first its code, then any further challenge codes in turn, where a wrong code
    /// restarts at the first, before it gets its number of device serials and activation codes.
    /// Activation stores a device's public key once, and the pending, answer and push-token calls
    /// need an activated device. POST /admin/requests builds a base64 JSON challenge, and an answer
    /// must carry ACCEPT or DENY and an ECDSA SHA-256 signature over "id:answer" before the request
    /// is marked. A middleware keeps /fastauth on the HTTPS port and /admin on the plain one.
    /// </summary>
    public static class Program
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        static readonly Dictionary<string, Request> Requests = new Dictionary<string, Request>();
        static readonly string[] Purposes = { "AUTHENTICATION", "TRANSACTION", "GENERAL_NOTIFICATION" };
        static int port = 443, adminPort = 8080, expireSeconds = 300;
        static string senderId = "123456789012";
        static readonly List<string> Hosts = new List<string>();

        public static int Main(string[] args)
        {
            var certOut = "fastauth-server.pem";
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); i++; break;
                    case "--admin-port": adminPort = int.Parse(value); i++; break;
                    case "--host": Hosts.Add(value); i++; break;
                    case "--cert-out": certOut = value; i++; break;
                    case "--expire-seconds": expireSeconds = int.Parse(value); i++; break;
                    case "--sender-id": senderId = value; i++; break;
                    case "--user": AddUser(value); i++; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i] + "; see README.md");
                        return 2;
                }
            }
            if (Hosts.Count == 0)
            {
                Hosts.AddRange(new[] { "register.customer.example", "localhost" });
            }
            var certificate = MakeCertificate();
            File.WriteAllText(certOut, certificate.ExportCertificatePem());

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions());
            builder.Logging.ClearProviders().AddConsole().SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate));
                k.Listen(IPAddress.Loopback, adminPort);
            });
            var app = builder.Build();
            app.Use(async (context, next) =>
            {
                var path = context.Request.Path.Value ?? "";
                var local = context.Connection.LocalPort;
                if ((path.StartsWith("/admin") && local != adminPort) || (path.StartsWith("/fastauth") && local != port))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                await next();
            });
            app.MapPost("/fastauth/register", (RegisterBody b, HttpContext c) => Register(b, "https://" + c.Request.Host));
            app.MapPost("/fastauth/activate", (ActivateBody b) => Activate(b));
            app.MapPost("/fastauth/pending", (DeviceBody b) => Pending(b));
            app.MapPost("/fastauth/answer", (AnswerBody b) => Answer(b));
            app.MapPost("/fastauth/pushtoken", (DeviceBody b) => PushToken(b));
            app.MapPost("/admin/requests", (string user, string purpose, string title, string body, string data, int? ttl, bool? pending)
                => CreateRequest(user, purpose ?? "AUTHENTICATION", title, body, data, ttl ?? expireSeconds, pending ?? true));
            app.MapGet("/admin/requests/{id}", (string id) => RequestStatus(id));
            app.Start();
            Console.WriteLine($"FastAuthServer listening on https://127.0.0.1:{port} (hosts {string.Join(", ", Hosts)}), "
                + $"admin on http://127.0.0.1:{adminPort}, certificate in {Path.GetFullPath(certOut)}");
            app.WaitForShutdown();
            return 0;
        }

        /// <summary>NAME:CODE[,challenge=MESSAGE:CODE2]...[,licenses=N]</summary>
        static void AddUser(string spec)
        {
            var parts = spec.Split(',');
            var first = parts[0].Split(':', 2);
            var user = new User { Name = first[0], Code = first[1] };
            foreach (var part in parts.Skip(1))
            {
                if (part.StartsWith("challenge="))
                {
                    var step = part.Substring("challenge=".Length);
                    var colon = step.LastIndexOf(':');
                    user.Steps.Add((step.Substring(0, colon), step.Substring(colon + 1)));
                }
                else if (part.StartsWith("licenses="))
                {
                    user.Licenses = int.Parse(part.Substring("licenses=".Length));
                }
                else
                {
                    throw new ArgumentException("bad --user part: " + part);
                }
            }
            Users[user.Name] = user;
        }

        static X509Certificate2 MakeCertificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            Hosts.ForEach(names.AddDnsName);
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        }

        static IResult Reject(string code, string message) => Results.Json(new { code, replyMessage = message }, statusCode: 401);

        static IResult Refuse(string error) => Results.Json(new { error }, statusCode: 400);

        static IResult Register(RegisterBody b, string server)
        {
            lock (Gate)
            {
                if (b.Username == null || !Users.TryGetValue(b.Username, out var user))
                {
                    return Reject("ACCESS_REJECT", "Unknown user or wrong registration code.");
                }
                if (user.Used)
                {
                    return Reject("ACCESS_REJECT", "This registration code has already been used.");
                }
                var expected = user.Step == 0 ? user.Code : user.Steps[user.Step - 1].Code;
                if (b.Code != expected)
                {
                    user.Step = 0;
                    Console.WriteLine($"registration of {user.Name} refused: wrong code");
                    return Reject("ACCESS_REJECT", "Unknown user or wrong registration code.");
                }
                if (user.Step < user.Steps.Count)
                {
                    Console.WriteLine($"registration of {user.Name}: further code asked");
                    return Reject("ACCESS_CHALLENGE", user.Steps[user.Step++].Message);
                }
                user.Used = true;
                user.Server = server;
                var licenses = Enumerable.Range(0, user.Licenses).Select(_ =>
                {
                    var device = new Device { Serial = "FA-" + RandomNumberGenerator.GetHexString(16), User = user.Name, ActivationCode = RandomNumberGenerator.GetHexString(32) };
                    Devices[device.Serial] = device;
                    return new { serialNumber = device.Serial, fcmSenderId = senderId, activationCode = device.ActivationCode };
                }).ToList();
                Console.WriteLine($"registration of {user.Name} accepted at {server}: {licenses.Count} license(s)");
                return Results.Json(new { licenses });
            }
        }

        static IResult Activate(ActivateBody b)
        {
            lock (Gate)
            {
                if (b.SerialNumber == null || !Devices.TryGetValue(b.SerialNumber, out var device) || device.PublicKey != null || device.ActivationCode != b.ActivationCode)
                {
                    return Refuse("TOKEN_NOT_ASSOCIATED");
                }
                using (var key = ECDsa.Create())
                {
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(b.PublicKey), out _);
                }
                device.PublicKey = b.PublicKey;
                device.PushToken = b.PushToken;
                Console.WriteLine($"device {device.Serial} of {device.User} activated, push token {b.PushToken ?? "(none)"}");
                return Results.Json(new { });
            }
        }

        static Device FindDevice(string serial)
        {
            return serial != null && Devices.TryGetValue(serial, out var device) && device.PublicKey != null ? device : null;
        }

        static IResult Pending(DeviceBody b)
        {
            lock (Gate)
            {
                var device = FindDevice(b.SerialNumber);
                if (device == null)
                {
                    return Refuse("TOKEN_NOT_ASSOCIATED");
                }
                var pending = Requests.Values.Where(r => r.User == device.User && r.Listed && r.Purpose != "GENERAL_NOTIFICATION" && StatusOf(r) == "pending")
                    .OrderBy(r => r.Created)
                    .Select(r => new { challenge = r.Challenge, notificationTitle = r.Title, notificationBody = r.Body, purpose = r.Purpose });
                return Results.Json(new { pending });
            }
        }

        static IResult Answer(AnswerBody b)
        {
            lock (Gate)
            {
                var device = FindDevice(b.SerialNumber);
                if (device == null)
                {
                    return Refuse("TOKEN_NOT_ASSOCIATED");
                }
                if (b.ChallengeId == null || !Requests.TryGetValue(b.ChallengeId, out var request))
                {
                    return Refuse("CHALLENGE_NOT_FOUND_OR_SIGNED");
                }
                if (!string.Equals(request.User, device.User, StringComparison.OrdinalIgnoreCase))
                {
                    return Refuse("CHALLENGE_NOT_BELONG_TO_USER");
                }
                var status = StatusOf(request);
                if (status == "expired")
                {
                    return Refuse("CHALLENGE_EXPIRED");
                }
                if (status != "pending")
                {
                    return Refuse("CHALLENGE_NOT_FOUND_OR_SIGNED");
                }
                using (var key = ECDsa.Create())
                {
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(device.PublicKey), out _);
                    var signed = Encoding.UTF8.GetBytes(b.ChallengeId + ":" + b.Answer);
                    byte[] signature;
                    try
                    {
                        signature = Convert.FromBase64String(b.Signature ?? "");
                    }
                    catch (FormatException)
                    {
                        signature = Array.Empty<byte>();
                    }
                    if ((b.Answer != "ACCEPT" && b.Answer != "DENY") || !key.VerifyData(signed, signature, HashAlgorithmName.SHA256))
                    {
                        Console.WriteLine($"request {request.Id}: signature of device {device.Serial} does not verify");
                        return Refuse("SIGNATURE_VERIFICATION_FAILED");
                    }
                }
                request.Status = b.Answer == "ACCEPT" ? "accepted" : "denied";
                request.Serial = device.Serial;
                request.SelectedOptions = b.SelectedOptions;
                request.EnteredValues = b.EnteredValues;
                request.Comment = b.Comment;
                Console.WriteLine($"request {request.Id} ({request.Purpose}) {request.Status} by {device.User} on device {device.Serial}");
                return Results.Json(new { });
            }
        }

        static IResult PushToken(DeviceBody b)
        {
            lock (Gate)
            {
                var device = FindDevice(b.SerialNumber);
                if (device == null)
                {
                    return Refuse("TOKEN_NOT_ASSOCIATED");
                }
                device.PushToken = b.PushToken;
                Console.WriteLine($"push token of device {device.Serial} ({device.User}) {(b.PushToken == null ? "reset" : "set to " + b.PushToken)}");
                return Results.Json(new { });
            }
        }

        static string StatusOf(Request r) => r.Status == "pending" && DateTimeOffset.UtcNow >= r.Expires ? "expired" : r.Status;

        static IResult CreateRequest(string userName, string purpose, string title, string body, string data, int ttl, bool listed)
        {
            lock (Gate)
            {
                if (userName == null || !Users.TryGetValue(userName, out var user))
                {
                    return Results.Json(new { error = "unknown user " + userName }, statusCode: 404);
                }
                if (!Purposes.Contains(purpose))
                {
                    return Results.Json(new { error = "purpose must be one of " + string.Join(", ", Purposes) }, statusCode: 400);
                }
                var request = new Request
                {
                    Id = Guid.NewGuid().ToString("N"),
                    User = user.Name,
                    Purpose = purpose,
                    Title = title ?? (purpose == "AUTHENTICATION" ? "Login request" : purpose == "TRANSACTION" ? "Transaction request" : "Notification"),
                    Body = body ?? (purpose == "AUTHENTICATION" ? "Do you want to log in?" : ""),
                    Created = DateTimeOffset.UtcNow,
                    Expires = DateTimeOffset.UtcNow.AddSeconds(ttl),
                    Listed = listed,
                };
                var server = user.Server ?? "https://" + Hosts[0] + (port == 443 ? "" : ":" + port);
                var json = JsonSerializer.Serialize(new
                {
                    server, username = user.Name, id = request.Id, purpose, expires = request.Expires.ToUnixTimeSeconds(),
                    title = request.Title, body = request.Body, data,
                });
                request.Challenge = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                Requests[request.Id] = request;
                var link = purpose == "AUTHENTICATION" ? "juralogin://juralogin/authenticate?challenge=" + Uri.EscapeDataString(request.Challenge) : null;
                var push = new Dictionary<string, string>
                {
                    ["challenge"] = request.Challenge, ["notification-title"] = request.Title, ["notification-body"] = request.Body, ["purpose"] = purpose,
                };
                var tokens = Devices.Values.Where(d => d.User == user.Name && d.PushToken != null).Select(d => d.PushToken).ToList();
                Console.WriteLine($"request {request.Id} ({purpose}) for {user.Name}, expires in {ttl} s");
                Console.WriteLine("  challenge: " + request.Challenge);
                if (link != null)
                {
                    Console.WriteLine("  link: " + link);
                }
                Console.WriteLine($"  push to [{string.Join(", ", tokens)}]: {JsonSerializer.Serialize(push)}");
                return Results.Json(new { id = request.Id, challenge = request.Challenge, link, push, pushTokens = tokens });
            }
        }

        static IResult RequestStatus(string id)
        {
            lock (Gate)
            {
                if (!Requests.TryGetValue(id, out var r))
                {
                    return Results.Json(new { error = "unknown request " + id }, statusCode: 404);
                }
                return Results.Json(new
                {
                    id = r.Id, user = r.User, purpose = r.Purpose, status = StatusOf(r), serialNumber = r.Serial,
                    selectedOptions = r.SelectedOptions, enteredValues = r.EnteredValues, comment = r.Comment,
                });
            }
        }

        sealed class User
        {
            public string Name, Code, Server;
            public List<(string Message, string Code)> Steps = new List<(string, string)>();
            public int Licenses = 1, Step;
            public bool Used;
        }

        sealed class Device
        {
            public string Serial, User, ActivationCode, PublicKey, PushToken;
        }

        sealed class Request
        {
            public string Id, User, Purpose, Title, Body, Challenge, Serial, Comment, Status = "pending";
            public DateTimeOffset Created, Expires;
            public bool Listed;
            public IList<string> SelectedOptions, EnteredValues;
        }

        public sealed record RegisterBody(string Username, string Code);

        public sealed record ActivateBody(string SerialNumber, string ActivationCode, string PublicKey, string PushToken);

        public sealed record DeviceBody(string SerialNumber, string PushToken);

        public sealed record AnswerBody(string SerialNumber, string ChallengeId, string Answer, string Signature, IList<string> SelectedOptions, IList<string> EnteredValues, string Comment);
    }
}
