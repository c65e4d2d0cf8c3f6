/*
 * Starts Service.exe under mono-service in debug mode inside a fresh temporary home that has conf
 * and log directories, through a shell that sends all of its output to gateway.out. Before the
 * start, gateway variables inherited from the test process are cleared, defaults are set, and then
 * the caller's overrides are applied. Tests poll the service log and the output file through
 * ReadShared and WaitFor, and the gateway's PID is parsed back out of that log. Dispose kills the
 * service, kills the gateway if the log named one that is still alive, and then deletes the home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Service.Tests
{
    /// <summary>
    /// Starts the built Service.exe under mono-service --debug with a home of its own, as a user
    /// does, and ends whatever it started when disposed.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// Resolved next to the test assembly, so the service under test is whichever build was
        /// copied beside the tests.
        /// </summary>
        public static readonly string ServiceExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.exe");
        public const string MainClass = "org.norvalin.gateway.server.WindowsMain";
        public static readonly string JavaStandIn = Path.Combine(RepoRoot(), "stubs", "java");

        public readonly string Home;
        readonly string outputFile;
        readonly Process mono;

        public ServiceRun(IDictionary<string, string> env, string args = "", Action<string> prepareHome = null)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own home,
            // lock file and log, and concurrent runs cannot read each other's output.
            Home = Path.Combine(Path.GetTempPath(), "service-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Home, "conf"));
            Directory.CreateDirectory(Path.Combine(Home, "log"));
            if (prepareHome != null)
            {
                // Runs after conf and log exist but before the process starts, so anything it
                // places is present when the service looks for it.
                prepareHome(Home);
            }
            outputFile = Path.Combine(Home, "gateway.out");

            // The shell is what lets stdout and stderr go to outputFile, and -l: puts the lock
            // file in this run's home; args land after the exe, e.g. "7.1.2".
            var info = new ProcessStartInfo("/bin/sh");
            // exec keeps the PID ours: mono-service itself execs mono.
            info.Arguments = String.Format("-c \"exec mono-service -l:{0}/service.lock --debug {1} {2} > {3} 2>&1\"",
                Home, ServiceExe, args, outputFile);
            // Must be false for EnvironmentVariables to take effect.
            info.UseShellExecute = false;
            foreach (string name in new[] { "KWIC_HOME", "GATEWAY_OPTS", "GATEWAY_FEATURES", "JAVA_LIBRARY_PATH", "GATEWAY_JAVA_OPTS", "GATEWAY_JAVA_HOME" })
            {
                // Clearing these first means values from the developer's own environment cannot
                // change what a test sees.
                info.EnvironmentVariables.Remove(name);
            }
            info.EnvironmentVariables["KWIC_HOME"] = Home;
            info.EnvironmentVariables["GATEWAY_JAVA_HOME"] = JavaStandIn;
            // MONO_IOMAP=all lets Mono resolve the backslash paths the service builds, such as
            // "\bin\java.exe".
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Caller entries are applied last, so they override the defaults above; a null value
            // removes the variable altogether.
            foreach (var pair in env)
            {
                if (pair.Value == null)
                {
                    info.EnvironmentVariables.Remove(pair.Key);
                }
                else
                {
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            // Because of the exec, this process's Id is the PID of mono-service itself.
            mono = Process.Start(info);
        }

        public int Pid
        {
            get { return mono.Id; }
        }

        public string Log
        {
            get { return ReadShared(Path.Combine(Home, "log", "service.log")); }
        }

        // What the gateway stand-in printed: its working directory, then one argument a line.
        public string[] GatewayOutput
        {
            // Only '\n' separates entries, and empty entries are dropped, so a trailing newline
            // adds no element and index 0 is the first printed line.
            get { return ReadShared(outputFile).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public int GatewayPid
        {
            // With no match, the group value is "" and Int32.Parse throws, so callers wait for the
            // PID line first or check for it, as Dispose does.
            get { return Int32.Parse(Regex.Match(Log, @"Gateway service PID: (\d+)").Groups[1].Value); }
        }

        // Waits until the gateway has printed all it got and the service has logged its PID, or
        // the service has ended.
        public bool WaitForGateway()
        {
            // The HasExited clause makes a failed start return true quickly as well, so callers
            // still have to check the output; false means the 30-second limit passed.
            return WaitFor(() => (GatewayOutput.Contains(MainClass)
                && Log.Contains("Gateway service PID: ")) || mono.HasExited);
        }

        public int WaitForExit()
        {
            Xunit.Assert.True(mono.WaitForExit(30000), "mono-service did not exit");
            return mono.ExitCode;
        }

        public static bool IsRunning(int pid)
        {
            string stat = ReadShared("/proc/" + pid + "/stat");
            // The state field is read after the last ')' because the command name in parentheses
            // may itself contain spaces or ')'; e.g. "42 (sh) Z 1" gives "Z 1", so a zombie counts
            // as not running.
            return stat != "" && !stat.Substring(stat.LastIndexOf(')') + 1).TrimStart().StartsWith("Z");
        }

        static bool WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // After the limit, false is returned without checking the condition again.
                if (clock.ElapsedMilliseconds > 30000)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public static void Signal(string signal, int pid)
        {
            // Waiting for kill to finish means the signal has been sent before the caller goes on.
            Process.Start("kill", "-" + signal + " " + pid).WaitForExit();
        }

        public void Dispose()
        {
            // The IsMatch guard keeps Dispose from throwing when the service never logged a PID,
            // as happens on a failed start.
            int gatewayPid = Regex.IsMatch(Log, @"Gateway service PID: \d+") ? GatewayPid : 0;
            if (!mono.HasExited)
            {
                // WaitForExit after KILL reaps the process, so it is gone before the home is
                // deleted.
                Signal("KILL", mono.Id);
                mono.WaitForExit();
            }
            // The gateway is a separate process that can outlive a killed service, so it is killed
            // on its own; one that is already gone or a zombie is skipped.
            if (gatewayPid != 0 && IsRunning(gatewayPid))
            {
                Signal("KILL", gatewayPid);
            }
            Directory.Delete(Home, true);
        }

        static string ReadShared(string path)
        {
            try
            {
                // ReadWrite sharing lets the file be read while the service still holds it open
                // for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                // A file that is missing or cannot be opened reads as "", which the waits treat as
                // not ready yet.
                return "";
            }
        }

        static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // TrimEnd is needed because BaseDirectory ends in '/', and GetDirectoryName of
                // "x/y/" returns "x/y" rather than moving up a level.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
