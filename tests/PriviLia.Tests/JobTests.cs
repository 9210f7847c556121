// One test for each job of the app, driven as a user drives the phone.
using System;
using System.IO;
using Xunit;

namespace PriviLia.Tests
{
    /// <summary>
    /// Checks each job of the app from the outside: a test starts phones on a fresh folder or one
    /// from Phone.Installed, sends commands, and asserts on the printed screen, on Server.Status of
    /// a request, or on the server's output. All tests share the one Server of the device
    /// collection, so each registers its own user from Server.Users and creates requests only for
    /// that user. Tests that start several Phone processes on one data folder check what the app
    /// keeps between runs.
    /// </summary>
    [Collection("device")]
    public class JobTests
    {
        readonly Server server;

        /// <summary>
        /// xUnit passes in the collection's shared Server; the tests never dispose it.
        /// </summary>
        public JobTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void FirstStartSetsThePinAndGoesOnToRegistration()
        {
            using var phone = new Phone(this.server);
            phone.Do("start");
            phone.Do("answer Allow");
            Assert.Contains("Enter your desired PIN", phone.Screen);
            // 111111 is refused as too simple, and the OK on the warning dialog is needed before
            // digits are taken again.
            Assert.Contains("too simple", phone.EnterPin("111111"));
            phone.Do("answer OK");
            phone.EnterPin(Phone.Pin);
            Assert.Contains("Confirm the PIN", phone.Screen);
            // A different confirmation such as 246801 is refused; after OK the app asks for the
            // new PIN again, so the next two EnterPin calls choose and then confirm Phone.Pin.
            Assert.Contains("are different", phone.EnterPin("246801"));
            phone.Do("answer OK");
            phone.EnterPin(Phone.Pin);
            Assert.Contains("PIN Successfully Set", phone.EnterPin(Phone.Pin));
            Assert.Contains("page RegistrationPage", phone.Do("answer OK"));
        }

        [Fact]
        public void LaterStartsLogInWithThePinAndCountDownWrongTries()
        {
            // Installed leaves a PIN set and no registration, so the right PIN leads to
            // RegistrationPage.
            var data = Phone.Installed(this.server);
            using (var phone = new Phone(this.server, data))
            {
                Assert.Contains("Enter your PIN", phone.Do("start"));
                // The count of tries carries across restarts: one wrong PIN in the first run shows
                // 9, a wrong PIN in the second run shows 8, so the remaining tries are kept in the
                // data folder.
                Assert.Contains("Wrong PIN. Please, try again. 9", phone.EnterPin("000000"));
            }
            using (var phone = new Phone(this.server, data))
            {
                phone.Do("start");
                Assert.Contains("Wrong PIN. Please, try again. 8", phone.EnterPin("000000"));
                Assert.Contains("page RegistrationPage", phone.EnterPin(Phone.Pin));
            }
        }

        [Fact]
        public void DeviceCredentialLogsInInsteadOfThePin()
        {
            var data = Phone.Installed(this.server);
            // With this launcher option the device credential screen appears in place of the PIN
            // pad, and confirming it logs in.
            using (var phone = new Phone(this.server, data, true, "--secure-lock-screen"))
            {
                phone.Do("start");
                Assert.Contains("device credential screen", phone.Screen);
                Assert.Contains("page RegistrationPage", phone.Do("answer Confirm"));
            }
        }

        [Fact]
        public void SettingsChangesThePin()
        {
            var data = Paths.NewFolder();
            using (var phone = new Phone(this.server, data))
            {
                phone.Setup();
                // back leaves the registration page that Setup lands on, so the Menu button can be
                // tapped.
                phone.Do("back");
                phone.Do("tap Menu");
                phone.Do("tap settings-pin-button");
                // The new PIN is entered twice, to choose and to confirm it.
                phone.EnterPin("246813");
                Assert.Contains("PIN Successfully Set", phone.EnterPin("246813"));
                phone.Do("answer OK");
            }
            using (var phone = new Phone(this.server, data))
            {
                phone.Do("start");
                // The second run checks that the change was stored: the old PIN is now wrong and
                // the new one gets past the PIN page.
                Assert.Contains("Wrong PIN", phone.EnterPin(Phone.Pin));
                Assert.DoesNotContain("page PINCodePage", phone.EnterPin("246813"));
            }
        }

        [Fact]
        public void RegistersADeviceWithUsernameAndCode()
        {
            using var phone = new Phone(this.server).Setup();
            // The registration screen must not show a field with this id.
            Assert.DoesNotContain("register-sever-url", phone.Screen);
            phone.Register("alice", "100001");
            Assert.Contains("Token registered successfully", phone.Screen);
            phone.Do("answer OK");
            Assert.Contains("1 license", phone.WaitFor("page RegisteredDevicesPage"));
        }

        [Fact]
        public void RegistersFromAWhitelistedRegistrationLink()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("link juralogin://juralogin/register?server=https%3A%2F%2Fauthvendor.example&username=dave&code=100004");
            Assert.Contains("Token registered successfully", phone.WaitFor("prompt"));
            Assert.Contains("registration of dave accepted at https://authvendor.example", this.server.Output);
        }

        [Fact]
        public void ScannedOtpauthCodeAddsARotatingToken()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("back");
            phone.OpenScanner();
            // The scan command takes the text that QrCodes.Write gives for the otpauth URI, and OK
            // closes the dialog that follows.
            phone.Do("scan " + QrCodes.Write("otpauth://totp/Shop:alice?secret=JBFHX9CSUMMI2IFV&issuer=Shop"));
            phone.Do("answer OK");
            // Waits until the token list shows a first row; tapping the token then puts its code
            // on the clipboard.
            var first = phone.WaitFor("row 0");
            Assert.Contains("Shop", first);
            phone.Do("tap Shop (alice)");
            Assert.Contains("clipboard:", phone.Screen);
        }

        [Fact]
        public void ScannedAuthenticationCodeSignsTheLogin()
        {
            var data = Paths.NewFolder();
            using (var phone = new Phone(this.server, data).Setup().Register("erin", "100005"))
            {
                phone.Do("answer OK");
                var request = this.server.CreateRequest("erin", extra: "&pending=false");
                phone.OpenScanner();
                // The challenge of a request made for erin is scanned as a QR code, and the server
                // then reports the request accepted.
                phone.Do("scan " + QrCodes.Write(request.GetProperty("challenge").GetString()));
                phone.WaitFor("prompt");
                Assert.Equal("accepted", this.server.Status(request.GetProperty("id").GetString()));
            }
            // An untrusted certificate stays refused even when the user accepts it.
            var insecure = this.server.CreateRequest("erin", extra: "&pending=false");
            // The same data folder, started without the server certificate trusted; the login
            // needs the PIN because this is a new run.
            using (var phone = new Phone(this.server, data, trusted: false))
            {
                phone.Do("start");
                phone.EnterPin(Phone.Pin);
                phone.OpenScanner();
                phone.Do("scan " + QrCodes.Write(insecure.GetProperty("challenge").GetString()));
                Assert.Contains("Connection not secure", phone.Do("answer Accept"));
            }
            // The refused connection leaves the second request pending on the server.
            Assert.Equal("pending", this.server.Status(insecure.GetProperty("id").GetString()));
        }

        [Fact]
        public void AuthenticationLinkSignsTheLoginAfterThePin()
        {
            var data = Phone.Installed(this.server, "frank", "100006");
            var request = this.server.CreateRequest("frank", extra: "&pending=false");
            using (var phone = new Phone(this.server, data))
            {
                // The link is the first command, with no start; the app asks for the PIN before it
                // signs the request.
                phone.Do("link " + request.GetProperty("link").GetString());
                phone.EnterPin(Phone.Pin);
                phone.WaitFor("prompt");
            }
            Assert.Equal("accepted", this.server.Status(request.GetProperty("id").GetString()));
        }

        [Fact]
        public void PendingRequestIsShownAndAnswered()
        {
            using var phone = new Phone(this.server).Setup().Register("grace", "100007");
            phone.Do("answer OK");
            // A request with a title is pending on the server and shows up on the phone without a
            // push; sign-button accepts it.
            var login = this.server.CreateRequest("grace", extra: "&title=Login%20to%20Shop");
            phone.WaitFor("Login to Shop");
            phone.Do("tap sign-button");
            Assert.Equal("accepted", this.server.Status(login.GetProperty("id").GetString()));
            var payment = this.server.CreateRequest("grace", "TRANSACTION", "&title=Pay&data=100%20EUR");
            // The push command hands the app a notification carrying the transaction's challenge,
            // its texts and its purpose; the request's data, 100 EUR, appears, and reject-button
            // makes the server report denied.
            phone.Do("push " + string.Join(" ", "challenge=" + payment.GetProperty("challenge").GetString(), "notification-title=Pay", "notification-body=Pay", "purpose=TRANSACTION"));
            phone.WaitFor("100 EUR");
            phone.Do("tap reject-button");
            Assert.Equal("denied", this.server.Status(payment.GetProperty("id").GetString()));
        }

        [Fact]
        public void GeneralNotificationOpenedFromThePushIsAnswered()
        {
            var data = Phone.Installed(this.server, "heidi", "100008");
            var notice = this.server.CreateRequest("heidi", "GENERAL_NOTIFICATION", "&title=Notice&body=Maintenance");
            var push = notice.GetProperty("push");
            using (var phone = new Phone(this.server, data))
            {
                // The start command carries the fields of the push, the way the app is opened from
                // a notification; the notice then shows its body and is signed.
                phone.Do($"start challenge={push.GetProperty("challenge").GetString()} notification-title=Notice notification-body=Maintenance purpose=GENERAL_NOTIFICATION");
                phone.WaitFor("Maintenance");
                phone.Do("tap sign-button");
            }
            Assert.Equal("accepted", this.server.Status(notice.GetProperty("id").GetString()));
        }
    
        [Fact]
        public void RegisteredInstancesResetThePushTokenAndDeleteALicense()
        {
            using var phone = new Phone(this.server).Setup().Register("ivan", "100009");
            phone.Do("answer OK");
            phone.Do("tap registered-instances-button");
            phone.WaitFor("FastAuth");
            phone.Do("tap FastAuth");
            // Resetting the push token needs two confirmations, and the success dialog needs a
            // third Accept.
            phone.Do("answer Reset FCM Token");
            phone.Do("answer Accept");
            Assert.Contains("The token was updated succesfully.", phone.WaitFor("prompt"));
            phone.Do("answer Accept");
            phone.Do("tap FastAuth");
            phone.Do("answer Delete Token");
            phone.Do("answer Delete");
            // Deleting the only license leaves an empty list, and back shows that no licenses
            // remain.
            Assert.Contains("list (0 rows)", phone.Screen);
            Assert.Contains("No licenses found", phone.Do("back"));
        }

        [Fact]
        public void SettingsFaqAndAboutShowTheirPages()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("back");
            phone.Do("tap Menu");
            // The FAQ page lists 8 questions, and tapping one shows its answer.
            Assert.Contains("list (8 rows)", phone.Do("tap settings-faq-button"));
            Assert.Contains("faq-information: Open Settings", phone.Do("tap How do I change my PIN?"));
            phone.Do("back");
            phone.Do("back");
            Assert.Contains("about-version: 1.0.0", phone.Do("tap settings-about-button"));
            // Tapping url on the About page opens the browser at the authority's site.
            Assert.Contains("browser opened https://www.authority.example", phone.Do("tap url"));
        }

        [Fact]
        public void ExpiredSessionAsksForThePinOnReturn()
        {
            using var phone = new Phone(this.server).Setup();
            phone.Do("back");
            phone.Do("pause");
            // While the app is paused, 25 waits of 5 seconds let 125 seconds pass; on resume the
            // app asks for the PIN again.
            for (var i = 0; i < 25; i++) phone.Do("wait 5");
            Assert.Contains("Enter your PIN", phone.Do("resume"));
        }

        [Fact]
        public void RootedDeviceIsWipedAndTheAppExits()
        {
            var data = Phone.Installed(this.server, "lena", "100012");
            // The build tags make the device look rooted; the app reports it on start and ends.
            using (var phone = new Phone(this.server, data, true, "--build-tags", "test-keys"))
            {
                Assert.Contains("rooted", phone.Do("start"));
                Assert.True(phone.Ended);
            }
            using (var phone = new Phone(this.server, data))
            {
                // On the next run the same PIN still logs in but the app goes back to
                // RegistrationPage, so lena's registration is gone from the data folder.
                phone.Do("start");
                Assert.Contains("page RegistrationPage", phone.EnterPin(Phone.Pin));
            }
        }

        [Fact]
        public void StartBringsThePushTokenUpToDate()
        {
            var data = Phone.Installed(this.server, "judy", "100010");
            var tokens = Path.Combine(data, "push-tokens.txt");
            // Each line of push-tokens.txt is sender=token; the first sender is kept and given a
            // new token, which the app sends to the server on its next start after the PIN, as the
            // server output shows.
            var sender = File.ReadAllLines(tokens)[0].Split('=')[0];
            File.WriteAllText(tokens, sender + "=rotated-token-of-judy\n");
            using (var phone = new Phone(this.server, data))
            {
                phone.Do("start");
                phone.EnterPin(Phone.Pin);
            }
            Assert.Contains("set to rotated-token-of-judy", this.server.Output);
        }
    }
}
