/*
 * Runs the built service as a separate process under mono-service and checks its log and database
 * effects. Start copies the test output directory into a fresh temporary directory, rewrites the
 * WinServiceDelay setting in the copied config and launches the service there. WaitForLog and
 * WaitFor poll until something appears. Stop ends the process through the pid in the lock file,
 * returns its log and deletes the directory, so each test must run Start, then its polling, then
 * Stop, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace EDL.Tests
{
    /// <summary>The service as it runs: EDL.Factory.WinService.exe under mono-service, from a copy of the build with its own config.</summary>
    public class ServiceTests
    {
        public ServiceTests()
        {
            TestDb.Reset();
        }

        private static string Start(string winServiceDelay)
        {
            // A fresh directory per run keeps the lock files and logs of separate runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "edl-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string config = Path.Combine(dir, "EDL.Factory.WinService.exe.config");
            // The replace only matches a config that holds exactly value="5" for WinServiceDelay;
            // any other text leaves the file unchanged, and the service then runs with its own
            // value.
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"WinServiceDelay\" value=\"5\"", "key=\"WinServiceDelay\" value=\"" + winServiceDelay + "\""));
            // -l names the lock file that Stop reads the pid from and -d sets the working
            // directory; the service outlives this call until Stop kills it, which is why the
            // tests poll its log.
            Process.Start("mono-service", string.Format("-l:{0}/service.lock -d:{0} EDL.Factory.WinService.exe", dir)).WaitForExit();
            return dir;
        }

        /// <summary>Reads until the value is there, for up to 30 seconds, and gives it.</summary>
        private static string WaitFor(string what, Func<string> read)
        {
            // 300 tries, 100 ms apart, give the 30 second limit; read returns null until the value
            // is found.
            for (int i = 0; i < 300; i++)
            {
                string value = read();
                if (value != null)
                    return value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The service did not " + what);
        }

        private static void WaitForLog(string dir, string text)
        {
            string file = Path.Combine(dir, "logs", "EDL.Factory.WinService.log");
            // The lambda returns the text only once the log file exists and contains it.
            WaitFor("log: " + text, () => File.Exists(file) && File.ReadAllText(file).Contains(text) ? text : null);
        }

        /// <summary>Sends the service its stop signal, waits for it to end and gives its log.</summary>
        private static string Stop(string dir)
        {
            string lockFile = Path.Combine(dir, "service.lock");
            // kill with no signal option sends SIGTERM to the pid stored in the lock file.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            // Waits up to about 10 seconds for the lock file to disappear, as the sign that the
            // service has ended, then reads the log whether or not it did.
            for (int i = 0; i < 100 && File.Exists(lockFile); i++)
                Thread.Sleep(100);
            string log = File.ReadAllText(Path.Combine(dir, "logs", "EDL.Factory.WinService.log"));
            Directory.Delete(dir, true);
            return log;
        }

        [Fact]
        public void Service_StartsItsLoopUnderMonoService_AndStopsOnItsSignal()
        {
            string dir = Start("1");
            WaitForLog(dir, "--- SeviceMain started ---");
            WaitForLog(dir, "ExecuteTimeTest");
            // Gives the loop time beyond its first pass before the stop, while the final check
            // still expects exactly one time_test row.
            Thread.Sleep(2500);
            string log = Stop(dir);

            Assert.Contains("*** Start of Service ***", log);
            Assert.Contains("--- Stop of Sevice ---", log);
            Assert.DoesNotContain(" ERROR ", log);
            Assert.Equal("1", TestDb.Value("SELECT COUNT(1) FROM edl_apu.time_test"));
        }

        [Fact]
        public void Service_WithANonIntegerDelay_LogsAndMailsTheErrorAndStartsNoLoop()
        {
            // A non-integer delay is the error case; the test waits first for the mail line in the
            // log, then for the outbox row that carries the error text.
            string dir = Start("abc");
            WaitForLog(dir, "MailTo: edl-admin@localhost");
            string recipients = WaitFor("mail its error", () => TestDb.Value("SELECT recipients FROM essrcb.mail_outbox WHERE body LIKE '%WinService Delay must be integer number value.%'"));
            string log = Stop(dir);

            Assert.Contains("WinService Delay must be integer number value.", log);
            // The absence of the loop start line shows the service stopped before its main loop.
            Assert.DoesNotContain("--- SeviceMain started ---", log);
            Assert.Equal("edl-admin@localhost", recipients);
        }
    }
}
