/*
 * Installs or removes an IPP network printer queue on Windows, with settings taken from three
 * sources that are applied in a fixed order. The first source is a string embedded in the
 * executable's version resource, the second is a config file next to the executable, and the third
 * is the command line, so each later source can overwrite an earlier one. Main then either
 * uninstalls and schedules its own deletion, or downloads the certificate, driver archive and
 * printer properties. In silent mode it installs the queue and applies model-specific settings
 * without UI; otherwise it opens a form. Every silent outcome ends in Exit, which logs the result,
 * writes an event log entry and ends the process with a numeric code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace IppInstaller
{
    /// <summary>
    /// Holds all settings as public static fields, so Main fills them once from the three sources
    /// before any install or uninstall step reads them.
    /// </summary>
    static class Program
    {

        /// <summary>
        /// Used both as the first log line and as the event log Source name for every entry this
        /// class writes.
        /// </summary>
        public static string Version = "bririTo IPP Printer Installer v2.0.2";
        public static string ROOT_DIR = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The log name is built from the process name, so a renamed executable writes to a log
        /// file with a matching name.
        /// </summary>
        public static string LOG_FILE = Path.Combine(ROOT_DIR, Process.GetCurrentProcess().ProcessName + ".log");
        // config.cfg Versions:
        // Line 1: server=printserver.example:631
        // Line 2: Name=Office Printer - Cost Center 100
        // Line 3: silent
        // Line 4: debug
        public static readonly string CONFIG_FILE = Path.Combine(ROOT_DIR, "config.cfg");

        public static string CERTIFICATE_DIR = Path.Combine(ROOT_DIR, "certificate");
        /// <summary>
        /// Fixed when the class loads and never rebuilt, so it keeps pointing at the base-directory
        /// folder after ROOT_DIR is moved into a per-process subfolder.
        /// </summary>
        public static string CERTIFICATE_DIR_DOWNLOAD = CERTIFICATE_DIR;

        public static string DRIVER_DIR = Path.Combine(ROOT_DIR, "driver");
        public static string DRIVER_ZIP = Path.Combine(ROOT_DIR, "driver.zip");
        /// <summary>
        /// Like the certificate download folder, this stays at the base directory; after relocation
        /// it differs from DRIVER_ZIP, and that difference triggers the move after download.
        /// </summary>
        public static string DRIVER_ZIP_DOWNLOAD = DRIVER_ZIP;

        public static string PROPERTIES_FILE = Path.Combine(ROOT_DIR, "printer_properties.txt");

        /// <summary>
        /// True only while the server came from the version resource; a server= key in the config
        /// file or on the command line clears it again, which turns off the per-process folder and
        /// the final cleanup in Exit.
        /// </summary>
        public static bool CONFIG_FROM_FILE_VERSION_INFO = false;

        /// <summary>
        /// Defaults to "en" and is replaced verbatim by any lang= value, with no check against a
        /// list of languages.
        /// </summary>
        public static string LANGUAGE = "en";

        // Command line arguments
        public static string Server = null;
        /// <summary>
        /// Each flag below is set only by parsing; no source can reset a flag to false except the
        /// uninstall keys, which clear ForceCertificate.
        /// </summary>
        public static bool ReadonlyServer = false;
        public static string Name = null;
        public static bool ReadonlyName = false;
        public static bool Silent = false;
        public static bool Debug = false;
        public static bool ForceCertificate = false;
        public static bool UninstallAll = false;
        public static bool Uninstall = false;
        public static bool ForceInstallDriver = false;
        public static string DownloadDriver = null;
        public static string DownloadCert = null;
        public static string DownloadPrinterProperties = null;

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread, which matters only
        /// when Main falls through to Application.Run.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            // The certificate, driver and properties downloads below use WebClient, so TLS 1.2 is
            // set once here before any of them.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Logger.Always(Version);

            if ((args != null) && (args.Length > 0))
            {
                Logger.Always("args: " + string.Join(" ", args));
            }
            else
            {
                Logger.Always("args: null");
            }

            // The LegalTrademarks field of the running executable's version resource acts as an
            // embedded argument string, so a copy of the executable can carry its own settings
            // without a command line.
            var allargs = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).LegalTrademarks;
            if (!string.IsNullOrEmpty(allargs))
            {
                if (allargs.Contains("download_driver=("))
                {
                    var start = allargs.IndexOf("download_driver=(") + 1;
                    start = start + "download_driver=".Length;
                    var end = allargs.IndexOf(")", start);
                    // When no closing parenthesis follows, IndexOf returns -1, which fails this
                    // check and leaves the value unset.
                    if (end > start)
                    {
                        DownloadDriver = allargs.Substring(start, end - start);
                    }
                }
                if (allargs.Contains("download_cert=("))
                {
                    // Same offset arithmetic as the driver key: 1 plus the 14 characters of
                    // "download_cert=" lands on the first character inside the parentheses.
                    var start = allargs.IndexOf("download_cert=(") + 1;
                    start = start + "download_cert=".Length;
                    var end = allargs.IndexOf(")", start);
                    if (end > start)
                    {
                        DownloadCert = allargs.Substring(start, end - start);
                    }
                }
                if (allargs.Contains("download_printer_properties=("))
                {
                    // Same offset arithmetic, with 1 plus the 28 characters of
                    // "download_printer_properties=" landing just past the opening parenthesis.
                    var start = allargs.IndexOf("download_printer_properties=(") + 1;
                    start = start + "download_printer_properties=".Length;
                    var end = allargs.IndexOf(")", start);
                    if (end > start)
                    {
                        DownloadPrinterProperties = allargs.Substring(start, end - start);
                    }
                }
                // Splitting on spaces turns the embedded string into tokens, but the loop below
                // has no download_ checks, so the parenthesized URLs are taken only by the code
                // above.
                var argsFromFileVersionInfo = allargs.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if ((argsFromFileVersionInfo != null) && (argsFromFileVersionInfo.Length > 0))
                {
                    Logger.Always("argsFromFileVersionInfo: " + string.Join(" ", argsFromFileVersionInfo));
                }
                else
                {
                    Logger.Always("argsFromFileVersionInfo: null");
                }
                foreach (var arg in argsFromFileVersionInfo)
                {
                    var item = arg;
                    // A single leading dash is dropped, so "-silent" and "silent" mean the same
                    // thing.
                    if (item.StartsWith("-"))
                    {
                        item = item.Substring(1, item.Length - 1);
                    }
                    // Keys are matched case-insensitively by prefix, while the value after "="
                    // keeps its original case.
                    if (item.ToLower().StartsWith("server="))
                    {
                        Server = item.Substring("server=".Length);
                        // Only a server from the version resource marks the run as
                        // embedded-configured, and this marker later forces silent mode.
                        CONFIG_FROM_FILE_VERSION_INFO = true;
                    }
                    if (item.ToLower().StartsWith("name="))
                    {
                        Name = item.Substring("name=".Length);
                    }
                    if (item.ToLower().StartsWith("silent"))
                    {
                        Silent = true;
                    }
                    if (item.ToLower().StartsWith("debug"))
                    {
                        Debug = true;
                    }
                    if (item.ToLower().StartsWith("forcecertificate"))
                    {
                        ForceCertificate = true;
                    }
                    // Because "uninstallall" also starts with "uninstall", the next check matches
                    // the same token, so both uninstall flags end up true.
                    if (item.ToLower().StartsWith("uninstallall"))
                    {
                        UninstallAll = true;
                        Silent = true;
                        ForceCertificate = false;
                    }
                    if (item.ToLower().StartsWith("uninstall"))
                    {
                        Uninstall = true;
                        Silent = true;
                        ForceCertificate = false;
                    }
                    if (item.ToLower().StartsWith("readonlyserver"))
                    {
                        ReadonlyServer = true;
                    }
                    if (item.ToLower().StartsWith("readonlyname"))
                    {
                        ReadonlyName = true;
                    }
                    if (item.ToLower().StartsWith("forceinstalldriver"))
                    {
                        ForceInstallDriver = true;
                    }
                    if (item.ToLower().StartsWith("lang="))
                    {
                        LANGUAGE = item.Substring("lang=".Length);
                    }
                }
            }

            // Install printer silently - this is the case if double-clicked the .exe file
            if (CONFIG_FROM_FILE_VERSION_INFO) { Silent = true; }

            // Any exception not caught by an inner block ends in Exit with code 1010.
            try
            {
                // this is not part of the version info, it's in the .config file or directly in Main when called from .cmd file
                try
                {
                    // The config file is always read from the base directory, because CONFIG_FILE
                    // was fixed before any relocation.
                    if (File.Exists(CONFIG_FILE))
                    {
                        // Lines are split on the platform newline, and empty lines are dropped.
                        foreach (var line in File.ReadAllText(CONFIG_FILE).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (line.ToLower().StartsWith("server="))
                            {
                                Server = line.Substring("server=".Length);
                                // A server from the config file overrides the embedded one and
                                // clears the embedded marker, but Silent, which was already forced
                                // on, stays true.
                                CONFIG_FROM_FILE_VERSION_INFO = false;
                            }
                            if (line.ToLower().StartsWith("name="))
                            {
                                Name = line.Substring("name=".Length);
                            }
                            if (line.ToLower().StartsWith("silent"))
                            {
                                Silent = true;
                            }
                            if (line.ToLower().StartsWith("debug"))
                            {
                                Debug = true;
                            }
                            if (line.ToLower().StartsWith("forcecertificate"))
                            {
                                ForceCertificate = true;
                            }
                            if (line.ToLower().StartsWith("uninstallall"))
                            {
                                UninstallAll = true;
                                Silent = true;
                                ForceCertificate = false;
                            }
                            if (line.ToLower().StartsWith("uninstall"))
                            {
                                Uninstall = true;
                                Silent = true;
                                ForceCertificate = false;
                            }
                            // Unlike the embedded form, the value here has no parentheses;
                            // everything after the 16-character "download_driver=" is taken as the
                            // URL.
                            if (line.ToLower().StartsWith("download_driver"))
                            {
                                DownloadDriver = line.Substring("download_driver=".Length);
                            }
                            if (line.ToLower().StartsWith("download_cert"))
                            {
                                DownloadCert = line.Substring("download_cert=".Length);
                            }
                            if (line.ToLower().StartsWith("download_printer_properties"))
                            {
                                DownloadPrinterProperties = line.Substring("download_printer_properties=".Length);
                            }
                            if (line.ToLower().StartsWith("readonlyserver"))
                            {
                                ReadonlyServer = true;
                            }
                            if (line.ToLower().StartsWith("readonlyname"))
                            {
                                ReadonlyName = true;
                            }
                            if (line.ToLower().StartsWith("forceinstalldriver"))
                            {
                                ForceInstallDriver = true;
                            }
                            if (line.ToLower().StartsWith("lang="))
                            {
                                LANGUAGE = line.Substring("lang=".Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A read or parse failure is only logged, and the run continues with whatever
                    // values were set before the failure.
                    Logger.Error(e.ToString());
                }

                // Arguments from command line have highest priority (e.g. uninstall from .cmd file)
                if ((args != null) && (args.Length > 0))
                {
                    foreach (var arg in args)
                    {
                        var item = arg;
                        if (item.StartsWith("-"))
                        {
                            item = item.Substring(1, item.Length - 1);
                        }
                        if (item.ToLower().StartsWith("server="))
                        {
                            Server = item.Substring("server=".Length);
                            // As with the config file, a server given here cancels the per-process
                            // folder and the cleanup in Exit.
                            CONFIG_FROM_FILE_VERSION_INFO = false;
                        }
                        if (item.ToLower().StartsWith("name="))
                        {
                            Name = item.Substring("name=".Length);
                        }
                        if (item.ToLower().StartsWith("silent"))
                        {
                            Silent = true;
                        }
                        if (item.ToLower().StartsWith("debug"))
                        {
                            Debug = true;
                        }
                        if (item.ToLower().StartsWith("forcecertificate"))
                        {
                            ForceCertificate = true;
                        }
                        if (item.ToLower().StartsWith("uninstallall"))
                        {
                            UninstallAll = true;
                            Silent = true;
                            ForceCertificate = false;
                        }
                        if (item.ToLower().StartsWith("uninstall"))
                        {
                            Uninstall = true;
                            Silent = true;
                            ForceCertificate = false;
                        }
                        if (item.ToLower().StartsWith("download_driver"))
                        {
                            DownloadDriver = item.Substring("download_driver=".Length);
                        }
                        if (item.ToLower().StartsWith("download_cert"))
                        {
                            DownloadCert = item.Substring("download_cert=".Length);
                        }
                        if (item.ToLower().StartsWith("download_printer_properties"))
                        {
                            DownloadPrinterProperties = item.Substring("download_printer_properties=".Length);
                        }
                        if (item.ToLower().StartsWith("readonlyserver"))
                        {
                            ReadonlyServer = true;
                        }
                        if (item.ToLower().StartsWith("readonlyname"))
                        {
                            ReadonlyName = true;
                        }
                        if (item.ToLower().StartsWith("forceinstalldriver"))
                        {
                            ForceInstallDriver = true;
                        }
                        if (item.ToLower().StartsWith("lang="))
                        {
                            LANGUAGE = item.Substring("lang=".Length);

                        }
                    }
                }

                // Process name changes when the application was started from .cmd script/batch file (that's why it is done here and not already at the config version info)
                if (CONFIG_FROM_FILE_VERSION_INFO)
                {
                    var processName = Process.GetCurrentProcess().ProcessName;
                    ROOT_DIR = Path.Combine(ROOT_DIR, processName);
                    if (!Directory.Exists(ROOT_DIR))
                    {
                        Directory.CreateDirectory(ROOT_DIR);
                    }

                    CERTIFICATE_DIR = Path.Combine(ROOT_DIR, "certificate");
                    DRIVER_DIR = Path.Combine(ROOT_DIR, "driver");
                    DRIVER_ZIP = Path.Combine(ROOT_DIR, "driver.zip");
                    PROPERTIES_FILE = Path.Combine(ROOT_DIR, "printer_properties.txt");
                }

                // All settings that take effect are logged in a single line after every source has
                // been applied.
                Logger.Info("ROOT_DIR=" + ROOT_DIR + " Debug=" + Debug.ToString() + " Silent=" + Silent.ToString() + " UninstallAll=" + UninstallAll.ToString() + " Uninstall=" + Uninstall.ToString() + " ForceCertificate=" + ForceCertificate.ToString() + " Server=" + Server + " ReadOnlyServer=" + ReadonlyServer.ToString() + " Name=" + Name + " ReadOnlyName=" + ReadonlyName.ToString() + " DownloadDriver=" + DownloadDriver + " DownloadPrinterProperties=" + DownloadPrinterProperties + " ForceInstallDriver=" + ForceInstallDriver.ToString());

                var user = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(user);
                // Admin membership is only logged here; silent mode enforces it later through
                // IsUserAdministrator.
                Logger.Info("User=" + user.Name + " IsAdmin=" + principal.IsInRole(WindowsBuiltInRole.Administrator).ToString());

                try
                {
                    // Both uninstall keys take this path. The printer queue itself is removed only
                    // for uninstallall, while both keys delete local files and the executable.
                    if (Uninstall || UninstallAll)
                    {
                        if (UninstallAll)
                        {
                            // The uninstall error string is only logged, so a failed queue removal
                            // does not stop the file cleanup below.
                            var errorMessage = InstallPrinter.DoUninstall(Name);
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                Logger.Error("UnInstalling result: " + errorMessage);
                            }
                            else
                            {
                                Logger.Info("Uninstalling printer done.");
                            }
                        }

                        if (Directory.Exists(DRIVER_DIR))
                        {
                            // The driver folder is deleted recursively, and top-level files in
                            // ROOT_DIR are deleted next; no other subfolder is touched.
                            Directory.Delete(DRIVER_DIR, true);
                        }
                        foreach (var file in Directory.GetFiles(ROOT_DIR))
                        {
                            // Skipping the running executable is required because Windows refuses
                            // to delete a file that an active process image is using.
                            if (file != Application.ExecutablePath) // Strangely, even when the .cmd file is given a different name - the value in Application.ExecutablePath is always IppInstaller.exe - therefore once again this still only works for IppInstaller.exe and is not generic
                            {
                                File.Delete(file);
                            }
                        }

                        var executableDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                        var rmdir = string.Empty;
                        if (!string.IsNullOrEmpty(executableDirectory))
                        {
                            // The executable's folder is added to the removal command only when
                            // its path contains this fixed marker substring.
                            if (executableDirectory.Contains("bririTo"))
                            {
                                rmdir = "|rmdir \"" + executableDirectory + "\"";
                            }
                        }
                        // A hidden cmd process waits about three seconds, using choice with a
                        // default answer and a timeout, and then deletes the executable; by then
                        // this process has exited and released the file.
                        Process.Start(new ProcessStartInfo()
                        {
                            Arguments = "/C choice /C Y /N /D Y /T 3 & del \"" + Application.ExecutablePath + "\"" + rmdir,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true,
                            FileName = "cmd.exe"
                        });

                        using (EventLog eventLog = new EventLog("Application"))
                        {
                            eventLog.Source = Version;
                            if (UninstallAll)
                            {
                                eventLog.WriteEntry("Printer " + Name + " removed and " + Version + " uninstalled.", EventLogEntryType.Information, 0);
                            }
                            else
                            {
                                eventLog.WriteEntry(Version + " uninstalled.", EventLogEntryType.Information, 0);
                            }
                        }

                        // Environment.Exit is called directly rather than through Exit, so the
                        // relocation cleanup and the result event entry are skipped here.
                        Environment.Exit(0);
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the uninstall path, including a failed delete, ends the
                    // process with code 1016.
                    if (UninstallAll)
                    {
                        Exit(1016, "ERROR 1016 while uninstalling printer " + Name + ": " + e.ToString());
                    }
                    else
                    {
                        Exit(1016, "ERROR 1016 while uninstalling: " + e.ToString());
                    }
                }

                if (Silent)
                {
                    // A watchdog thread ends a stuck silent install after ten minutes with code
                    // 1011; its own exceptions are swallowed, and Environment.Exit kills the
                    // process even if the main thread is still busy.
                    new Thread(() => {
                        try
                        {
                            Thread.Sleep(TimeSpan.FromMinutes(10));
                            Exit(1011, null, "INFO 1011. Aborted installing printer >" + Name + "< to server >" + Server + "< after 10 minutes automatically.");
                        }
                        catch (Exception e)
                        {
                        }
                    }).Start();

                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = Version;
                        eventLog.WriteEntry(Version + " started. Directory=" + AppDomain.CurrentDomain.BaseDirectory, EventLogEntryType.Information, 0);
                    }

                    // Silent mode cannot prompt, so a missing server or name ends the run at once
                    // with code 1002 or 1003.
                    if (string.IsNullOrEmpty(Server))
                    {
                        Exit(1002, "ERROR 1002. Server can not be empty for silent install.", "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                    }
                    if (string.IsNullOrEmpty(Name))
                    {
                        Exit(1003, "ERROR 1003. Name can not be empty for silent install.", "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                    }
                }

                Logger.Info("Server=" + Server);
                Logger.Info("Name=" + Name);

                // The certificate is downloaded under a .txt name in the download folder and then
                // renamed to cert.cer in CERTIFICATE_DIR, which may be the relocated folder.
                var certificateTextFile = Path.Combine(CERTIFICATE_DIR_DOWNLOAD, "cert.txt");
                var certificateFilePath = Path.Combine(CERTIFICATE_DIR, "cert.cer");
                try
                {
                    if (!string.IsNullOrEmpty(DownloadCert))
                    {
                        Logger.Info("Downloading certificate from " + DownloadCert + " to " + certificateTextFile);

                        if (!Directory.Exists(CERTIFICATE_DIR))
                        {
                            Directory.CreateDirectory(CERTIFICATE_DIR);
                        }
                        // CreateDirectory does nothing when the folder exists, so this call is
                        // harmless when both paths are the same.
                        Directory.CreateDirectory(CERTIFICATE_DIR_DOWNLOAD);

                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(DownloadCert, certificateTextFile);
                        }

                        if (File.Exists(certificateTextFile))
                        {
                            Logger.Info("Downloaded certificate to " + certificateTextFile);

                            // File.Delete does not throw when the file is absent, so a first
                            // download and a replacement both reach File.Move.
                            File.Delete(certificateFilePath);
                            File.Move(certificateTextFile, certificateFilePath);
                            Logger.Info("Rename certificate to " + certificateFilePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Download failures are only logged, and installation continues with any
                    // certificate that is already present.
                    Logger.Error("Couldn't download certificate from " + DownloadCert + " to " + certificateTextFile + " Error=" + e);
                }

                // The result is kept for the silent branch, where an empty name skips certificate
                // installation entirely.
                var certificateName = Certificate.GetCertFileName();
                if (!string.IsNullOrEmpty(certificateName))
                {
                    Logger.Info("Certificate found: " + Certificate.GetCertFileName());
                }

                try
                {
                    if (!string.IsNullOrEmpty(DownloadDriver))
                    {
                        Logger.Info("Downloading driver from " + DownloadDriver + " to " + DRIVER_ZIP_DOWNLOAD);
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(DownloadDriver, DRIVER_ZIP_DOWNLOAD);
                        }

                        if (File.Exists(DRIVER_ZIP_DOWNLOAD))
                        {
                            Logger.Info("Downloaded driver to " + DRIVER_ZIP);

                            // The two paths differ only after relocation; in that case the fresh
                            // archive replaces any earlier driver.zip in the per-process folder.
                            if (DRIVER_ZIP_DOWNLOAD != DRIVER_ZIP)
                            {
                                File.Delete(DRIVER_ZIP);
                                File.Move(DRIVER_ZIP_DOWNLOAD, DRIVER_ZIP);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Couldn't download driver from " + DownloadDriver + " to " + DRIVER_ZIP + ". Error=" + e);
                }

                try
                {
                    if (!string.IsNullOrEmpty(DownloadPrinterProperties))
                    {
                        Logger.Info("Downloading printer properties from " + DownloadPrinterProperties);

                        using (WebClient client = new WebClient())
                        {
                            // Properties go straight to PROPERTIES_FILE with no rename, and the
                            // file is read only later in the V4 model branch.
                            client.DownloadFile(DownloadPrinterProperties, PROPERTIES_FILE);
                        }

                        if (File.Exists(PROPERTIES_FILE))
                        {
                            Logger.Info("Downloaded printer properties to " + PROPERTIES_FILE);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Couldn't download printer properties from " + DownloadPrinterProperties + " to " + PROPERTIES_FILE + ". Error=" + e);
                }

                PrinterDriver.InitDriverDirectory();
                var infFileName = string.Empty;
                var modelName = string.Empty;
                infFileName = PrinterDriver.GetInfFileName();
                // A missing .inf file or model name is fatal only in silent mode; the form is
                // still shown with empty values in the other mode.
                if (string.IsNullOrEmpty(infFileName))
                {
                    if (Silent)
                    {
                        Exit(1006, "ERROR 1006. Can't find .inf file at " + DRIVER_DIR, "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                    }
                }
                else
                {
                    Logger.Info("PrinterDriver found: " + infFileName);
                    modelName = PrinterDriver.GetModelName();
                    if (string.IsNullOrEmpty(modelName))
                    {
                        if (Silent)
                        {
                            Exit(1007, "ERROR 1007. Can't find ModelName in .inf file " + infFileName, "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                        }
                    }
                    else
                    {
                        Logger.Info("Found ModelName >" + modelName + "< in " + infFileName);
                    }
                }

                // The admin check runs after the driver checks, so a non-admin silent run with a
                // missing driver reports 1006 rather than 1001.
                if (Silent && !IsUserAdministrator())
                {
                    Exit(1001, "ERROR 1001. This application must be run as administrator", "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                }

                if (Silent)
                {
                    // An existing queue with the same name, compared case-insensitively, ends the
                    // run with code 0; the message is still logged as an error, but the event
                    // entry is written as Information because the code is zero.
                    foreach (var q in JobEndPjl.GetQueues())
                    {
                        if (q.ToLower() == Name.ToLower())
                        {
                            Exit(0, "Printer with name >" + Name + "< already exists.", "Aborted installing printer >" + Name + "< to server >" + Server + "<.");
                            return;
                        }
                    }
                }

                if (Silent)
                {
                    // A certificate is installed only when one was found and ForceCertificate is
                    // set; a failure is logged as 1005 and installation still goes on.
                    if (string.IsNullOrEmpty(certificateName))
                    {
                        Logger.Info("No certificate installation for silent mode.");
                    }
                    else
                    {
                        if (ForceCertificate)
                        {
                            try
                            {
                                Logger.Info("Installing certificate ...");
                                Certificate.InstallCertificate();
                                Logger.Info("Installing certificate done.");
                            }
                            catch (Exception e)
                            {
                                Logger.Error("ERROR 1005 while installing certificate: " + e.ToString());
                            }
                        }
                    }

                    try
                    {
                        Logger.Info("Installing printer (Name=" + Name + ", .inf File=" + infFileName + ", Model=" + modelName);
                        // A returned error string is only logged; whether the install succeeded is
                        // decided by the queue lookup below.
                        var errorMessage = InstallPrinter.DoInstall(Name, infFileName, Server, modelName);
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            Logger.Error("Installing result: " + errorMessage);
                        }
                        else
                        {
                            Logger.Info("Installing printer done.");
                        }
                    }
                    catch (Exception e)
                    {
                        Exit(1008, "ERROR 1008 while installing printer: " + e.ToString(), "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                    }


                    var found = false;
                    // The queue list is checked again after installing, and a missing queue ends
                    // the run with code 1012 even when DoInstall returned no error.
                    foreach (var q in JobEndPjl.GetQueues())
                    {
                        if (q.ToLower() == Name.ToLower())
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        Exit(1012, "ERROR 1012 Printer could not be installed. The reason is usually a certificate error which is reported by Windows as error 0x00000704.", "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                    }

                    // Model names are compared exactly, including case; the two universal models
                    // get job-end settings, the V4 model gets an optional properties import
                    // followed by its settings, and any other model gets no extra step.
                    if (modelName == "TOSHIBA Universal Printer 2" || modelName == "TOSHIBA Universal PS3")
                    {
                        try
                        {
                            Logger.Info("Printer settings for TOSHIBA Universal ... ");

                            JobEndPjl.EnableJobEndPjl(Name);

                            Logger.Info("Printer settings for TOSHIBA Universal done. ");
                        }
                        catch (Exception e)
                        {
                            Exit(1009, "ERROR 1009 at Printer settings for TOSHIBA Universal: " + e.ToString(), "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                        }
                    }
                    else if (modelName == "TOSHIBA V4 Printer")
                    {
                        // The import runs only when a properties file exists, while the settings
                        // step below always runs for this model.
                        if (File.Exists(PROPERTIES_FILE))
                        {
                            try
                            {
                                Logger.Info("Importing printer properties for TOSHIBA V4 ... ");

                                JobEndPjl.ImportPrinterProperties(Name);

                                Logger.Info("Importing printer properties for TOSHIBA V4 done. ");
                            }
                            catch (Exception e)
                            {
                                Exit(1015, "ERROR 1015 at Importing printer properties for TOSHIBA V4: " + e.ToString(), "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                            }
                        }

                        try
                        {
                            Logger.Info("Printer settings for TOSHIBA V4 ... ");

                            JobEndPjl.EnableJobEndPjlWithPrinterProperties(Name);

                            Logger.Info("Printer settings for TOSHIBA V4 done. ");
                        }
                        catch (Exception e)
                        {
                            Exit(1014, "ERROR 1014 at Printer settings for TOSHIBA V4: " + e.ToString(), "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
                        }
                    }
                    // Reaching this line means the queue exists, so the run ends with code 0 and,
                    // when relocated, the folder cleanup in Exit may run.
                    Exit(0, null, "Finished installing printer >" + Name + "< to server >" + Server + "< successfully.");
                }
                else
                {
                    // The interactive path hands control to the form and returns here only after
                    // it closes.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the inner blocks, for example a failed relocation
                // folder creation or an event log write error.
                Exit(1010, "ERROR 1010 " + e.ToString(), "Finished installing printer >" + Name + "< to server >" + Server + "< with errors.");
            }
            // Reached after the form closes; with no messages, Exit writes no event entry and only
            // runs cleanup before ending with code 0.
            Exit(0);
        }

        /// <summary>
        /// Builds one result text from the error and always messages, both optional, so null and
        /// empty both mean "none", logging each part on the way. With code 0 and both folders
        /// present it may delete the relocated folder, writes the text as an Information or Error
        /// event entry using the code as event ID, and always terminates the process, because every
        /// exception before Environment.Exit is swallowed.
        /// </summary>
        public static void Exit(int code, string errorMessage = "", string alwaysMessage = "")
        {
            try
            {
                var result = string.Empty;
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Logger.Error(errorMessage);
                    result += errorMessage + " ";
                }
                if (!string.IsNullOrEmpty(alwaysMessage))
                {
                    Logger.Always(alwaysMessage);
                    result += alwaysMessage;
                }

                // Cleanup applies only to the per-process folder and only on success, so failed
                // runs keep their files for inspection.
                if (CONFIG_FROM_FILE_VERSION_INFO)
                {
                    // Clean up special case where there are two folders left: driver and certificate
                    if (code == 0)
                    {
                        if (Directory.Exists(ROOT_DIR))
                        {
                            var topDirectories = Directory.GetDirectories(ROOT_DIR);
                            // The folder is deleted only when its sole subfolders are certificate
                            // and driver; sorting puts certificate first because both paths share
                            // the ROOT_DIR prefix, and any other subfolder keeps everything.
                            if ((topDirectories != null) && (topDirectories.Length == 2))
                            {
                                Array.Sort(topDirectories);
                                if (topDirectories[0].EndsWith("certificate") && topDirectories[1].EndsWith("driver"))
                                {
                                    Directory.Delete(ROOT_DIR, true);
                                }
                            }
                        }
                    }
                }

                // An Exit call with no messages, such as the final one after the form closes,
                // writes no event entry.
                if (!string.IsNullOrEmpty(result))
                {
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = Version;
                        if (code == 0)
                        {
                            eventLog.WriteEntry(result, EventLogEntryType.Information, code);
                        }
                        else
                        {
                            eventLog.WriteEntry(result, EventLogEntryType.Error, code);
                        }
                    }
                }

            }
            catch (Exception e)
            {
            }
            Environment.Exit(code);
        }

        /// <summary>
        /// Returns whether the current Windows identity is in the Administrators role, and returns
        /// false when the identity or role lookup throws.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
