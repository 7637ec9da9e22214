/*
 * Drives the built installer end to end through Installer: each test gets a fresh app folder and a
 * generated driver.zip, runs the program with settings from config.cfg or the command line, then
 * reads the registry folders, log file and event log it leaves behind. Exit codes are compared
 * through Installer.Code, because only the low byte survives the process exit. One test serves the
 * driver, certificate and properties over a local HttpListener. Others call JobEndPjl and
 * PrinterDriver in this process after setting MONO_REGISTRY_PATH or Program.DRIVER_DIR, and both
 * stay set for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace IppInstaller.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Driver defaults with JobEndPjl off and ModelSelection set to Generic; the silent install
        /// is expected to turn these into True and a model name while the non-ASCII Department
        /// value comes back unchanged through the registry's UTF-8 byte array.
        /// </summary>
        const string UniversalDefaults = "<Settings><Item id=\"JobEndPjl\" value=\"False\"/><Item id=\"ModelSelection\" value=\"Generic\"/><Item id=\"Department\" value=\"B\u00fcro-1\"/></Settings>";

        /// <summary>A self-signed certificate (DER, base64) for the download and certificate steps.</summary>
        const string Certificate = "MIICIDCCAYmgAwIBAgIUdTlTK2wrwdh+qo8m73t2f/RmTjswDQYJKoZIhvcNAQELBQAwITEfMB0GA1UEAwwWSXBwSW5zdGFsbGVyIFRlc3QgUm9vdDAgFw0yNjEyMTMxMjMxMTBaGA8yMTI2MTExOTEyMzExMFowITEfMB0GA1UEAwwWSXBwSW5zdGFsbGVyIFRlc3QgUm9vdDCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAx0IJm7S7TGHiEALywvOnYNAhnmAvdshkTiC8F23fGBeQkYIIEj5WdbM21ShitXwT1XoFOEG6EJuGiZ8znG5AguVKeXyzZwatMlxO2gGDYly9q1mP7mPPpVR4+cEfvOUBAJWbUIgDAh0lubu6WhIrlqy7k+OTKfBhvWUSz8Js3j8CAwEAAaNTMFEwHQYDVR0OBBYEFGBrDyOw6oS9G46ot3hoyjuEfjoqMB8GA1UdIwQYMBaAFGBrDyOw6oS9G46ot3hoyjuEfjoqMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAm/133rKuhYniCLzTNEzUlyrsvC1vkXJFaDzTV6V4XCIECBtqt/Qc9WXC229I9hw8UXNWNoQcyFt86fdMyUS91ieuDFXyuhbtvABSo6JsF+RF086F+Ob15tF4Z7hbjbB8EcHrXCTYzbMcIstGYbjPkxHAK8dQF5rRFcn/Z4evIdQ=";

        [Fact]
        public void SilentInstallOfTOSHIBAUniversalSetsJobEndPjl()
        {
            // Both the Defaults and the InstallDefaults value get the same XML, so each lands in
            // the queue's PrinterDriverData.
            var installer = new Installer();
            installer.Driver("TOSHIBA Universal Printer 2", "TOSHPrinterDefaultsPSettings", UniversalDefaults, "TOSHPrinterInstallDefaultsPSettings", UniversalDefaults);
            // The settings come from config.cfg here rather than from arguments; silent and debug
            // are bare keys with no value.
            installer.Config = "server=http://127.0.0.1:631/printers/office\nname=Office Printer\nsilent\ndebug\n";

            Assert.Equal(0, installer.Run());

            // Queue lowercases the name, because Mono's registry stores key folders in lower case.
            Assert.True(Directory.Exists(installer.Queue("Office Printer")));
            // JobEndPjl flips from False to True and ModelSelection from Generic to Weisshorn,
            // while Department keeps its value.
            Assert.Equal("<Settings><Item id=\"JobEndPjl\" value=\"True\"/><Item id=\"ModelSelection\" value=\"Weisshorn\"/><Item id=\"Department\" value=\"B\u00fcro-1\"/></Settings>",
                installer.DriverData("Office Printer", "TOSHPrinterDefaultsPSettings"));
            // Trim drops the trailing newline, so the last array entry is the last real line that
            // log.Last() checks below.
            string[] log = installer.Log.Trim().Split('\n');
            Assert.Contains(log, l => l.Contains(" INFO ") && l.Contains("[root@") && l.Contains(" - 127.0.0.1]"));
            // EndsWith, since each log line has a prefix before the message.
            Assert.EndsWith("Finished installing printer >Office Printer< to server >http://127.0.0.1:631/printers/office< successfully.", log.Last());
            Assert.Contains("Finished installing printer >Office Printer< to server >http://127.0.0.1:631/printers/office< successfully.", installer.EventLog);
        }

        [Fact]
        public void SilentInstallOfTOSHIBAV4ImportsPropertiesAndSetsJobEndPjl()
        {
            var installer = new Installer();
            // No defaults are packed here, so the ToshibaPrinterProperties value checked below can
            // only come from printer_properties.txt.
            installer.Driver("TOSHIBA V4 Printer");
            File.WriteAllText(Path.Combine(installer.App, "printer_properties.txt"), "{\"JobEndPjl\": \"False\"}");

            // Same settings as the first test, but passed as arguments instead of through
            // config.cfg.
            Assert.Equal(0, installer.Run("server=http://127.0.0.1:631/printers/v4", "name=V4 Printer", "silent", "debug"));

            Assert.Equal("{\"JobEndPjl\": \"True\"}", installer.DriverData("V4 Printer", "ToshibaPrinterProperties"));
            Assert.Contains("Printer's setting was changed successfully", installer.Log);
        }

        [Fact]
        public void DownloadsDriverCertificateAndPropertiesBeforeInstalling()
        {
            // This Installer is only a way to build a driver.zip; its bytes are what the local
            // server sends.
            var source = new Installer();
            source.Driver("Downloaded Printer");
            var files = new[] {
                Tuple.Create("/driver.zip", File.ReadAllBytes(Path.Combine(source.App, "driver.zip"))),
                Tuple.Create("/cert", Convert.FromBase64String(Certificate)),
                Tuple.Create("/properties", System.Text.Encoding.ASCII.GetBytes("{\"JobEndPjl\": \"False\"}")),
            };
            // Binding to port 0 lets the system pick a free port; the listener is stopped again so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Answers each request with the bytes whose path matches exactly one entry of
                // files; the thread is a background thread so it does not keep the test process
                // running.
                new Thread(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext request = server.GetContext();
                        byte[] body = files.Single(f => f.Item1 == request.Request.Url.AbsolutePath).Item2;
                        request.Response.OutputStream.Write(body, 0, body.Length);
                        request.Response.Close();
                    }
                }) { IsBackground = true }.Start();

                // A fresh folder with no driver.zip, so the driver can only arrive through
                // download_driver.
                var installer = new Installer();
                Assert.Equal(0, installer.Run("server=http://127.0.0.1:631/printers/d", "name=Downloaded", "silent", "forcecertificate",
                    "download_driver=" + url + "driver.zip", "download_cert=" + url + "cert", "download_printer_properties=" + url + "properties"));

                // The downloaded zip is unpacked into driver/, as the packed one would be.
                Assert.True(File.Exists(Path.Combine(installer.App, "driver", "printer.inf")));
                Assert.True(Directory.Exists(installer.Queue("Downloaded")));
                Assert.Equal("{\"JobEndPjl\": \"False\"}", File.ReadAllText(Path.Combine(installer.App, "printer_properties.txt")));
                // HOME is State/home for the child process, so Mono's trust store lies under it;
                // Single requires exactly one stored certificate file.
                string trusted = Path.Combine(installer.State, "home/.config/.mono/certs/Trust");
                Assert.Equal(Convert.FromBase64String(Certificate), File.ReadAllBytes(Directory.GetFiles(trusted).Single()));
            }
        }
        [Fact]
        public void SilentInstallStopsWithItsErrorCodes()
        {
            var noServer = new Installer();
            noServer.Driver("Test Printer");
            // 1002 becomes 234 after masking with 0xFF; the missing server stops the run before
            // any INFO line is written.
            Assert.Equal(Installer.Code(1002), noServer.Run("name=Q", "silent"));
            Assert.Contains("ERROR 1002", noServer.Log);
            Assert.DoesNotContain(" INFO ", noServer.Log);

            var noName = new Installer();
            noName.Driver("Test Printer");
            Assert.Equal(Installer.Code(1003), noName.Run("server=http://127.0.0.1:631/q", "silent"));
            Assert.Contains("ERROR 1003", noName.Log);

            var noInf = new Installer();
            // No Driver call, so there is no driver.zip and no .inf, which gives 1006.
            Assert.Equal(Installer.Code(1006), noInf.Run("server=http://127.0.0.1:631/q", "name=Q", "silent"));
            Assert.Contains("ERROR 1006", noInf.Log);

            var noModel = new Installer();
            // An .inf with no Manufacturer or Models section, so no model can be found: 1007.
            Directory.CreateDirectory(Path.Combine(noModel.App, "driver"));
            File.WriteAllText(Path.Combine(noModel.App, "driver", "printer.inf"), "[Version]\nSignature=\"$Windows NT$\"\n");
            Assert.Equal(Installer.Code(1007), noModel.Run("server=http://127.0.0.1:631/q", "name=Q", "silent"));
            Assert.Contains("ERROR 1007", noModel.Log);

            var noModelSelection = new Installer();
            // The defaults have a JobEndPjl item but no ModelSelection item, which gives 1009.
            noModelSelection.Driver("TOSHIBA Universal PS3", "TOSHPrinterDefaultsPSettings", "<Settings><Item id=\"JobEndPjl\" value=\"False\"/></Settings>");
            Assert.Equal(Installer.Code(1009), noModelSelection.Run("server=http://127.0.0.1:631/q", "name=Q", "silent"));
            Assert.Contains("ERROR 1009", noModelSelection.Log);

            // The second run finds Q already there, so the failed 1009 run had still registered
            // the queue; a run that finds the queue present ends with 0.
            Assert.Equal(0, noModelSelection.Run("server=http://127.0.0.1:631/q", "name=Q", "silent"));
            Assert.Contains("Printer with name >Q< already exists.", noModelSelection.Log);
        }

        [Fact]
        public void QueueReadingCallsShowTheTOSHIBASettings()
        {
            var installer = new Installer();
            // Set in this process, so JobEndPjl reads the same Mono registry the child processes
            // write to.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", installer.Registry);
            installer.Driver("TOSHIBA Universal Printer 2", "TOSHPrinterDefaultsPSettings", UniversalDefaults);
            Assert.Equal(0, installer.Run("server=http://127.0.0.1:631/a", "name=Universal", "silent"));
            // Driver replaces the unpacked driver, so each install below uses its own model and
            // defaults.
            installer.Driver("Other Printer", "TOSHPrinterDefaultsPSettings", UniversalDefaults, "TOSHPrinterInstallDefaultsPSettings", "<Settings/>");
            Assert.Equal(0, installer.Run("server=http://127.0.0.1:631/b", "name=Other", "silent"));
            installer.Driver("Plain Printer");
            Assert.Equal(0, installer.Run("server=http://127.0.0.1:631/c", "name=Plain", "silent"));

            // Names come back in lower case from Mono's registry; they are sorted so the test does
            // not depend on key order.
            Assert.Equal(new[] { "other", "plain", "universal" }, JobEndPjl.GetQueues().OrderBy(q => q));
            // Plain is the only queue without PrinterDriverData values, and it is the one left
            // out; Other stays in even though its model name differs.
            Assert.Equal(new[] { "other", "universal" }, JobEndPjl.GetToshQueues().OrderBy(q => q));

            // The install rewrote Universal's defaults, so both checks are true; it has no
            // InstallDefaults value, hence null.
            JobEndPjlCheck universal = JobEndPjl.CheckJobEndPjl("universal");
            Assert.True(universal.DefaultsPSettingsJobEndPjl);
            Assert.True(universal.DefaultsPSettingsModelSelection);
            Assert.Null(universal.InstallDefaultsPSettingsJobEndPjl);
            // Other keeps the unchanged False and Generic defaults, so both checks are false. Its
            // InstallDefaults value is an empty <Settings/>, which gives null for each item rather
            // than false.
            JobEndPjlCheck other = JobEndPjl.CheckJobEndPjl("other");
            Assert.False(other.DefaultsPSettingsJobEndPjl);
            Assert.False(other.DefaultsPSettingsModelSelection);
            Assert.Null(other.InstallDefaultsPSettingsJobEndPjl);
            Assert.Null(other.InstallDefaultsPSettingsModelSelection);

            string shown = JobEndPjl.ShowJobEndPjl("universal");
            Assert.Contains("Printers\\universal\\PrinterDriverData\\TOSHPrinterDefaultsPSettings", shown);
            // The space before "/>" shows the XML is written out again rather than shown as
            // stored, since the stored text has no such space.
            Assert.Contains("<Item id=\"JobEndPjl\" value=\"True\" />", shown);
            Assert.Contains("Can't read TOSHPrinterInstallDefaultsPSettings", shown);
        }

        [Fact]
        public void ModelNameIsTheFirstEntryAfterTheManufacturerSection()
        {
            string driver = Path.Combine(new Installer().App, "driver");
            Directory.CreateDirectory(driver);
            // GetModelName reads the .inf files in this static folder; an empty folder gives "".
            Program.DRIVER_DIR = driver;
            Assert.Equal("", PrinterDriver.GetModelName());

            // The Manufacturer entry points to the Models section, and the first entry there wins
            // over Second; its quotes are removed.
            File.WriteAllText(Path.Combine(driver, "a.inf"), "[Version]\nClass=Printer\n[Manufacturer]\nTOSHIBA=Models\n\n[Models]\n\"TOSHIBA e-STUDIO\" = Install\nSecond = Install\n");
            Assert.Equal("TOSHIBA e-STUDIO", PrinterDriver.GetModelName());

            // %Model% is looked up in the Strings section, with spaces around "=" allowed, and the
            // quotes are removed from the value.
            File.WriteAllText(Path.Combine(driver, "a.inf"), "[Manufacturer]\n%MFG%=Models\n[Models]\n%Model% = Install\n[Strings]\nMFG=\"TOSHIBA\"\nModel = \"TOSHIBA V4 Printer\"\n");
            Assert.Equal("TOSHIBA V4 Printer", PrinterDriver.GetModelName());
        }
    }
}
