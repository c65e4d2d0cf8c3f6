// vim: sts=4:ts=4:sw=4:expandtab

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Service
{
    /// <summary>
    /// Runs the gateway as a child java.exe process: OnStart reads environment variables into the
    /// string fields, builds the command line and starts the process, and OnStop kills it and
    /// waits, logging each step through the shared static writer.
    /// </summary>
    public class Service : ServiceBase
    {
        // System variables
        string gatewayHome = "";
        string gatewayOpts = "";
        string gatewayFeatures = "";
        string gatewayJavaOpts = "";
        string gatewayJavaHome = "";
        string gatewayLogDir = "";
        string javaLibPath = "";
        string workingDir = "";
        /// <summary>
        /// Each fragment starts with a space so GetGatewayJavaOpts can join them directly.
        /// </summary>
        static string javaHeapDump = " -XX:+HeapDumpOnOutOfMemoryError";
        /// <summary>
        /// The classpath is relative, so it resolves against the child's working directory,
        /// gatewayHome\conf, giving gatewayHome\lib and gatewayHome\lib\ext.
        /// </summary>
        static string javaCp = " -cp ..\\lib\\*;..\\lib\\ext\\*";
        static string javaMainClass = " org.norvalin.gateway.server.WindowsMain";
        /// <summary>
        /// Static initializers run in textual order, so this path is set before the writer below
        /// opens it in append mode. If KWIC_HOME is unset, the null joins as empty and the path
        /// becomes \log\service.log on the current drive.
        /// </summary>
        public static string serviceLogFile = Environment.GetEnvironmentVariable("KWIC_HOME") + "\\log\\service.log";

        // Process control variables
        public static StreamWriter w = File.AppendText(serviceLogFile);
        /// <summary>
        /// OnStart fills StartInfo and starts this process, OnStop kills it, and its Exited event
        /// goes to GatewayExited.
        /// </summary>
        System.Diagnostics.Process proc = new System.Diagnostics.Process();
        /// <summary>
        /// Set by UnhandledExceptionHandler; when OnStop sees it, the kill is skipped.
        /// </summary>
        private Exception asyncException = null;
        /// <summary>
        /// OnStop sets this before killing the child, so GatewayExited can tell a requested stop
        /// from the gateway ending on its own.
        /// </summary>
        private bool noEvents = false;

        private System.ComponentModel.IContainer components = null;

        public Service()
        {
            Log("Calling InitializeComponent ...", w);
            InitializeComponent();
            Log("Post InitializeComponent ...", w);
            // The handler records any exception escaping on any thread of this process and then
            // ends the process.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }

        // Starts the service directly, for debugging.
        public void OnDebug()
        {
            OnStart(null);
        }

        // Gateway start, called when the service is started
        protected override void OnStart(string[] args)
        {
            // GetGatewayHome must run first because the options, Java home and working directory
            // are built from gatewayHome, and GetJavaLibPath must precede GetGatewayJavaOpts,
            // which embeds javaLibPath. These steps only log errors, so a bad path surfaces later
            // when proc.Start fails.
            GetGatewayHome();
            GetGatewayOpts();
            GetGatewayFeatures();
            GetJavaLibPath();
            GetGatewayJavaOpts();
            GetGatewayJavaHome();
            SetWorkingDir();

            Log("-------------------------------", w);
            Log("Service Log File: " + serviceLogFile, w);
            proc.StartInfo.WorkingDirectory = workingDir;
            proc.StartInfo.FileName = gatewayJavaHome + "\\bin\\java.exe";
            // Example: GATEWAY_FEATURES "a, b" alone gives -Dfeature.a -Dfeature.b, then the
            // -Xmx512m, config and logging options, then the heap dump flag, classpath and main
            // class, so every JVM option precedes the class name.
            proc.StartInfo.Arguments = gatewayFeatures + " " + gatewayOpts + " " + gatewayJavaOpts;
            // Runs after StartInfo is filled because it logs the file name and arguments.
            LogServiceConfig();
            Log("Starting KWIC service ...", w);
            try
            {
                // Invoke gateway
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                // Without this the Exited event is never raised.
                proc.EnableRaisingEvents = true;
                proc.Exited += new EventHandler(GatewayExited);
                proc.Start();
                Log("Gateway service PID: " + proc.Id, w);
            }
            catch (InvalidOperationException)
            {
                Log("ERROR: unable to start gateway service - InvOpExcept", w);
                // ExitCode is recorded for the service before the rethrow makes the start attempt
                // fail.
                ExitCode = 1064; // From: http://msdn.microsoft.com/en-us/library/ms681388(v=vs.85).aspx
                throw;
            }
            catch (Win32Exception)
            {
                Log("ERROR: unable to start gateway service - Win32Except", w);
                ExitCode = 1064; // From: http://msdn.microsoft.com/en-us/library/ms681388(v=vs.85).aspx
                throw;
            }
            catch (Exception e)
            {
                Log("ERROR: unable to start gateway service - " + e.Message, w);
                ExitCode = 1064; // From: http://msdn.microsoft.com/en-us/library/ms681388(v=vs.85).aspx
                throw;
            }
        }

        // Gateway end, called when the service is Stopped
        protected override void OnStop()
        {
            Log("Stopping service ... ", w);
            try
            {
                // Throwing here sends control to the catch, so the process exits with -1 without
                // killing the child.
                if (asyncException != null)
                {
                    Log("ERROR: Unhandled exception encountered ...", w);
                    throw new InvalidOperationException("Unhandled exception in service", asyncException);
                }
                noEvents = true;
                Log("Sending stop signal ... ", w);
                // Kill throws if the process was never started, which lands in the catch below.
                proc.Kill();
                // Kill does not wait for the process to end, and ExitCode can only be read once it
                // has.
                proc.WaitForExit();
                Log("Post proc. Exit Code: " + proc.ExitCode, w);
                Log("-------------------------------", w);
                Log("-------------------------------", w);
                // The writer is left open: GatewayExited can still be logging on another thread.
            }
            catch (Exception e)
            {
                Log("WARNING: unable to stop gateway service - " + e.Message, w);
                // Hard exit with -1. Every Log call flushes, so nothing written is lost.
                Environment.Exit(-1);
            }
        }

        // Determine write access to a folder
        private bool HasWriteAccessToFolder(string folderPath)
        {
            // Only reads the folder's access control list: true when that succeeds, false only on
            // UnauthorizedAccessException; other exceptions, such as a missing folder, reach the
            // caller.
            try
            {
                // Attempt to read the folder's access control list.
                Directory.GetAccessControl(folderPath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Gateway home
        public void GetGatewayHome()
        {
            string gatewayHomeEnvVar = "KWIC_HOME";
            gatewayHome = Environment.GetEnvironmentVariable(gatewayHomeEnvVar);
            // Only logs: gatewayHome stays null or empty, so paths built from it start with a
            // backslash, for example \conf as the working directory.
            if (String.IsNullOrEmpty(gatewayHome))
            {
                Log("ERROR: Environment variable " + gatewayHomeEnvVar + " not set.", w);
                return;
            }
        }

        // Gateway Opts
        private void GetGatewayOpts()
        {
            string gatewayConfig = gatewayHome + "\\conf\\kwic-config.xml";
            string gatewayOptsEnvVal = Environment.GetEnvironmentVariable("GATEWAY_OPTS");
            if (String.IsNullOrEmpty(gatewayOptsEnvVal))
            {
                // With KWIC_HOME C:\kwic this yields -Xmx512m
                // -DGATEWAY_CONFIG="C:\kwic\conf\kwic-config.xml" -Dcom.norvalin.kwic.logging=on.
                gatewayOpts = String.Format("{0}\"{1}\" {2}", "-Xmx512m -DGATEWAY_CONFIG=", gatewayConfig, "-Dcom.norvalin.kwic.logging=on");
            }
            else
            {
                // Because \w* can match nothing, any occurrence of GATEWAY_CONFIG=, in any letter
                // case, counts as a user-supplied config and the default is not added.
                if (!Regex.IsMatch(gatewayOptsEnvVal, @"\w*GATEWAY_CONFIG=\w*", RegexOptions.IgnoreCase))
                {
                    // gatewayOpts is still empty on the first start, so the result begins with a
                    // space; -Xmx512m and the logging option are never added on this path.
                    gatewayOpts = String.Format("{0} {1}\"{2}\"", gatewayOpts, "-DGATEWAY_CONFIG=", gatewayConfig);
                }
                // Example: GATEWAY_OPTS -Xmx1g gives
                // -DGATEWAY_CONFIG="C:\kwic\conf\kwic-config.xml" -Xmx1g, the user's options last.
                gatewayOpts = String.Format("{0} {1}", gatewayOpts, gatewayOptsEnvVal);
            }
        }

        /// <summary>
        /// Turns a comma list into JVM properties: "a, b" becomes "-Dfeature.a -Dfeature.b " with a
        /// trailing space, and an empty entry as in "a,,b" yields a bare -Dfeature..
        /// </summary>
        private void GetGatewayFeatures()
        {
            gatewayFeatures = Environment.GetEnvironmentVariable("GATEWAY_FEATURES");
            if (String.IsNullOrEmpty(gatewayFeatures))
            {
                gatewayFeatures = "";
            }
            else
            {
                string[] trimmed = gatewayFeatures.Split(',').Select(sValue => sValue.Trim()).ToArray();
                gatewayFeatures = "";
                for (int i = 0; i < trimmed.Length; i++)
                {
                    gatewayFeatures = gatewayFeatures + "-Dfeature." + trimmed[i] + " ";
                }
            }
        }

        // Java Opts
        private void GetGatewayJavaOpts()
        {
            string gatewayJavaOptsEnvVal = Environment.GetEnvironmentVariable("GATEWAY_JAVA_OPTS");
            if (String.IsNullOrEmpty(gatewayJavaOptsEnvVal))
            {
                // javaLibPath is inserted as given, with no option prefix, so JAVA_LIBRARY_PATH
                // must hold a complete JVM option or nothing.
                gatewayJavaOpts = javaLibPath + javaHeapDump + javaCp + javaMainClass;
            }
            else
            {
                // A set GATEWAY_JAVA_OPTS replaces the library path and heap dump flag, but the
                // classpath and main class still come last.
                gatewayJavaOpts = gatewayJavaOptsEnvVal + javaCp + javaMainClass;
            }
        }

        // Java Home
        private void GetGatewayJavaHome()
        {
            gatewayJavaHome = Environment.GetEnvironmentVariable("GATEWAY_JAVA_HOME");
            if (String.IsNullOrEmpty(gatewayJavaHome))
            {
                gatewayJavaHome = gatewayHome + "\\ext\\java";
            }
            // A missing folder is only logged; the start then fails when java.exe under it cannot
            // be launched.
            if (Directory.Exists(gatewayJavaHome) == false)
            {
                Log("ERROR: Unable to locate GATEWAY_JAVA_HOME: " + gatewayJavaHome, w);
                return;
            }
        }

        // Java Library Path
        private void GetJavaLibPath()
        {
            javaLibPath = Environment.GetEnvironmentVariable("JAVA_LIBRARY_PATH");
            if (String.IsNullOrEmpty(javaLibPath))
            {
                javaLibPath = "";
            }
        }

        // Working Directory
        private void SetWorkingDir()
        {
            workingDir = gatewayHome + "\\conf";
            if (Directory.Exists(workingDir))
            {
                // This changes the current directory of the whole service process; the child's
                // directory comes from StartInfo.WorkingDirectory instead.
                Directory.SetCurrentDirectory(workingDir);
                return;
            }
            Log("ERROR: Unable to set CWD to " + workingDir, w);
        }

        // Logs run time variables
        private void LogServiceConfig()
        {
            Log("-------------------------------", w);
            Log("Gateway Service Configuration", w);
            Log("-------------------------------", w);
            Log("   gatewayVersion: " + Program.gatewayVersion, w);
            Log("  gatewayFeatures: " + gatewayFeatures, w);
            Log("      gatewayOpts: " + gatewayOpts, w);
            Log("      gatewayHome: " + gatewayHome, w);
            Log("       workingDir: " + workingDir, w);
            Log("  gatewayJavaOpts: " + gatewayJavaOpts, w);
            Log("  gatewayJavaHome: " + gatewayJavaHome, w);
            Log("    procFileName : " + proc.StartInfo.FileName, w);
            Log("    procArguments: " + proc.StartInfo.Arguments, w);
            Log("------------------------------", w);
        }

        // Process state
        private void ShowProcState()
        {
            // Blocks the calling thread, logging whether the process responds every five seconds
            // until WaitForExit(5000) reports that it has ended.
            do
            {
                if (proc.HasExited == false)
                {
                    proc.Refresh();
                    if (proc.Responding == true)
                    {
                        Log("Status = Running", w);
                    }
                    else
                    {
                        Log("Status = Not Running", w);
                    }
                }
            } while (proc.WaitForExit(5000) == false);
        }

        // Log messages
        public static void Log(string logMessage, TextWriter w)
        {
            // The timestamp uses the current culture's date format. GatewayExited logs on a pool
            // thread, so writes to the shared writer are taken one at a time.
            lock (w)
            {
                w.Write("{0}", DateTime.Now);
                w.WriteLine("  :{0}", logMessage);
                w.Flush();
            }
        }

        // Unexpected error responses
        private void GatewayExited(object sender, EventArgs e)
        {
            // Runs on any child exit; unless OnStop requested it, the whole service process exits
            // with -1.
            if (noEvents)
            {
                Log("INFO: Gateway exited with a normal exit status.", w);
                return;
            }
            Log("INFO: Gateway exited with an unexpected exit status.", w);
            System.Environment.Exit(-1);
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // The cast gives null when the thrown object is not an Exception.
            asyncException = e.ExceptionObject as Exception;
            Log("ERROR: Service Failure Detected", w);
            System.Environment.Exit(-1);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "NorvalinGatewayV5x64Service";
        }

        #endregion
    }
}
