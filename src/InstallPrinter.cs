/*
 * Builds printui.dll command lines to add or remove a printer, runs them through rundll32 in a
 * hidden window and returns what the tool wrote to standard output. Both public methods run the
 * process the same way: output lines are captured asynchronously while the code polls every 100
 * ms, and the process is killed with an exception after two minutes, followed by a final wait so
 * the captured text is complete.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace IppInstaller
{
    class InstallPrinter
    {
        /// <summary>
        /// Strips every double quote so a value can be wrapped in quotes on the command line
        /// without ending the quoted argument early; null passes through unchanged.
        /// </summary>
        private static string RemoveQuotes(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\"", String.Empty);
        }

        public static string DoUninstall(string printerName)
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "rundll32.exe";
                p.StartInfo.Arguments = "printui.dll,PrintUIEntry";
                // /dl removes the local printer named by /n, and /q keeps the tool from showing
                // error dialogs.
                p.StartInfo.Arguments += " /dl /q /n \"" + RemoveQuotes(printerName) + "\"";
                string command_output = String.Empty;
                Logger.Info("Command line: "+p.StartInfo.FileName+" "+p.StartInfo.Arguments);
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                // Runs once per output line; null and empty lines are skipped (null marks the end
                // of the stream), and each kept line gets a newline appended.
                p.OutputDataReceived += delegate (object sender, DataReceivedEventArgs args) {
                    if(!String.IsNullOrEmpty(args.Data))
                        command_output += args.Data + Environment.NewLine;
                };
                p.Start();
                p.BeginOutputReadLine();
                // Start time for the two-minute limit; elapsed time is checked after each 100 ms
                // sleep, so the kill comes at most about 100 ms past the limit.
                DateTime timeout = DateTime.Now;
                while (!p.HasExited)
                {
                    Thread.Sleep(100);
                    if(DateTime.Now-timeout>TimeSpan.FromMinutes(2)) {
                        p.Kill();
                        throw new Exception("Can't install printer. Timeout (2 minutes) reached.");
                    }
                }
                // Waits until the redirected output has been read to its end.
                p.WaitForExit();
                return(command_output);
            }
        }

        public static string DoInstall(string printerName, string printerDriverInf, string ippUrl, string modelName)
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "rundll32.exe";
                p.StartInfo.Arguments = "printui.dll,PrintUIEntry";
                // /b sets the printer's display name; when no name is given, a fixed default name
                // is used instead.
                if(!String.IsNullOrEmpty(printerName)) {
                    p.StartInfo.Arguments += " /b \"" + RemoveQuotes(printerName) + "\"";
                } else {
                    p.StartInfo.Arguments += " /b \"bririTo IPP\"";
                }
                // /if installs the printer; /f names the driver's INF, left out when none is given.
                p.StartInfo.Arguments += " /if";
                if (!String.IsNullOrEmpty(printerDriverInf))
                {
                    p.StartInfo.Arguments += " /f \"" + RemoveQuotes(printerDriverInf) + "\"";
                }
                // The IPP URL is required and becomes the port (/r); a missing URL throws before
                // any process is started.
                if (!String.IsNullOrEmpty(ippUrl))
                {
                    p.StartInfo.Arguments += " /r \"" + RemoveQuotes(ippUrl) + "\"";
                } else
                {
                    throw new Exception("Can't install printer. IPP Url is missing.");
                }
                // A model (/m) is demanded only when a printer name was given; without a name the
                // command goes ahead with no /m.
                if (!String.IsNullOrEmpty(printerName))
                {
                    if (!String.IsNullOrEmpty(modelName))
                    {
                        p.StartInfo.Arguments += " /m \"" + RemoveQuotes(modelName) + "\"";
                    }
                    else
                    {
                        throw new Exception("Can't install printer. Model name is missing.");
                    }
                }
                // From here on, starting the process, the timeout and the output capture work as
                // in DoUninstall.
                string command_output = String.Empty;
                Logger.Info("Command line: "+p.StartInfo.FileName+" "+p.StartInfo.Arguments);
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.OutputDataReceived += delegate (object sender, DataReceivedEventArgs args) {
                    if(!String.IsNullOrEmpty(args.Data))
                        command_output += args.Data + Environment.NewLine;
                };
                p.Start();
                p.BeginOutputReadLine();
                DateTime timeout = DateTime.Now;
                while (!p.HasExited)
                {
                    Thread.Sleep(100);
                    if(DateTime.Now-timeout>TimeSpan.FromMinutes(2)) {
                        p.Kill();
                        throw new Exception("Can't install printer. Timeout (2 minutes) reached.");
                    }
                }
                // Waits until the redirected output has been read to its end.
                p.WaitForExit();
                return(command_output);
            }
        }
    }
}
