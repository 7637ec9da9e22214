using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IppInstaller.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own (App), started the way a user starts it, through stubs/run,
    /// with its registry, event log and HOME in State beside it.
    /// </summary>
    sealed class Installer
    {
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string StubsRun = Path.GetFullPath(Path.Combine(Built, "../../../../stubs/run"));

        public readonly string App, State;

        public Installer(string folderName = "app")
        {
            string root = Path.Combine(Path.GetTempPath(), "IppInstaller.Tests", Guid.NewGuid().ToString("N"));
            App = Path.Combine(root, folderName);
            State = Path.Combine(root, "state");
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Registry);
            foreach (string file in Directory.GetFiles(Built, "IppInstaller.exe*").Concat(Directory.GetFiles(Built, "System.*.dll")))
            {
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
            }
        }

        public string Exe => Path.Combine(App, "IppInstaller.exe");
        public string Registry => Path.Combine(State, "registry");
        public string Log => File.ReadAllText(Path.Combine(App, "IppInstaller.log"));
        public string EventLog => string.Join("\n", Directory.GetFiles(Path.Combine(State, "eventlog"), "*", SearchOption.AllDirectories).Select(File.ReadAllText));

        public string Config { set => File.WriteAllText(Path.Combine(App, "config.cfg"), value); }

        /// <summary>
        /// A new driver.zip beside the .exe, in place of any driver unpacked before: a .inf naming the model, and the
        /// driver's PrinterDriverData defaults.
        /// </summary>
        public void Driver(string model, params string[] defaultsNameAndText)
        {
            if (Directory.Exists(Path.Combine(App, "driver")))
            {
                Directory.Delete(Path.Combine(App, "driver"), true);
            }
            using (var zip = new ZipArchive(File.Create(Path.Combine(App, "driver.zip")), ZipArchiveMode.Create))
            {
                Write(zip, "printer.inf", "[Manufacturer]\n%MFG%=Models,NTamd64\n\n[Models.NTamd64]\n%Model% = Install, USBPRINT\\Model\n\n[Strings]\nMFG=\"TOSHIBA\"\nModel=\"" + model + "\"\n");
                for (int i = 0; i < defaultsNameAndText.Length; i += 2)
                {
                    Write(zip, "PrinterDriverData/" + defaultsNameAndText[i], defaultsNameAndText[i + 1]);
                }
            }
        }

        static void Write(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        public Process Start(params string[] args)
        {
            var start = new ProcessStartInfo("bash", "\"" + StubsRun + "\" \"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(State, "eventlog");
            start.EnvironmentVariables["HOME"] = Path.Combine(State, "home");
            return Process.Start(start);
        }

        /// <summary>Runs the program to its end; Linux keeps the low byte of an exit code, so 1002 arrives as 234.</summary>
        public int Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return process.ExitCode;
            }
        }

        public static int Code(int exitCode) => exitCode & 0xFF;

        /// <summary>The queue's key folder in Mono's registry, which keeps key names in lower case.</summary>
        public string Queue(string name) =>
            Path.Combine(Registry, "LocalMachine/software/microsoft/windows nt/currentversion/print/printers", name.ToLower());

        /// <summary>A value of the queue's PrinterDriverData key, as text.</summary>
        public string DriverData(string queue, string valueName)
        {
            XElement value = XDocument.Load(Path.Combine(Queue(queue), "printerdriverdata/values.xml")).Root.Elements()
                .Single(v => (string)v.Attribute("name") == valueName);
            return (string)value.Attribute("type") == "bytearray" ? Encoding.UTF8.GetString(Convert.FromBase64String(value.Value)) : value.Value;
        }
    }
}
