// Stand-in for the FastAuth SDK's entry point and storage (not served): registration at a server and
// of otpauth tokens; licenses and device keys kept as JSON/PEM in the device's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FastAuthSDK.Models;

namespace FastAuthSDK
{
    /// <summary>
    /// Registers devices and one-time-password tokens and keeps them in a JSON file under the
    /// device data folder, or under ./.data when that folder is null. CrossFastAuthSDK lazily
    /// builds one implementation, and InitializeForPerformance only forces that build. Server
    /// registration trims the URL and its trailing slashes, posts the user and code to
    /// /fastauth/register, and then handles each offered license: it makes a P-256 key pair, gets a
    /// push token for the license's sender id, posts the public key to /fastauth/activate, and only
    /// after that stores the license with its private key as a PEM file. Every read and every
    /// change in LicenseStorage passes one semaphore. Each change rereads the whole list, applies
    /// the edit and rewrites the file.
    /// </summary>
    public interface IFastAuthSDK
    {
        IStorage Storage { get; }

        /// <summary>Registers this device for a user with a one-time code; pushTokenFactory gets a license's FCM sender id.</summary>
        Task<IList<License>> RegisterAsync(string serverUrl, string username, string password, Func<string, Task<string>> pushTokenFactory, bool allowAnyHTTPSCertificate = false);

        Task<TOTPLicense> RegisterAsync(OTPAuthLink link, bool allowDuplicates = true, string friendlyName = null);
    }

    public interface IStorage
    {
        Task<IList<License>> GetLicensesAsync();

        Task<IList<FastAuthLicense>> GetFastAuthLicensesAsync();

        Task<IList<TOTPLicense>> GetTOTPLicensesAsync();

        Task DeleteLicenseAsync(License license);

        Task ClearAsync();
    }

    public static class CrossFastAuthSDK
    {
        static readonly Lazy<IFastAuthSDK> current = new Lazy<IFastAuthSDK>(() => new FastAuthSDKImplementation());

        public static IFastAuthSDK Current => current.Value;

        public static void InitializeForPerformance()
        {
            _ = current.Value;
        }
    }

    internal sealed class FastAuthSDKImplementation : IFastAuthSDK
    {
        public IStorage Storage => LicenseStorage.Instance;

        public async Task<IList<License>> RegisterAsync(string serverUrl, string username, string password, Func<string, Task<string>> pushTokenFactory, bool allowAnyHTTPSCertificate = false)
        {
            var server = serverUrl.Trim().TrimEnd('/');
            var reply = await ServerApi.PostAsync<ServerApi.RegisterReply>(server, "/fastauth/register", new { username, code = password }, allowAnyHTTPSCertificate);
            var licenses = new List<License>();
            foreach (var offered in reply.Licenses ?? new List<ServerApi.OfferedLicense>())
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var pushToken = pushTokenFactory == null ? null : await pushTokenFactory(offered.FcmSenderId);
                await ServerApi.PostAsync<ServerApi.Empty>(server, "/fastauth/activate", new
                {
                    serialNumber = offered.SerialNumber,
                    activationCode = offered.ActivationCode,
                    publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                    pushToken,
                }, allowAnyHTTPSCertificate);
                var license = new FastAuthLicense
                {
                    SerialNumber = offered.SerialNumber,
                    Server = server,
                    Username = username,
                    FcmSenderId = offered.FcmSenderId,
                    PushToken = pushToken,
                };
                await LicenseStorage.Instance.AddAsync(license, key.ExportPkcs8PrivateKeyPem());
                licenses.Add(license);
            }
            return licenses;
        }

        public async Task<TOTPLicense> RegisterAsync(OTPAuthLink link, bool allowDuplicates = true, string friendlyName = null)
        {
            if (!allowDuplicates)
            {
                var existing = (await Storage.GetTOTPLicensesAsync()).FirstOrDefault(l => l.Secret == link.Secret && l.Issuer == link.Issuer && l.Account == link.Account);
                if (existing != null)
                {
                    return existing;
                }
            }
            var license = new TOTPLicense
            {
                SerialNumber = "TOTP-" + Guid.NewGuid().ToString("N"),
                Issuer = link.Issuer,
                Account = link.Account,
                FriendlyName = friendlyName ?? (string.IsNullOrEmpty(link.Issuer) ? link.Account : link.Issuer + " (" + link.Account + ")"),
                Secret = link.Secret,
                Algorithm = link.Algorithm,
                Digits = link.Digits,
                Period = link.Period,
            };
            await LicenseStorage.Instance.AddAsync(license, null);
            return license;
        }
    }

    /// <summary>Licenses in &lt;data folder&gt;/FastAuthSDK/licenses.json, each FastAuth key in keys/&lt;serial&gt;.pem.</summary>
    internal sealed class LicenseStorage : IStorage
    {
        internal static readonly LicenseStorage Instance = new LicenseStorage();

        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        static string Folder => Path.Combine(Android.StandIn.DeviceScreen.DataFolder ?? "./.data", "FastAuthSDK");

        static string LicensesFile => Path.Combine(Folder, "licenses.json");

        static string KeyFile(string serial) => Path.Combine(Folder, "keys", serial + ".pem");

        public async Task<IList<License>> GetLicensesAsync()
        {
            await gate.WaitAsync();
            try
            {
                return Read();
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task<IList<FastAuthLicense>> GetFastAuthLicensesAsync()
        {
            return (await GetLicensesAsync()).OfType<FastAuthLicense>().ToList();
        }

        public async Task<IList<TOTPLicense>> GetTOTPLicensesAsync()
        {
            return (await GetLicensesAsync()).OfType<TOTPLicense>().ToList();
        }

        public Task DeleteLicenseAsync(License license)
        {
            return Change(list =>
            {
                list.Remove(license);
                File.Delete(KeyFile(license.SerialNumber));
            });
        }

        public Task ClearAsync()
        {
            return Change(list =>
            {
                list.Clear();
                if (Directory.Exists(Path.Combine(Folder, "keys")))
                {
                    Directory.Delete(Path.Combine(Folder, "keys"), true);
                }
            });
        }

        internal Task AddAsync(License license, string privateKeyPem)
        {
            return Change(list =>
            {
                if (privateKeyPem != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(KeyFile(license.SerialNumber)));
                    File.WriteAllText(KeyFile(license.SerialNumber), privateKeyPem);
                }
                list.Add(license);
            });
        }

        /// <summary>Stores a new push token of a FastAuth license.</summary>
        internal Task SetPushTokenAsync(FastAuthLicense license, string pushToken)
        {
            license.PushToken = pushToken;
            return Change(list =>
            {
                foreach (var stored in list.OfType<FastAuthLicense>().Where(l => l.Equals(license)))
                {
                    stored.PushToken = pushToken;
                }
            });
        }

        /// <summary>The device key of a FastAuth license.</summary>
        internal ECDsa LoadKey(FastAuthLicense license)
        {
            var path = KeyFile(license.SerialNumber);
            if (!File.Exists(path))
            {
                throw new Exceptions.TokenNotAssociatedException();
            }
            var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(path));
            return key;
        }

        async Task Change(Action<List<License>> change)
        {
            await gate.WaitAsync();
            try
            {
                var list = Read();
                change(list);
                Directory.CreateDirectory(Folder);
                File.WriteAllText(LicensesFile, JsonSerializer.Serialize(list));
            }
            finally
            {
                gate.Release();
            }
        }

        static List<License> Read()
        {
            return File.Exists(LicensesFile) ? JsonSerializer.Deserialize<List<License>>(File.ReadAllText(LicensesFile)) : new List<License>();
        }
    }
}
