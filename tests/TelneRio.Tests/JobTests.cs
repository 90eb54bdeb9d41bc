/*
 * Runs the built service end to end under mono-service and checks what it does to the program it
 * supervises. Each fact builds a ServiceFolder, starts the host with Start, and then polls the
 * service log or files written by the program. Stop sends SIGTERM and waits, and Dispose kills a
 * host that is still running before deleting the folder. Every wait polls every 100 ms and fails
 * after 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TelneRio.Tests
{
    /// <summary>
    /// Each job runs a copy of the built TelneRio.exe under mono-service, in a folder of its own,
    /// with a TelneRio.conf beside it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartRunsProgramAndStopKillsItsTreeAndDetachedCopies()
        {
            // The shell writes its own pid, the pid of a background sleep, and NODE_ENV. It then
            // waits, so the program leaves a child process for Stop to kill.
            using (var service = new ServiceFolder("/bin/sh", "-c \"sleep 600 & echo $$ $! $NODE_ENV > started; wait\""))
            {
                service.Start();
                service.WaitForLog("Service started.");
                // The fields are shell pid, sleep pid, and NODE_ENV.
                var started = service.WaitForFile("app/started").Split(' ');
                // The test passes no NODE_ENV, so "production" must come from the service.
                Assert.Equal("production", started[2]);
                // This second copy of app/prog runs outside the service. It blocks on its
                // redirected stdin, so it ends only if Stop kills processes running that
                // executable.
                var detached = Process.Start(new ProcessStartInfo(service.Program, "-c \"read line\"") { UseShellExecute = false, RedirectStandardInput = true });

                service.Stop();

                Assert.True(detached.WaitForExit(5000));
                // Alive treats a zombie as dead, so a killed but unreaped pid still passes.
                Assert.False(ServiceFolder.Alive(int.Parse(started[0])));
                Assert.False(ServiceFolder.Alive(int.Parse(started[1])));
                service.WaitForLog("Service stopped.");
            }
        }

        [Fact]
        public void RestartsProgramUntilRetriesRunOut()
        {
            // Runs exit with 1, 10, 1: the 10 resets the count, so a limit of 1 allows three runs.
            using (var service = new ServiceFolder("/bin/sh", "-c \"echo run >> runs; [ $(wc -l < runs) = 2 ] && exit 10; exit 1\"", "RetriesCountOnFailure=1"))
            {
                service.Start();
                // The host exits by itself once retries run out, and its exit code is checked
                // next.
                Assert.True(service.Host.WaitForExit(60000));
                Assert.Equal(1, service.Host.ExitCode);
                Assert.Equal(3, File.ReadAllLines(service.Path("app/runs")).Length);
                service.WaitForLog("Resetting retry attempts counter, exit code received");
                service.WaitForLog("Retry attempts finished, stopping service..");
            }
        }

        [Fact]
        public void DailyResetCountsTheDayFromItself()
        {
            // The clock starts two days back, then jumps to now: the first exit resets the count,
            // and a second exit the same day finds the limit of 1 reached.
            using (var service = new ServiceFolder("/bin/sh", "-c \"echo $$ > pid; exec sleep 600\"", "RetriesCountOnFailure=1"))
            {
                // libfaketime re-reads this offset file on every call because FAKETIME_NO_CACHE=1.
                // DONT_FAKE_MONOTONIC=1 leaves the monotonic clock real, so waits and timeouts
                // keep working.
                var clock = service.Path("clock");
                File.WriteAllText(clock, "-2d");
                service.Start("LD_PRELOAD=/usr/lib/x86_64-linux-gnu/faketime/libfaketime.so.1", "FAKETIME_TIMESTAMP_FILE=" + clock, "FAKETIME_NO_CACHE=1", "DONT_FAKE_MONOTONIC=1");
                service.WaitForLog("Service started.");
                // The service has already recorded its start two days back. Switching the offset
                // file to +0 moves its clock to now.
                File.WriteAllText(clock, "+0");
                Action killProgram = () =>
                {
                    // Because the pid file is deleted, the next call waits for the pid written by
                    // the restarted run. exec makes that pid the sleep process itself.
                    var pid = int.Parse(service.WaitForFile("app/pid"));
                    File.Delete(service.Path("app/pid"));
                    Process.GetProcessById(pid).Kill();
                };
                killProgram();
                service.WaitForLog("Resetting retry attempts counter - more than 1 day passed.");
                killProgram();
                Assert.True(service.Host.WaitForExit(10000));
                Assert.Equal(1, service.Host.ExitCode);
            }
        }

        [Fact]
        public void StaysUpWhenProgramFilesAreMissing()
        {
            // With a null program, app/ exists but holds no prog file.
            using (var service = new ServiceFolder(null, ""))
            {
                service.Start();
                service.WaitForLog("Missing application files, cannot start service.");
                // The pause shows that the host stays running after the missing-files message
                // instead of exiting.
                Thread.Sleep(1000);
                Assert.False(service.Host.HasExited);
                service.Stop();
                service.WaitForLog("Service stopped.");
            }
        }

        [Fact]
        public void DebugVariableLogsProgramOutput()
        {
            using (var service = new ServiceFolder("/bin/sh", "-c \"echo to-stdout; echo to-stderr >&2; exec sleep 600\""))
            {
                // The variable name ends in the ApplicationName "App". Both stdout and stderr are
                // expected in logs/App_debug.log.
                service.Start("FENBENO_DEBUG_App=1");
                service.WaitForLog("Service started.");
                var debugLog = service.Path("logs/App_debug.log");
                service.WaitFor(() => File.Exists(debugLog) && new[] { "to-stdout", "to-stderr" }.All(File.ReadAllLines(debugLog).Contains));
                service.Stop();
            }
        }

        [Fact]
        public void OversizedServiceLogIsMovedAsideAtStart()
        {
            using (var service = new ServiceFolder(null, ""))
            {
                Directory.CreateDirectory(service.Path("logs"));
                using (var log = File.Create(service.Path("logs/App.log")))
                {
                    // SetLength gives the log a size of 100000001 bytes without writing its
                    // content.
                    log.SetLength(100000001);
                }

                service.Start();
                service.WaitForLog("Missing application files, cannot start service.");
                var archived = Directory.GetFiles(service.Path("logs"), "*_App.log").Single();
                // The moved file is named with 14 digits followed by _App.log, and it keeps its
                // full size.
                Assert.Matches(@"/\d{14}_App\.log$", archived);
                Assert.Equal(100000001, new FileInfo(archived).Length);
                Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] : Initializing service\.\.$", File.ReadLines(service.Path("logs/App.log")).First());
                service.Stop();
            }
        }
    }

    /// <summary>
    /// A temporary folder holding TelneRio.exe, its TelneRio.conf and, in app/, a copy of the
    /// program that it runs (none when the program is null).
    /// </summary>
    sealed class ServiceFolder : IDisposable
    {
        /// <summary>
        /// The GUID makes a new folder for every instance, so facts never share files.
        /// </summary>
        readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelneRio-" + Guid.NewGuid().ToString("N"));
        public readonly string Program;
        public Process Host;

        public ServiceFolder(string program, string arguments, params string[] moreSettings)
        {
            Directory.CreateDirectory(Path("app"));
            Program = Path("app/prog");
            // A copy under app/ gives the program an executable path of its own, separate from
            // /bin/sh.
            if (program != null) File.Copy(program, Program);
            File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelneRio.exe"), Path("TelneRio.exe"));
            // moreSettings lines are appended after the defaults.
            File.WriteAllLines(Path("TelneRio.conf"), new[] {
                "ApplicationName=App", "ProcessExecutable=prog", "ProcessWorkingDirectory=" + Path("app"),
                "ProcessArguments=" + arguments, "LogDirectory=" + Path("logs") }.Concat(moreSettings));
        }

        public string Path(string relative)
        {
            return System.IO.Path.Combine(root, relative);
        }

        /// <param name="environment">NAME=value settings for the service's environment.</param>
        public void Start(params string[] environment)
        {
            // --no-daemon keeps mono-service in the foreground, so Host is the service process
            // that the tests wait on and kill.
            var start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0} -d:{1} {2}", Path("lock"), root, Path("TelneRio.exe"))) { UseShellExecute = false };
            // The name is the text before the first '=', and the value is the rest. For example,
            // "FAKETIME_NO_CACHE=1" sets FAKETIME_NO_CACHE to "1".
            foreach (var setting in environment) start.EnvironmentVariables[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
            Host = Process.Start(start);
        }

        public void Stop()
        {
            // SIGTERM, not Kill, so the service runs its stop path and logs "Service stopped.".
            Process.Start("kill", "-TERM " + Host.Id).WaitForExit();
            Assert.True(Host.WaitForExit(30000));
        }

        public void WaitFor(Func<bool> condition)
        {
            // The condition is checked before the timeout assert. Checks at waited 0 through 29900
            // can pass, and a false check at 30000 fails.
            for (var waited = 0; !condition(); waited += 100)
            {
                Assert.True(waited < 30000, "timed out");
                Thread.Sleep(100);
            }
        }

        public void WaitForLog(string line)
        {
            var log = Path("logs/App.log");
            // Log lines look like "[yyyy-MM-dd HH:mm:ss] : message", so a match on the " : "
            // suffix skips the timestamp.
            WaitFor(() => File.Exists(log) && File.ReadLines(log).Any(l => l.EndsWith(" : " + line)));
        }

        public string WaitForFile(string relative)
        {
            // A trailing newline shows that the shell's echo has finished writing. Trim drops that
            // newline.
            WaitFor(() => File.Exists(Path(relative)) && File.ReadAllText(Path(relative)).EndsWith("\n"));
            return File.ReadAllText(Path(relative)).Trim();
        }

        /// <summary>Running, and not a zombie waiting to be reaped.</summary>
        public static bool Alive(int pid)
        {
            var stat = "/proc/" + pid + "/stat";
            // In /proc/pid/stat the state follows the closing parenthesis of the command name. " Z
            // " there marks a zombie, and a missing file means the process has gone.
            return File.Exists(stat) && !Regex.IsMatch(File.ReadAllText(stat), @"\) Z ");
        }

        public void Dispose()
        {
            // This kills a host left running when a fact failed before Stop.
            if (Host != null && !Host.HasExited) Host.Kill();
            Directory.Delete(root, true);
        }
    }
}
