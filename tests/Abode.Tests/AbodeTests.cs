/*
 * Runs the built program as a child process against a local instance of the cloud service and
 * checks what it prints and saves. The fixture starts that service once for the test class on a
 * free loopback port, waits until it accepts connections, and then sets ABODE_BASE_URL. Each
 * program process started later inherits that variable. Two tests instead call GetJSONItem and
 * wsMessage on an Abode object inside the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Abode.Tests
{
    public class AbodeCloudFixture : IDisposable
    {
        private readonly Process cloud;

        public AbodeCloudFixture()
        {
            // Binding to port 0 lets the system choose a free port; stopping the listener releases
            // it so the service can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string sUrl = "http://127.0.0.1:" + iPort;
            // AbodeCloud.dll must sit beside the test assembly; logging only warnings keeps the
            // service's console quiet.
            cloud = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "AbodeCloud.dll"), "--urls", sUrl, "--Logging:LogLevel:Default=Warning" });
            // Polls until a connection succeeds: failures with i from 0 to 149 are caught and
            // followed by a 200 ms pause, about 30 seconds in all, and the 151st failure escapes
            // the filter and fails the fixture.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", iPort).Dispose();
                    break;
                }
                catch (SocketException) when (i < 150)
                {
                    Thread.Sleep(200);
                }
            }

            // This is set only after the service is listening, so every program process started
            // afterwards inherits a reachable address.
            Environment.SetEnvironmentVariable("ABODE_BASE_URL", sUrl);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, then the fixture waits until the process has
            // exited.
            cloud.Kill(true);
            cloud.WaitForExit();
        }
    }

    public class AbodeTests : IClassFixture<AbodeCloudFixture>
    {
        /// <summary>
        /// Starts the program with the given arguments and returns everything it wrote to standard
        /// output. Standard input is closed first, so a prompt waiting for Enter reads end of input
        /// instead of blocking. Output is read to its end before WaitForExit, so a full pipe cannot
        /// stall the child.
        /// </summary>
        private static string Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Abode.dll"));
            foreach (string sArg in args)
                info.ArgumentList.Add(sArg);

            using (var process = Process.Start(info))
            {
                process.StandardInput.Close();
                string sOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return sOutput;
            }
        }

        /// <summary>
        /// Returns the one output line beginning with sStart, with any trailing carriage return
        /// removed; Single throws when no line or several lines match, which fails the test.
        /// </summary>
        private static string Line(string sOutput, string sStart)
        {
            return sOutput.Split('\n').Select(s => s.TrimEnd('\r')).Single(s => s.StartsWith(sStart));
        }

        [Fact]
        public void OtherNumberOfArgumentsPrintsTheSyntax()
        {
            // One argument instead of two must print the syntax and the exit prompt.
            string sOutput = Run("onlyone");

            Assert.Contains("Command syntax is Abode Username Password", sOutput);
            Assert.Contains("Enter Carriage Return to exit", sOutput);
        }

        [Fact]
        public void SignInFetchesAndSavesDevicesAndPanel()
        {
            string sDevicesFile = Path.Combine(AppContext.BaseDirectory, "Devices.json");
            string sPanelFile = Path.Combine(AppContext.BaseDirectory, "Panel.json");
            // Deleting the files first means the later file checks can pass only if this run wrote
            // them.
            File.Delete(sDevicesFile);
            File.Delete(sPanelFile);

            // These credentials must match an account in the service's accounts.json.
            string sOutput = Run("user@example.com", "secret");

            string sDevices = Line(sOutput, "Devices ");
            Assert.Contains("\"name\":\"Front Door\"", sDevices);
            Assert.Contains("\"name\":\"Hallway Motion\"", sDevices);
            string sPanel = Line(sOutput, "Panel ");
            Assert.Contains("\"area_1\":\"standby\"", sPanel);
            // Each saved file must hold exactly the JSON printed after its label, with no extra
            // newline.
            Assert.Equal(sDevices, "Devices " + File.ReadAllText(sDevicesFile));
            Assert.Equal(sPanel, "Panel " + File.ReadAllText(sPanelFile));
        }

        [Fact]
        public void MfaAccountIsReportedAndNothingFetched()
        {
            // This account has an MFA type, so sign-in stops after the login call and no devices
            // are fetched.
            string sOutput = Run("mfa@example.com", "secret");

            Assert.Contains("mfa@example.com is logged in and requires google_authenticator Multi-Factor Authentication", sOutput);
            Assert.DoesNotContain("Devices ", sOutput);
        }

        [Fact]
        public void WrongPasswordIsReportedAndNothingFetched()
        {
            string sOutput = Run("user@example.com", "wrong");

            Assert.Contains("Abode REST Error for /api/auth2/login", sOutput);
            Assert.DoesNotContain("Devices ", sOutput);
        }

        [Fact]
        public void GetJSONItemReadsEachKindOfValue()
        {
            var abode = new Abode();

            // Strings come back without quotes, numbers come back as digits whether the key is
            // first or last, an array comes back as its items joined by commas, and a missing key
            // comes back as an empty string.
            Assert.Equal("abc", abode.GetJSONItem("token", "{\"token\":\"abc\",\"n\":12}"));
            Assert.Equal("12", abode.GetJSONItem("n", "{\"n\":12,\"token\":\"abc\"}"));
            Assert.Equal("12", abode.GetJSONItem("n", "{\"token\":\"abc\",\"n\":12}"));
            Assert.Equal("1,2", abode.GetJSONItem("list", "{\"list\":[1,2]}"));
            Assert.Equal("", abode.GetJSONItem("missing", "{\"n\":12}"));
        }

        [Fact]
        public void WsMessagePrintsTheMessage()
        {
            var abode = new Abode();
            // Console.Out is replaced by a StringWriter and restored in finally, so a failing call
            // cannot leave later tests writing into it.
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                abode.wsMessage("{\"event\":\"device.update\"}");
            }
            finally
            {
                Console.SetOut(original);
            }

            // The message must be printed unchanged, followed by a single newline.
            Assert.Equal("{\"event\":\"device.update\"}" + Environment.NewLine, writer.ToString());
        }
    }
}
