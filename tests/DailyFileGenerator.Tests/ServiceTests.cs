/*
 * Service-level tests. One runs the built DailyFileGenerator.exe under mono-service and stops it
 * with SIGTERM. The others call TestStats.WorkProcess directly and inspect the log table through
 * LogLines. Each TestStats is halted in finally, so its timer cannot tick into a later test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static lorbeLor.Tests.StandIns;

namespace lorbeLor.Tests
{
    [Collection("stand-ins")]
    public class ServiceTests : ServiceTest
    {
        public ServiceTests(StandIns standIns) : base(standIns) { }

        [Fact]
        public void StartsTicksAndStopsUnderMonoService()
        {
            Config(msTimeDelay: 1000);
            Service(ThisService, "OFF", 0, 1);
            // The net48 build of the service, taken from the same configuration folder the tests
            // were built in.
            string bin = Path.Combine(Root, "src", "DailyFileGenerator", "bin", Configuration, "net48");
            // A fresh lock file per run. mono-service writes the process id into it, and the test
            // reads that id to signal the service.
            string lockFile = Path.Combine(Path.GetTempPath(), "statsgenerator-" + Guid.NewGuid().ToString("N") + ".lock");
            // --no-daemon keeps mono-service in the foreground, so this Process handle tracks the
            // service itself.
            var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:\"{lockFile}\" -d:\"{bin}\" DailyFileGenerator.exe") { UseShellExecute = false });
            try
            {
                // Polls every 200 ms, for up to 30 s (150 tries), until the first tick is logged.
                for (int i = 0; i < 150 && !LogLines().Contains("PROCESS: IN CURRENT TICK = 1"); i++)
                    Thread.Sleep(200);
                Assert.Contains("StatsProgram: StatsProgram Service Started", LogLines());
                Assert.Contains("PROCESS: IN CURRENT TICK = 1", LogLines());

                // The "Stoped" log line checked afterwards shows the SIGTERM reached the service's
                // stop path.
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.Contains("StatsProgram: StatsProgram Service Stoped", LogLines());
            }
            finally
            {
                // Kills a service that did not stop, so it cannot hold the port or the database
                // for later tests.
                if (!service.HasExited)
                    service.Kill();
                File.Delete(lockFile);
            }
        }

        [Fact]
        public void TickWritesTheHeartbeatAndTakesTheNextIntervalFromTheConfiguration()
        {
            // 654321 is distinctive, so the log line below proves the next interval came from the
            // configuration. The service is OFF, with a heartbeat 60 minutes old.
            Config(msTimeDelay: 654321, ambassadorReport: true, notificationReport: true);
            Service(ThisService, "OFF", 60, 1);
            var stats = new TestStats();
            try
            {
                stats.WorkProcess(null, EventArgs.Empty);
                var heartbeat = DateTime.ParseExact((string)Rows(Data, "select srv_dateProcessed from StatsGenerator_SrvDetails")[0][0], "yyyyMMddHHmmssfff", null);
                Assert.True(DateTime.Now - heartbeat < TimeSpan.FromMinutes(1));
                // isProcessON is False because this service is OFF.
                Assert.Contains("PROCESS: OUT isProcessON = False NEXT TICK = 2 IN 654321 ms", LogLines());
                Assert.False(Directory.Exists(AppData));   // only a service that is ON runs the reports
                Assert.DoesNotContain(LogLines(), l => l.StartsWith("Error Log"));   // the connection strings were read

                // Without a configuration row, the tick logs the error and falls back to 60000 ms.
                // The tick count still moves from 2 to 3.
                Exec(Data, "delete from StatsGenerator_Config");
                stats.WorkProcess(null, EventArgs.Empty);
                Assert.Contains("ERROR: Couldnt get StatsGenerator configuration-Didnt Run The Service  NEXT TICK = 3 IN 60000 ms", LogLines());
            }
            finally
            {
                stats.Halt();
            }
        }

        [Fact]
        public void ATickThatFailsIsLoggedAndTheTimerGoesOn()
        {
            // A negative delay makes the tick fail; the test expects that failure to be logged and
            // the timer to keep ticking.
            Config(msTimeDelay: -1);
            Service(ThisService, "OFF", 0, 1);
            var stats = new TestStats();
            try
            {
                stats.WorkProcess(null, EventArgs.Empty);
                Assert.Contains(LogLines(), l => l.StartsWith("Error Log StatsGenerator Process: ") && l.Length > "Error Log StatsGenerator Process: ".Length);

                // the next tick, at the timerTick interval; waited for to its end, so that it does not turn the timer on after Halt
                for (int i = 0; i < 50 && LogLines().Count(l => l.StartsWith("Error Log StatsGenerator Process: ")) < 2; i++)
                    Thread.Sleep(200);
                // Two "TICK = 1" lines show that the failed tick did not advance the count.
                Assert.Equal(2, LogLines().Count(l => l == "PROCESS: IN CURRENT TICK = 1"));
            }
            finally
            {
                stats.Halt();
            }
        }

        [Fact]
        public void StepsAndErrorsAreLoggedUnderTheServiceName()
        {
            var functions = new Functions();
            Assert.True(functions.InsertLogs("Step", "did something"));
            Assert.True(functions.InsertErrorLogs("Error Log", new InvalidOperationException("went wrong")));

            var rows = Rows(Logs, "select ApplicationName, FunctionName, Description, Date from StatsGenerator_Logs order by ID");
            Assert.Equal(new[] { "Step did something", "Error Log went wrong" }, rows.Select(r => r[1] + " " + r[2]));
            Assert.All(rows, r => Assert.Equal(ThisService, r[0]));
            // Log dates are yyMMddHHmmss text, and ApplicationName is the service name on both
            // rows.
            Assert.All(rows, r => Assert.True(DateTime.Now - DateTime.ParseExact((string)r[3], "yyMMddHHmmss", null) < TimeSpan.FromMinutes(1)));
        }
    }
}
