// The rules, branches and error paths the jobs rest on.
using System.IO;
using Xunit;

namespace PriviLia.Tests
{
    /// <summary>
    /// The server is handed in by the "device" collection, whose tests share that one instance and
    /// run one after another.
    /// </summary>
    [Collection("device")]
    public class RuleTests
    {
        readonly Server server;

        public RuleTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void RunsThatWrapPastNineAreTrivialPins()
        {
            using var phone = new Phone(this.server);
            phone.Do("start");
            phone.Do("answer Allow");
            // 789012 counts up and wraps from 9 to 0, so it is refused like a plain run; 109876
            // does the same counting down.
            Assert.Contains("too simple", phone.EnterPin("789012"));
            phone.Do("answer OK");
            Assert.Contains("too simple", phone.EnterPin("109876"));
            phone.Do("answer OK");
            // 112233 is not a run, so it moves on to confirmation.
            Assert.Contains("Confirm the PIN", phone.EnterPin("112233"));
        }

        [Fact]
        public void TenWrongPinsLockTheAppAcrossRestarts()
        {
            // The same installed data is reused by each phone below, so the count of wrong PINs
            // must survive restarts.
            var data = Phone.Installed(this.server);
            using (var phone = new Phone(this.server, data))
            {
                phone.Do("start");
                // Nine wrong PINs leave one attempt, which the screen reports as the trailing 1.
                for (var i = 0; i < 9; i++) phone.EnterPin("000000");
                Assert.Contains("Wrong PIN. Please, try again. 1", phone.Screen);
            }
            using (var phone = new Phone(this.server, data))
            {
                phone.Do("start");
                // The tenth wrong PIN, entered after a restart, triggers the lock.
                phone.EnterPin("000000");
                Assert.Contains("exceeded the maximum number", phone.Screen);
            }
            using (var phone = new Phone(this.server, data))
            {
                // Once locked, the message shows at start with no PIN entry, and dismissing it
                // ends the app.
                Assert.Contains("exceeded the maximum number", phone.Do("start"));
                phone.Do("answer OK");
                Assert.True(phone.Ended);
            }
        }

        [Fact]
        public void RegistrationScreenRulesAndServerRefusals()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("type register-user-name bob");
            phone.Do("tap register-button");
            // Without a registration code, tapping register raises no prompt at all.
            Assert.DoesNotContain("prompt", phone.Screen);
            phone.Do("type register-password 999999");
            phone.Do("tap register-button");
            Assert.Contains("wrong registration code", phone.WaitFor("prompt"));
            phone.Do("answer OK");
            // 100002 makes the server ask for an SMS code; the password entry stays on screen to
            // take it, and 200002 then completes the registration.
            phone.Do("type register-password 100002");
            phone.Do("tap register-button");
            Assert.Contains("Enter the SMS code", phone.WaitFor("toast"));
            Assert.Contains("entry #register-password: [", phone.Screen);
            phone.Do("type register-password 200002");
            phone.Do("tap register-button");
            Assert.Contains("Token registered successfully", phone.WaitFor("prompt"));
        }

        [Fact]
        public void ZeroLicensesAndUnreachableServersGiveTheirMessages()
        {
            // carol is registered with no licenses, so the empty-token message is shown at once.
            using var phone = new Phone(this.server).Setup().Register("carol", "100003");
            Assert.Contains("There are no registered tokens", phone.Screen);
            phone.Do("answer OK");
            // Port 9 on this host is expected to be unreachable, giving the connection failure
            // message.
            phone.Do("link juralogin://juralogin/register?server=https%3A%2F%2Fauthvendor.example%3A9&username=nina&code=100014");
            Assert.Contains("Connection failure", phone.WaitFor("prompt"));
        }

        [Fact]
        public void UntrustedCertificateStopsTheRegistration()
        {
            // With the certificate not trusted, registration stops on the not-secure message.
            using var phone = new Phone(this.server, trusted: false).Setup().Register("oscar", "100015");
            Assert.Contains("Connection not secure", phone.Screen);
        }

        [Fact]
        public void LinkServerOffTheWhitelistIsNotUsed()
        {
            using var phone = new Phone(this.server).Setup();
            // The link names a server that is not whitelisted; the server output shows the
            // registration arriving at the customer server instead.
            phone.Do("link juralogin://juralogin/register?server=https%3A%2F%2Fevil.example&username=mike&code=100013");
            phone.WaitFor("prompt");
            Assert.Contains("registration of mike accepted at https://register.customer.example", this.server.Output);
        }

        [Fact]
        public void UnknownQrCodeAndRefusedCameraGiveTheirMessages()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("back");
            phone.Do("tap scan-button");
            // Refusing the camera gives the permission message; the scanner is then opened
            // normally to scan a plain-text code.
            Assert.Contains("Please, accept camera permission", phone.Do("answer Don't allow"));
            phone.Do("answer OK");
            phone.OpenScanner();
            phone.Do("scan " + QrCodes.Write("hello world"));
            Assert.Contains("The scanned QR code is not valid", phone.WaitFor("prompt"));
        }

        [Fact]
        public void ExpiredChallengeAndLeftRequestsAreRefusedOrDenied()
        {
            using var phone = new Phone(this.server).Setup().Register("pat", "100016");
            phone.Do("answer OK");
            // ttl=1 followed by a two-second wait makes the challenge expire before it is scanned.
            var expired = this.server.CreateRequest("pat", extra: "&pending=false&ttl=1");
            phone.Do("wait 2");
            phone.OpenScanner();
            phone.Do("scan " + QrCodes.Write(expired.GetProperty("challenge").GetString()));
            Assert.Contains("expired", phone.WaitFor("prompt").ToLowerInvariant());
            phone.Do("answer OK");
            // Leaving the request screen with back, without answering, records the request as
            // denied.
            var login = this.server.CreateRequest("pat", extra: "&title=Left%20open");
            phone.WaitFor("Left open");
            phone.Do("back");
            Assert.Equal("denied", this.server.Status(login.GetProperty("id").GetString()));
        }

        [Fact]
        public void TokenListLegendCountsBothKindsOfLicense()
        {
            using var phone = new Phone(this.server).Setup().Register("quinn", "100017");
            phone.Do("answer OK");
            phone.OpenScanner();
            // Scanning a TOTP otpauth code adds a second kind of license next to the registered
            // token, so the legend counts 2.
            phone.Do("scan " + QrCodes.Write("otpauth://totp/Bank:judy?secret=JBFHX9CSUMMI2IFV&issuer=Bank"));
            phone.Do("answer OK");
            Assert.Contains("registered-instances-button: 2 ", phone.Screen);
        }

        [Fact]
        public void SessionExpiresInTheForegroundToo()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("back");
            // 25 waits of 5 seconds with no input add up to 125 seconds, after which the PIN
            // screen returns while the app stays in the foreground.
            for (var i = 0; i < 25; i++) phone.Do("wait 5");
            Assert.Contains("Enter your PIN", phone.Screen);
        }

        [Fact]
        public void InvalidLinkIsReported()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("link juralogin://juralogin/unknown?x=1");
            Assert.Contains("Incorrect registration method", phone.WaitFor("prompt"));
        }
    
        [Fact]
        public void NotificationsPageAdvancesOnlyOnAnAnswerTheServerTakes()
        {
            var data = Phone.Installed(this.server, "rita", "100018");
            var notice = this.server.CreateRequest("rita", "GENERAL_NOTIFICATION", "&title=Notice&body=Maintenance");
            // Starting with these arguments opens the app as if from the push notification
            // carrying the challenge.
            var open = $"start challenge={notice.GetProperty("push").GetProperty("challenge").GetString()} notification-title=Notice notification-body=Maintenance purpose=GENERAL_NOTIFICATION";
            using (var phone = new Phone(this.server, data))
            {
                phone.Do(open);
                phone.WaitFor("Maintenance");
                // Rejecting is answered by the server as denied; opening the same notification
                // again then offers it for signing.
                phone.Do("tap reject-button");
                Assert.Equal("denied", this.server.Status(notice.GetProperty("id").GetString()));
                phone.Do(open);
                phone.WaitFor("Maintenance");
                phone.Do("tap sign-button");
                phone.WaitFor("prompt");
                // After signing, dismissing the prompt shows the notification body.
                Assert.Contains("body: Maintenance", phone.Do("answer OK"));
            }
        }
    }
}
