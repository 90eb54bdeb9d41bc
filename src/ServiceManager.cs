/*
 * Keeps one configured program running as a child process and restarts it whenever it exits.
 * StartService launches the child with RunProcess and then arms a WMI stop-trace watcher with
 * StartWatcher. When the watcher fires on a WMI thread, the handler waits, relaunches and re-arms
 * the watcher, counting retries against a limit. Once the limit is reached, the handler ends the
 * host process. StopService removes the watcher, then kills the child's process tree, then kills
 * any leftover process started from the same executable path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using TelneRio.Utils;

namespace TelneRio
{
    class ServiceManager
    {
        /// <summary>
        /// A child that exits with this code clears the retry counter, unless the one-day reset
        /// already applied to that exit.
        /// </summary>
        private const int RESET_EXIT_CODE = 10;

        readonly String ApplicationName = "";
        readonly String ProcessExecutable = "";
        readonly String ProcessWorkingDir = "";
        readonly String ProcessArguments = "";
        readonly String CommonApplicationFolder = "";
        /// <summary>
        /// The number of restarts allowed before the host gives up, read from RetriesCountOnFailure
        /// with a default of 100.
        /// </summary>
        readonly Int32 RetriesCountLimit = 0;

        Process mainProcess = null;

        /// <summary>
        /// Restarts since the last reset. StartService and the stop-event handler share it, and the
        /// handler runs on a WMI thread.
        /// </summary>
        Int32 retriesCount = 0;
        DateTime counterResetTime;

        Logger logger;

        Logger debug_logger;
        bool debugLogging = false;

        ManagementEventWatcher processStopEvent;

        #region Main method

        /// <summary>
        /// Settings without a default (application name, executable, working directory, arguments)
        /// make Configs.Get throw when they are absent, so construction fails before anything
        /// starts.
        /// </summary>
        internal ServiceManager()
        {
            ApplicationName = Configs.Get("ApplicationName");
            ProcessExecutable = Configs.Get("ProcessExecutable");
            ProcessWorkingDir = Configs.Get("ProcessWorkingDirectory");
            ProcessArguments = Configs.Get("ProcessArguments");
            RetriesCountLimit = Convert.ToInt32(Configs.Get("RetriesCountOnFailure", "100"));
            
            CommonApplicationFolder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), @"Fenbeno\ServiceLogs");

            // If the configured executable is already absolute, Path.Combine returns it unchanged;
            // otherwise it is resolved under the working directory, so C:\App and run.exe give
            // C:\App\run.exe.
            ProcessExecutable = Path.Combine(ProcessWorkingDir, ProcessExecutable);

            var logDir = Configs.Get("LogDirectory", CommonApplicationFolder);
            
            logger = new Logger(logDir, ApplicationName);

            // Dedicated debug logging
            // If FENBENO_DEBUG or FENBENO_DEBUG_[ApplicationName] is defined, creating log file with process output
            // This is intended for debugging of production systems 
            if (
                !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FENBENO_DEBUG"))
                || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FENBENO_DEBUG_" + ApplicationName))
            )
            {
                debugLogging = true;
                // The debug log has no timestamps, so child output is copied to it line for line.
                debug_logger = new Logger(logDir, ApplicationName + "_debug", false);
                logger.WriteToLog(String.Format("Debug variable detected, initializing process output log file '{0}'", debug_logger.LogFileFullPath));
            }
        }

        /// <summary>
        /// Any exception while starting is logged and ends the whole host process with exit code 1.
        /// </summary>
        internal void StartService()
        {
            try {
                logger.WriteToLog("Initializing service..");

                // Set here and at each daily reset below, so a day is measured from the later of them.
                counterResetTime = DateTime.Now;
                
                if (debugLogging)
                {
                    debug_logger.WriteToLog(String.Format("Initializing service {0} : {1}", ApplicationName, DateTime.Now));
                }

                // When the files are missing, only a log line is written and no child or watcher
                // exists, yet the method still returns normally.
                if (Directory.Exists(ProcessWorkingDir) && File.Exists(ProcessExecutable))
                {
                    RunProcess();                    
                    
                    StartWatcher();

                    logger.WriteToLog("Service started.");
                    
                }
                else
                {
                    logger.WriteToLog("Missing application files, cannot start service.");
                }
            } catch(Exception e) {
                System.Console.WriteLine("Failed to initialize process, exiting");
                logger.WriteToLog(e);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The order matters: the watcher is removed first, so killing the child does not raise the
        /// stop event and trigger a restart.
        /// </summary>
        internal void StopService()
        {
            try
            {
                logger.WriteToLog("Stopping service.");
                StopWatcher();
                StopProcess();
                KillDetachedProcesses();
                logger.WriteToLog("Service stopped.");
            }
            catch (Exception e)
            {
                logger.WriteToLog(e);
            }
        }
        #endregion

        #region sub-methods

        void RunProcess()
        {
            logger.WriteToLog(
                String.Format(
                    "Exectuing the following process: {0}>{1} {2}",
                    ProcessWorkingDir,
                    ProcessExecutable,
                    ProcessArguments
                )
            );

            // UseShellExecute must be false for both output redirection and setting
            // EnvironmentVariables.
            var startinfo = new ProcessStartInfo(ProcessExecutable, ProcessArguments)
            {
                WorkingDirectory = ProcessWorkingDir,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            if (debugLogging)
            {
                startinfo.RedirectStandardOutput = true;
                startinfo.RedirectStandardError = true;
            }

            // The child's environment starts from the service's own and has NODE_ENV set to
            // production.
            startinfo.EnvironmentVariables["NODE_ENV"] = "production";

            // Disposing the previous Process object releases its handle but does not stop the
            // child.
            if (mainProcess != null) { mainProcess.Dispose(); }
            mainProcess = Process.Start(startinfo);

            if (debugLogging)
            {
                mainProcess.ErrorDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                mainProcess.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);

                mainProcess.BeginOutputReadLine();
                mainProcess.BeginErrorReadLine();
            }
        }

        /// <summary>
        /// Tries taskkill on the whole tree first and falls back to the WMI-based kill only when
        /// taskkill reports failure.
        /// </summary>
        void StopProcess()
        {
            if (mainProcess != null)
            {
                if (!TaskkillProcess(mainProcess.Id))
                {
                    KillProcessAndChildren(mainProcess.Id);
                }
            }
        }

        /// <summary>
        /// Finds processes by executable path rather than by ID, so it also catches ones outside
        /// mainProcess's tree. Each one gets ten seconds to exit, and a failure on one does not
        /// stop the rest.
        /// </summary>
        void KillDetachedProcesses()
        {
            var ids = getProcessesByPath(ProcessExecutable);

            if (ids != null && ids.Count > 0)
            {
                foreach(var id in ids)
                {
                    try
                    {
                        logger.WriteToLog(string.Format("Stopping '{0}' process with ID: {1}", Path.GetFileNameWithoutExtension(ProcessExecutable), id));
                        var process = Process.GetProcessById(id);
                        process.Kill();
                        if (!process.WaitForExit(10000)) { logger.WriteToLog("WARNING: process didn't exit in a timely fashion."); }
                    }
                    catch (Exception e)
                    {
                        logger.WriteToLog(String.Format("WARNING: Exception while stopping process:\n{0}", e.Message));
                    }
                }
            }
            else
            {
                logger.WriteToLog("INFO: no detached processes found.");
            }
        }

        /// <summary>
        /// The WQL query matches stop traces for the current child's ID only, so a new watcher is
        /// needed after each restart.
        /// </summary>
        void StartWatcher()
        {
            logger.WriteToLog("Initializing process watchdog ..");
            processStopEvent = new ManagementEventWatcher(
                        String.Format("SELECT * FROM Win32_ProcessStopTrace where ProcessID = {0}"
                                , mainProcess.Id));
            processStopEvent.EventArrived += new EventArrivedEventHandler(ProcessStopEvent_EventArrived);
            processStopEvent.Start();
            logger.WriteToLog("Done initializing process watchdog ..");
        }

        void StopWatcher()
        {
            if (processStopEvent != null)
            {
                processStopEvent.Stop();
                processStopEvent.Dispose();
                processStopEvent = null;
            }
        }

        /// <summary>
        /// /T includes child processes and /F forces termination. Success means taskkill exited
        /// with 0, and any exception yields false so that the caller falls back.
        /// </summary>
        bool TaskkillProcess(int id)
        {
            bool success = false;
            try
            {
                var startinfo = new ProcessStartInfo("taskkill", "/T /F /PID " + id)
                {
                    WorkingDirectory = ProcessWorkingDir,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                var taskkill_process = Process.Start(startinfo);
                taskkill_process.WaitForExit();
                success = taskkill_process.ExitCode == 0;
            }
            catch (Exception e)
            {
                logger.WriteToLog(e);
            }
            return success;
        }

        void KillProcessAndChildren(int id)
        {
            //taskkill might not be foolproof in killing the process, implementing 
            //another way of killing the service. The limitation in this method is for each level
            //in the process tree, WMI needs to be polled and that might take a while
            List<int> childrenIds = new List<int>();
            // All child IDs are collected before anything is killed. One failing Kill ends the
            // loop and is only logged.
            try
            {
                getProcessLeaf(ref childrenIds, id);
                Process.GetProcessById(id).Kill();
                foreach (int cid in childrenIds)
                {
                    Process.GetProcessById(cid).Kill();
                }
            }
            catch (Exception e)
            {
                logger.WriteToLog(e);
            }
        }

        /// <summary>
        /// Walks the tree depth first through Win32_Process parent links and adds only processes
        /// that have no children. For A with children B and D, where B has child C, the list gets C
        /// and D.
        /// </summary>
        void getProcessLeaf(ref List<int> ids, int id)
        {
            var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + id);
            var moc = searcher.Get();
            if (moc.Count > 0)
            {
                foreach (ManagementObject mo in moc)
                {
                    getProcessLeaf(ref ids, Convert.ToInt32(mo["ProcessID"]));
                }
            }
            else
            {
                ids.Add(id);
            }
            moc.Dispose();
            searcher.Dispose();
        }

        List<int> getProcessesByPath(String path)
        {
            List<int> ids = new List<int>();
            try
            {
                // Backslashes are doubled and single quotes escaped to fit a WQL string literal,
                // so C:\App\run.exe becomes C:\\App\\run.exe in the query.
                var searcher = new ManagementObjectSearcher(String.Format("Select * From Win32_Process Where ExecutablePath LIKE '{0}'", path.Replace("\\","\\\\").Replace("'", "\\'")));
                var moc = searcher.Get();
                if (moc.Count > 0)
                {
                    foreach (ManagementObject mo in moc)
                    {
                        ids.Add(Convert.ToInt32(mo["ProcessID"]));
                    }
                }
                moc.Dispose();
                searcher.Dispose();
            } catch(Exception e)
            {
                logger.WriteToLog(String.Format("Warning: exception while getting process list by path:\n{0}", e.Message));
            }
            return ids;
        }


        #endregion

        #region Event Listener

        /// <summary>
        /// Runs on a WMI thread when the watched child exits. The watcher serves only that child,
        /// so it is torn down here and a new one is created on restart.
        /// </summary>
        void ProcessStopEvent_EventArrived(object sender, EventArrivedEventArgs e)
        {
            logger.WriteToLog("Main process has stopped.");

            if (processStopEvent != null)
            {
                processStopEvent.Stop();
                processStopEvent.Dispose();
                processStopEvent = null;
            }

            //If the process runs for more than one day, reset the counter
            if (DateTime.Compare(counterResetTime, DateTime.Now.AddDays(-1)) < 0)
            {
                retriesCount = 0;
                counterResetTime = DateTime.Now;
                logger.WriteToLog("Resetting retry attempts counter - more than 1 day passed.");
            }
            else if (mainProcess.ExitCode == RESET_EXIT_CODE)
            {
                retriesCount = 0;
                logger.WriteToLog("Resetting retry attempts counter, exit code received");
            }

            // With a limit of 3, the first three exits each restart the child and the fourth ends
            // the host with code 1, unless a reset came in between.
            if (retriesCount < RetriesCountLimit)
            {
                logger.WriteToLog("Reruning retry number " + (retriesCount + 1));
                // The fifteen-second pause blocks this WMI event thread before the relaunch.
                Thread.Sleep(15 * 1000);
                RunProcess();                
                StartWatcher();
                retriesCount += 1;
            }
            else
            {
                logger.WriteToLog("Retry attempts finished, stopping service..");
                Environment.Exit(1);
            }
        }

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            debug_logger.WriteToLog(e.Data);
        }

        #endregion
    }
}
