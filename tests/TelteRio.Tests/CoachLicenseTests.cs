/*
 * Tests the coach's licence against the licence server stand-in on a free loopback port: an
 * activation refused with the server's reason, the key kept, stored and checked again on
 * Restart and a day later, refusals without a key or a server, and deactivation. The stand-in
 * prints each request it gets, which is how these tests see what was sent. Nothing is licensed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// The "Coach" collection keeps these tests from running alongside other coach tests, because
    /// they share the coach's static Instance, accounts, bars and clock.
    /// </summary>
    [Collection("Coach")]
    public class CoachLicenseTests : CoachFixture
    {
        /// <summary>
        /// This is the reason the test server gives for every refusal. The tests expect the coach's
        /// Why to carry it through unchanged.
        /// </summary>
        private const string Refused = "licence server stand-in: no licence is granted here";

        /// <summary>
        /// Lazy starts the server once per test run, on the first read of Value. Later tests reuse
        /// the same address.
        /// </summary>
        private static readonly Lazy<string> Server = new Lazy<string>(() =>
        {
            // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe is stopped so the server thread can bind that same port.
            probe.Stop();
            // The thread is a background thread, so Main can keep serving without holding the test
            // process open.
            new Thread(() => TelteRio.LicenseServer.Program.Main(new[] { "http://127.0.0.1:" + port + "/" })) { IsBackground = true }.Start();
            // This polls until a TCP connect succeeds, which means the server is listening.
            Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
            // The address has no trailing slash. It is the value the tests put in
            // TELTERIO_LICENSE_SERVER.
            return "http://127.0.0.1:" + port;
        });

        private string KeyFile { get { return Path.Combine(DataDir, "license.json"); } }

        private static void Until(Func<bool> done)
        {
            // This polls at most 200 times, 50 ms apart (about 10 seconds), and stops as soon as
            // done is true. It never throws on timeout, so a slow or missing result shows up in
            // the assertion that follows.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        }

        /// <summary>
        /// The licence view stays Busy while a request is out. This waits for the answer so that
        /// State() compares settled values.
        /// </summary>
        private void Answered() { Until(() => !Coach.LicenseState().Busy); }

        // Runs act with the output captured until expect shows up in it.
        private static string Heard(Action act, string expect)
        {
            TextWriter old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            // The server prints from its own thread. Reading under a lock on Console.Out keeps the
            // read from overlapping a write through the synchronized writer.
            Func<string> text = () => { lock (Console.Out) return w.ToString(); };
            // The wait is needed because the request is printed asynchronously. The finally
            // restores the old writer even if act throws.
            try { act(); Until(() => text().Contains(expect)); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }

        private object[] State()
        {
            LicenseView v = Coach.LicenseState();
            // Put together in this order, one Assert.Equal can check Licensed, Required, Valid,
            // Busy, Key and Why at once.
            return new object[] { Coach.Licensed, v.Required, v.Valid, v.Busy, v.Key, v.Why };
        }

        [Fact]
        public void Activate_IsRefusedWithTheServersReason_KeyKeptStoredAndCheckedAgain()
        {
            // This must be set before Start, because the fixture clears the variable for every
            // test.
            Environment.SetEnvironmentVariable("TELTERIO_LICENSE_SERVER", Server.Value);
            Start();
            Assert.Equal(new object[] { false, true, false, false, "", "" }, State());

            // The key is passed with spaces around it. The printed request holds "TR-7", so the
            // coach trims the key before sending it.
            Assert.Contains("activate {\"key\": \"TR-7\"", Heard(() => Coach.ActivateLicense(" TR-7 "), "activate"));
            Answered();
            Assert.Equal(new object[] { false, true, false, false, "TR-7", Refused }, State());
            // The trimmed key is saved under "key" in license.json even though activation was
            // refused.
            Assert.Equal("TR-7", ((Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(KeyFile)))["key"]);

            // Restart reads the stored key and sends a check, not a new activation.
            Assert.Contains("check {\"key\": \"TR-7\"", Heard(Coach.Restart, "check"));
            Answered();
            Assert.Equal(new object[] { false, true, false, false, "TR-7", Refused }, State());

            // Moving the host clock 25 hours ahead is enough on its own to make the coach send
            // another check.
            Assert.Contains("check {\"key\": \"TR-7\"", Heard(() => Globals.Now = Globals.Now.AddHours(25), "check"));
            Answered();
            Assert.False(Coach.Licensed);
        }

        [Fact]
        public void Activate_WithoutAKeyOrAServer_IsRefused()
        {
            Start();
            // A blank key is refused locally: a message, no stored key and no request.
            Coach.ActivateLicense("  ");
            Assert.Equal(new object[] { false, true, false, false, "", "" }, State());
            Assert.Equal("Paste your license key first.", Coach.LicenseState().Message);
            Assert.False(File.Exists(KeyFile));

            // The fixture left no server address, so the refusal reason is local, yet the key is
            // still kept.
            Coach.ActivateLicense("TR-7");
            Answered();
            Assert.Equal(new object[] { false, true, false, false, "TR-7", "no licence server set" }, State());
        }

        [Fact]
        public void Deactivate_ReleasesTheSeatAndForgetsTheKey()
        {
            Environment.SetEnvironmentVariable("TELTERIO_LICENSE_SERVER", Server.Value);
            Start();
            Coach.ActivateLicense("TR-7");
            Answered();
            // Deactivation sends a request with the key, deletes license.json, clears the key and
            // sets Why to "deactivated".
            Assert.Contains("deactivate {\"key\": \"TR-7\"", Heard(Coach.DeactivateLicense, "deactivate"));
            Assert.False(File.Exists(KeyFile));
            Assert.Equal(new object[] { false, true, false, false, "", "deactivated" }, State());

            // With no key file left, Restart has nothing to check and the deactivated state stays.
            Coach.Restart();
            Assert.Equal(new object[] { false, true, false, false, "", "deactivated" }, State());
        }
    }
}
