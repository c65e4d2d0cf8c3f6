/*
 * xUnit tests that start the service through ServiceRun with a chosen environment and arguments,
 * then check two things: the lines printed by the java under JavaStandIn (its working directory,
 * then one argument per line) and the text the service wrote to its log. Each test holds its
 * ServiceRun in a using block, so the processes and the temporary home are removed even when an
 * assertion fails. The tests cover start, stop by TERM, a gateway exit that was not asked for,
 * installation through installutil, and the rules for GATEWAY_OPTS, GATEWAY_JAVA_OPTS,
 * JAVA_LIBRARY_PATH and GATEWAY_JAVA_HOME.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace Service.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Reads the arguments as alternating key and value, and a repeated key keeps its last
        /// value; e.g. Env("A", "1", "B", null) sets A and asks ServiceRun to remove B.
        /// </summary>
        static Dictionary<string, string> Env(params string[] pairs)
        {
            var env = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                env[pairs[i]] = pairs[i + 1];
            }
            return env;
        }

        // Jobs

        [Fact]
        public void StartRunsTheGatewayWithTheCommandLineBuiltFromTheEnvironment()
        {
            using (var run = new ServiceRun(Env("GATEWAY_FEATURES", "a, b"), "7.1.2"))
            {
                // The log is passed as the failure message, so a timeout shows what the service
                // reported.
                Assert.True(run.WaitForGateway(), run.Log);
                string[] output = run.GatewayOutput;
                Assert.Equal(Path.Combine(run.Home, "conf"), output[0]);
                // "a, b" yields one -Dfeature flag per comma-separated name with the space
                // trimmed, followed by the default heap flag.
                Assert.Equal(new[] { "-Dfeature.a", "-Dfeature.b", "-Xmx512m" }, output.Skip(1).Take(3));
                // StartsWith is used because the config file path follows the home.
                Assert.StartsWith("-DGATEWAY_CONFIG=" + run.Home, output[4]);
                Assert.Equal(new[] { "-Dcom.norvalin.kwic.logging=on", "-XX:+HeapDumpOnOutOfMemoryError", "-cp" }, output.Skip(5).Take(3));
                Assert.Equal(ServiceRun.MainClass, output.Last());

                string log = run.Log;
                Assert.Contains("gatewayVersion: 7.1.2", log);
                // The service builds the java path in Windows form with backslashes, even when
                // running on Linux.
                Assert.Contains("procFileName : " + ServiceRun.JavaStandIn + "\\bin\\java.exe", log);
                // The logged argument string has two spaces before -Xmx512m, yet the gateway's
                // argument lines contain no empty entry for them.
                Assert.Contains("procArguments: -Dfeature.a -Dfeature.b  -Xmx512m -DGATEWAY_CONFIG=", log);
                Assert.Contains("-XX:+HeapDumpOnOutOfMemoryError -cp ..\\lib\\*;..\\lib\\ext\\* " + ServiceRun.MainClass, log);
                // The PPid line of /proc status shows that the gateway is a direct child of the
                // service process.
                Assert.Contains("PPid:\t" + run.Pid + "\n", File.ReadAllText("/proc/" + run.GatewayPid + "/status"));
            }
        }

        [Fact]
        public void StopKillsTheGatewayAndEndsTheServiceCleanly()
        {
            using (var run = new ServiceRun(Env()))
            {
                Assert.True(run.WaitForGateway(), run.Log);
                int gatewayPid = run.GatewayPid;
                // TERM to mono-service stops the service, which should then stop the gateway and
                // exit with 0.
                ServiceRun.Signal("TERM", run.Pid);
                Assert.Equal(0, run.WaitForExit());
                string log = run.Log;
                Assert.Contains("Sending stop signal", log);
                Assert.Contains("INFO: Gateway exited with a normal exit status.", log);
                Assert.Contains("Post proc. Exit Code", log);
                Assert.False(ServiceRun.IsRunning(gatewayPid));
            }
        }

        [Fact]
        public void AnExitOfTheGatewayThatWasNotAskedForFailsTheService()
        {
            using (var run = new ServiceRun(Env()))
            {
                Assert.True(run.WaitForGateway(), run.Log);
                // Killing the gateway from outside is an exit the service did not request, so the
                // service must end with a nonzero code.
                ServiceRun.Signal("KILL", run.GatewayPid);
                Assert.NotEqual(0, run.WaitForExit());
                Assert.Contains("Gateway exited with an unexpected exit status.", run.Log);
            }
        }

        [Fact]
        public void InstallutilInstallsAndUninstallsTheKWICServiceInstaller()
        {
            // The options are joined directly to "Service.exe", so "/u " needs its trailing space.
            Assert.Contains("M: OnCommitted", Installutil(""));
            Assert.Contains("M: OnAfterUninstall", Installutil("/u "));
            // installutil creates each installer that the assembly marks with RunInstaller(true).
            Installer installer = typeof(Service).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .Select(t => (Installer)Activator.CreateInstance(t)).Single();
            // Single also asserts that the installer holds exactly one ServiceInstaller.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("KWICService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        static string Installutil(string options)
        {
            // A path that starts with '/' reads as an option to installutil, so it is given relative.
            var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + options + "Service.exe");
            // Lets the relative "Service.exe" in the arguments resolve to the tested build.
            info.WorkingDirectory = Path.GetDirectoryName(ServiceRun.ServiceExe);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process installutil = Process.Start(info))
            {
                // Stdout is read to the end before WaitForExit, so a full pipe cannot block the
                // child while the test waits on it.
                string output = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();
                Assert.True(installutil.ExitCode == 0, output);
                return output;
            }
        }

        // OnStart's rules and error paths

        [Theory]
        [InlineData("-Xms1g", true)]
        [InlineData("-Dgateway_config=/etc/kwic.xml -Xms1g", false)]
        public void GatewayOptsGetTheDefaultConfigOnlyWhenTheyNameNone(string opts, bool defaultAdded)
        {
            // A set GATEWAY_OPTS takes the place of the default -Xmx512m.
            using (var run = new ServiceRun(Env("GATEWAY_OPTS", opts)))
            {
                Assert.True(run.WaitForGateway(), run.Log);
                string[] output = run.GatewayOutput;
                Assert.DoesNotContain("-Xmx512m", output);
                // For "-Xms1g", output[1] is the default -DGATEWAY_CONFIG and the opts start at
                // index 2; a lower-case gateway_config still counts as naming a config, so nothing
                // is added and the opts start at 1.
                Assert.Equal(defaultAdded, output[1].StartsWith("-DGATEWAY_CONFIG=" + run.Home));
                Assert.Equal(opts.Split(' '), output.Skip(defaultAdded ? 2 : 1).Take(opts.Split(' ').Length));
            }
        }

        [Fact]
        public void GatewayJavaOptsReplaceTheHeapFlagAndLibraryPathButKeepClasspathAndMainClass()
        {
            using (var run = new ServiceRun(Env("GATEWAY_JAVA_OPTS", "-Xss4m", "JAVA_LIBRARY_PATH", "-Djava.library.path=/opt/lib")))
            {
                Assert.True(run.WaitForGateway(), run.Log);
                string[] output = run.GatewayOutput;
                Assert.DoesNotContain("-XX:+HeapDumpOnOutOfMemoryError", output);
                Assert.DoesNotContain("-Djava.library.path=/opt/lib", output);
                // Reversing and skipping the main class and the classpath value leaves "-cp" and
                // the entry before it, which shows that "-Xss4m" comes directly before -cp.
                Assert.Equal(new[] { "-Xss4m", "-cp" }, output.Reverse().Skip(2).Take(2).Reverse());
                Assert.Equal(ServiceRun.MainClass, output.Last());
            }
        }

        [Fact]
        public void WithoutGatewayJavaHomeTheJavaUnderKwicHomeIsRun()
        {
            Action<string> installJava = home =>
            {
                string bin = Path.Combine(home, "ext", "java", "bin");
                Directory.CreateDirectory(bin);
                // The copy is made before the service starts, so the java under the home's ext
                // directory exists when OnStart looks for it.
                File.Copy(Path.Combine(ServiceRun.JavaStandIn, "bin", "java.exe"), Path.Combine(bin, "java.exe"));
            };
            // The null removes the GATEWAY_JAVA_HOME that ServiceRun sets by default.
            using (var run = new ServiceRun(Env("GATEWAY_JAVA_HOME", null), "", installJava))
            {
                Assert.True(run.WaitForGateway(), run.Log);
                Assert.Contains("gatewayJavaHome: " + run.Home + "\\ext\\java", run.Log);
                Assert.Equal(ServiceRun.MainClass, run.GatewayOutput.Last());
            }
        }

        [Fact]
        public void AMissingGatewayJavaHomeFailsTheStart()
        {
            using (var run = new ServiceRun(Env("GATEWAY_JAVA_HOME", "/nonexistent/java")))
            {
                // No gateway wait here, because the start is expected to fail and the service to
                // exit on its own.
                Assert.NotEqual(0, run.WaitForExit());
                string log = run.Log;
                Assert.Contains("ERROR: Unable to locate GATEWAY_JAVA_HOME: /nonexistent/java", log);
                Assert.Contains("ERROR: unable to start gateway service", log);
                // With no PID logged, Dispose has no gateway to kill.
                Assert.DoesNotContain("Gateway service PID", log);
            }
        }
    }
}
