// Test helpers: the stand-in device running the app, driven by typed commands, and the server
// replacement started with the users the tests need.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace PriviLia.Tests
{
    /// <summary>
    /// Starts the two processes the tests need and talks to them. Server runs the server
    /// replacement from its built dll, waits until it prints that it is listening, and answers
    /// admin calls over plain HTTP; xUnit makes one Server for the whole device collection. Phone
    /// runs the launcher on a data folder, writes one command per line to its input and treats its
    /// output up to a ready marker as the current screen. A Phone needs a running Server first,
    /// because the phone's SSL_CERT_FILE is the certificate file handed to the server with
    /// --cert-out.
    /// </summary>
    public static class Paths
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// AppContext.BaseDirectory is the net10.0 output folder, so its parent names the build
        /// configuration: .../bin/Debug/net10.0/ gives Debug, and Output then loads the other
        /// projects from the same configuration as the tests.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        /// <summary>
        /// Every project is expected to be built for net10.0 in that configuration; for example
        /// ("stubs/FastAuthServer", "FastAuthServer") gives
        /// Root/stubs/FastAuthServer/bin/Debug/net10.0/FastAuthServer.dll.
        /// </summary>
        public static string Output(string project, string assembly) =>
            Path.Combine(Root, project, "bin", Configuration, "net10.0", assembly + ".dll");

        static string FindRoot()
        {
            // Walks up from the test output until a folder holds PriviLia.sln; if none does up to
            // the drive root, dir becomes null and the loop throws NullReferenceException.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PriviLia.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static string NewFolder()
        {
            // A new GUID folder on every call, so a Phone given it starts as a fresh install with
            // no PIN or registration.
            var path = Path.Combine(Path.GetTempPath(), "privilia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>The server replacement on 127.0.0.1:443, shared by all tests (users differ per test).</summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// The admin API listens here on plain HTTP for CreateRequest and Status, apart from port
        /// 443 that the app uses.
        /// </summary>
        public const int AdminPort = 18080;
        /// <summary>
        /// Each entry goes to the server as one --user argument; the number after the colon is the
        /// code a test registers that user with, so alice registers with 100001. Each test uses its
        /// own user so that tests sharing this one server never see each other's requests.
        /// </summary>
        public static readonly string[] Users =
        {
            "alice:100001", "bob:100002,challenge=Enter the SMS code:200002", "carol:100003,licenses=0",
            "dave:100004", "erin:100005", "frank:100006", "grace:100007", "heidi:100008", "ivan:100009",
            "judy:100010", "ken:100011", "lena:100012", "mike:100013", "nina:100014", "oscar:100015",
            "pat:100016", "quinn:100017", "rita:100018",
        };
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        static readonly HttpClient http = new HttpClient();
        public string CertificateFile { get; }

        public Server()
        {
            // The test process itself trusts the certificate at SSL_CERT_FILE (test.runsettings).
            this.CertificateFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Path.Combine(Paths.NewFolder(), "server.pem");
            // Whether the path came from SSL_CERT_FILE or a new temp folder, its folder is created
            // so the file named by --cert-out can be written there.
            Directory.CreateDirectory(Path.GetDirectoryName(this.CertificateFile));
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Paths.Output("stubs/FastAuthServer", "FastAuthServer"));
            foreach (var arg in new[] { "--port", "443", "--admin-port", AdminPort.ToString(), "--cert-out", this.CertificateFile,
                "--host", "register.customer.example", "--host", "authvendor.example", "--expire-seconds", "120" })
                info.ArgumentList.Add(arg);
            // Every user is passed as a separate pair of arguments, --user then the entry, giving
            // 36 arguments for the 18 users.
            foreach (var user in Users) { info.ArgumentList.Add("--user"); info.ArgumentList.Add(user); }
            this.process = Process.Start(info);
            // The handlers are attached before BeginOutputReadLine so no line is lost; the
            // constructor then blocks until a stdout line contains "listening", up to 60 seconds,
            // and otherwise fails with everything the server has printed.
            var ready = new ManualResetEventSlim();
            this.process.OutputDataReceived += (s, e) =>
            {
                lock (this.output) this.output.AppendLine(e.Data);
                // e.Data is null once the stream ends, hence the null check before Contains.
                if (e.Data != null && e.Data.Contains("listening")) ready.Set();
            };
            this.process.ErrorDataReceived += (s, e) => { lock (this.output) this.output.AppendLine(e.Data); };
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), "server did not start: " + this.Output);
        }

        /// <summary>
        /// The output handlers append on other threads, so reads take the same lock.
        /// </summary>
        public string Output { get { lock (this.output) return this.output.ToString(); } }

        /// <summary>Creates a request as the web site does; returns its JSON answer.</summary>
        public JsonElement CreateRequest(string user, string purpose = "AUTHENTICATION", string extra = "")
        {
            // Blocks on .Result until the admin API answers; extra is appended as it stands, so it
            // must begin with & and be URL-encoded, as in "&title=Login%20to%20Shop". A
            // non-success answer throws from EnsureSuccessStatusCode.
            var answer = http.PostAsync($"http://127.0.0.1:{AdminPort}/admin/requests?user={user}&purpose={purpose}{extra}", null).Result;
            answer.EnsureSuccessStatusCode();
            return JsonDocument.Parse(answer.Content.ReadAsStringAsync().Result).RootElement;
        }

        /// <summary>
        /// Returns only the "status" field of the request, which the tests compare with "accepted",
        /// "denied" or "pending".
        /// </summary>
        public string Status(string id) =>
            JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{AdminPort}/admin/requests/{id}").Result)
                .RootElement.GetProperty("status").GetString();

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; an InvalidOperationException from Kill is
            // swallowed so disposing the fixture does not fail the run.
            try { this.process.Kill(true); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("device")] share one Server, made before the first of their
    /// tests and disposed after the last, and xUnit runs the tests of one collection one at a time.
    /// </summary>
    [CollectionDefinition("device")]
    public sealed class DeviceCollection : ICollectionFixture<Server> { }

    /// <summary>The stand-in device with the app installed, driven as a user drives a phone.</summary>
    public sealed class Phone : IDisposable
    {
        /// <summary>
        /// Setup sets this PIN, and later starts log in with it; tests use other digits such as
        /// 000000 for wrong tries.
        /// </summary>
        public const string Pin = "135790";
        readonly Process process;
        /// <summary>
        /// Filled by the output handler on a reader thread and drained by ReadScreen;
        /// CompleteAdding at end of output makes TryTake return false at once instead of waiting
        /// out its timeout.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public string Data { get; }
        public string Screen { get; private set; } = "";
        public bool Ended { get; private set; }

        public Phone(Server server, string data = null, bool trusted = true, params string[] options)
        {
            this.Data = data ?? Paths.NewFolder();
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Paths.Output("stubs/Android/Launcher", "PriviLia.Launcher"));
            info.ArgumentList.Add("--data");
            info.ArgumentList.Add(this.Data);
            foreach (var option in options) info.ArgumentList.Add(option);
            // With trusted false, SSL_CERT_FILE is removed from the launcher's environment even if
            // the test process has it, so the app meets the server certificate without trusting
            // it.
            if (trusted) info.Environment["SSL_CERT_FILE"] = server.CertificateFile;
            else info.Environment.Remove("SSL_CERT_FILE");
            this.process = Process.Start(info);
            this.process.OutputDataReceived += (s, e) => { if (e.Data == null) this.lines.CompleteAdding(); else this.lines.Add(e.Data); };
            // Standard error is redirected and read only to be thrown away, so the launcher cannot
            // block on a full error pipe.
            this.process.ErrorDataReceived += (s, e) => { };
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();
            // Reads the first screen before returning, so that every later Do reads exactly the
            // screen that its own command produced.
            this.ReadScreen();
        }

        /// <summary>Types one command and returns the screen printed after it.</summary>
        public string Do(string command)
        {
            // After the app has ended no command is written; the last screen comes back unchanged,
            // which also stops WaitFor's loop.
            if (this.Ended) return this.Screen;
            this.process.StandardInput.WriteLine(command);
            this.process.StandardInput.Flush();
            return this.ReadScreen();
        }

        /// <summary>
        /// Gathers lines until "--- ready ---", or until "--- app ended ---", which also sets
        /// Ended; lines starting with "&gt; " are left out. If no line arrives within 60 seconds,
        /// or the output has closed, it returns what it has gathered so far.
        /// </summary>
        string ReadScreen()
        {
            var screen = new StringBuilder();
            while (this.lines.TryTake(out var line, TimeSpan.FromSeconds(60)))
            {
                if (line == "--- ready ---") break;
                if (line == "--- app ended ---") { this.Ended = true; break; }
                if (!line.StartsWith("> ")) screen.AppendLine(line);
            }
            return this.Screen = screen.ToString();
        }

        /// <summary>Waits a second at a time until the screen shows the text.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            // Sends "wait 1" at most seconds times, stopping as soon as the screen holds the text
            // or the app has ended; with the default 20 that is at most 20 commands, after which
            // the assertion fails if the text never appeared.
            for (var i = 0; i < seconds && !this.Screen.Contains(text) && !this.Ended; i++) this.Do("wait 1");
            Assert.Contains(text, this.Screen);
            return this.Screen;
        }

        public string EnterPin(string pin)
        {
            // Each digit is its own tap command, so the screen returned is the one after the last
            // digit.
            foreach (var digit in pin) this.Do("tap " + digit);
            return this.Screen;
        }

        /// <summary>First start of a fresh install: sets the PIN and lands where the app goes next.</summary>
        public Phone Setup(string pin = Pin)
        {
            // start, allow the first prompt, choose the PIN, confirm it with the same digits, then
            // close the success dialog with OK.
            this.Do("start");
            this.Do("answer Allow");
            this.EnterPin(pin);
            this.EnterPin(pin);
            Assert.Contains("PIN", this.Screen);
            this.Do("answer OK");
            return this;
        }

        /// <summary>
        /// A phone whose app has had its first start (and, with a user, a registration) and is closed
        /// again; returns its data folder for the starts that follow.
        /// </summary>
        public static string Installed(Server server, string user = null, string code = null)
        {
            // The using declaration disposes the phone, quitting the launcher, before the folder
            // reaches the caller, so the next Phone on this folder starts the app again on the
            // same stored data.
            var data = Paths.NewFolder();
            using var phone = new Phone(server, data).Setup();
            if (user != null) phone.Register(user, code);
            return data;
        }

        /// <summary>Registers the user with the built-in server from the registration screen.</summary>
        public Phone Register(string user, string code)
        {
            // The code goes into the register-password field; WaitFor then waits up to 20 seconds
            // for the dialog that reports the result.
            this.Do($"type register-user-name {user}");
            this.Do($"type register-password {code}");
            this.Do("tap register-button");
            this.WaitFor("prompt");
            return this;
        }

        /// <summary>Opens the camera from the token list, granting the camera permission first.</summary>
        public string OpenScanner()
        {
            // If the first tap shows an [Allow] choice, the camera permission was asked, so it is
            // allowed and the button tapped again; when the permission is already granted the
            // first tap opens the camera.
            if (this.Do("tap scan-button").Contains("[Allow]"))
            {
                this.Do("answer Allow");
                this.Do("tap scan-button");
            }
            return this.Screen;
        }

        public void Dispose()
        {
            // Asks the launcher to quit and gives it 10 seconds before killing the tree; the
            // IOException catch covers an input pipe that is already closed.
            if (!this.process.HasExited)
            {
                try { this.process.StandardInput.WriteLine("quit"); this.process.StandardInput.Flush(); } catch (IOException) { }
                if (!this.process.WaitForExit(10000)) this.process.Kill(true);
            }
        }
    }
}
