/*
 * Starts an executable with arguments, polls every 100 ms until it exits, and reports the outcome
 * as a string. The string is bool.TrueString when the exit code equals the expected one, and a
 * message otherwise. A missing file throws, while an exception from the start itself is returned
 * as its message text.
 */
namespace AppBuilder
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    
    public class RunBat
    {
        public static string RunExecutableFileWithArguments(string fullFileName, string arguments, int expectedExitCode)
        {
            if (!File.Exists(fullFileName))
            {
                throw new Exception($"File:  {fullFileName} does not exist");
            }

            Process appProcess;
            try
            {
                appProcess = Process.Start(fullFileName, arguments);
            }
            catch (Exception exp)
            {
                return exp.Message;
            }

            return CheckProcessAndSetReturnValue(fullFileName, expectedExitCode, appProcess);
        }


        private static string CheckProcessAndSetReturnValue(string fullFileName, int expectedExitCode, Process appProcess)
        {
            // An Id of 0 is taken to mean that no process was started.
            if (appProcess.Id == 0)
            {
                return string.Format("File '{0}' could not be started", fullFileName);
            }
            else
            {
                // Polling blocks the calling thread until the process exits, so a process that
                // never ends keeps this loop running.
                while (!appProcess.HasExited)
                {
                    Thread.Sleep(100);
                }

                if (appProcess.ExitCode == expectedExitCode)
                {
                    // Success is signalled by the text "True", which none of the message strings
                    // returned here can equal.
                    return bool.TrueString;
                }
                Console.WriteLine(string.Format("Exit Code from app '{0}' is {1}", fullFileName, appProcess.ExitCode));
                return string.Format("Problems running  '{0}'. Returned {1} exit code", fullFileName, appProcess.ExitCode);
            }
        }
    }
}
