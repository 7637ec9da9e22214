/*
 * Appends one timestamped line per call to Program.LOG_FILE at three levels: Error and Always
 * always write, while Info writes only when Program.Debug is set. Each line carries the level tag,
 * SILENT when Program.Silent is set, the user, machine and local IPv4 address, and the calling
 * file, member and line. Any failure while writing is printed to the console instead of thrown, so
 * logging never interrupts the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.CompilerServices;

namespace IppInstaller
{
    public class Logger
    {

        /// <summary>
        /// The caller's member name, source path and line fill the three defaults when they are not
        /// passed.
        /// </summary>
        public static void Error(string msg, [CallerMemberName]  string functionName = "",
                                    [CallerFilePath] string filePath = "",
                                    [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                string user = Environment.UserName + "@" + Environment.MachineName + " - " + GetIpAddress();
                // Invalid path characters are removed first so that GetFileNameWithoutExtension
                // accepts the path; for example C:\src\JobEndPjl.cs gives JobEndPjl.
                foreach (char c in System.IO.Path.GetInvalidPathChars())
                {
                    filePath = filePath.Replace(c.ToString(), "");
                }
                string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

                // Line layout: time to milliseconds, level, optional SILENT, [user@machine - ip],
                // File.Member[line] > message.
                File.AppendAllText(Program.LOG_FILE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR " + (Program.Silent ? "SILENT" : "") + " [" + user + "] " + fileName + "." + functionName + "[" + lineNumber + "] > " + msg + Environment.NewLine);
            }
            catch (Exception ex) {
                // Catching here keeps a locked or missing log file from reaching the caller.
                Console.WriteLine(ex?.ToString());
            }
        }


        public static void Always(string msg, [CallerMemberName]  string functionName = "",
                                    [CallerFilePath] string filePath = "",
                                    [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                string user = Environment.UserName + "@" + Environment.MachineName + " - " + GetIpAddress();
                foreach (char c in System.IO.Path.GetInvalidPathChars())
                {
                    filePath = filePath.Replace(c.ToString(), "");
                }
                string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

                // The blank tag has the same width as " ERROR " and " INFO  ", so columns line up
                // across levels.
                File.AppendAllText(Program.LOG_FILE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "       " + (Program.Silent ? "SILENT" : "") + " [" + user + "] " + fileName + "." + functionName + "[" + lineNumber + "] > " + msg + Environment.NewLine);
            }
            catch (Exception ex) {
                Console.WriteLine(ex?.ToString());
            }
        }

        public static void Info(string msg, [CallerMemberName]  string functionName = "",
                                    [CallerFilePath] string filePath = "",
                                    [CallerLineNumber] int lineNumber = 0)
        {
            try
            {

                // With Debug off, Info returns before any socket or file work.
                if (!Program.Debug)
                {
                    return;
                }

                string user = Environment.UserName + "@" + Environment.MachineName + " - " + GetIpAddress();
                foreach (char c in System.IO.Path.GetInvalidPathChars())
                {
                    filePath = filePath.Replace(c.ToString(), "");
                }
                string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

                File.AppendAllText(Program.LOG_FILE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " INFO  " + (Program.Silent ? "SILENT" : "") + " [" + user + "] " + fileName + "." + functionName + "[" + lineNumber + "] > " + msg + Environment.NewLine);
            }
            catch (Exception ex) {
                Console.WriteLine(ex?.ToString());
            }

        }

        

        /// <summary>
        /// A UDP Connect sends no packet; it only makes the system choose the local address that
        /// routes outward. Returns empty when there is no route. The address is the setting
        /// IPP_INSTALLER_ROUTE_ADDRESS (an environment variable), 8.8.8.8 when it is not set.
        /// </summary>
        private static string GetIpAddress()
        {
            string ip = string.Empty;

            try
            {
                // InterNetwork limits the probe to IPv4; each log line that gets written opens one
                // such socket.
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    socket.Connect(Environment.GetEnvironmentVariable("IPP_INSTALLER_ROUTE_ADDRESS") ?? "8.8.8.8", 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    ip = endPoint.Address.ToString();
                }
            }
            catch(Exception)
            {

            }
            return ip;
        }

    }
}
