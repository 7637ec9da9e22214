/*
 * Tests Form1 in two ways. Two tests start the real program, drive its window with xdotool key
 * presses and then check the exit code, the queue and the log. The other tests build Form1 in this
 * process after Preset sets Program's static fields and a scratch folder, then read control texts,
 * enabled states and check boxes. Windows polls xdotool's title search until enough windows are
 * open. Program's static fields keep their values for later tests; GermanTexts restores language
 * and version in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IppInstaller.Tests
{
    /// <summary>Needs a display (Xvfb); xdotool presses the keys as a user would.</summary>
    public class WindowTests
    {
        [Fact]
        public void InstallFromTheWindow()
        {
            var installer = new Installer();
            installer.Driver("Test Printer");
            installer.Config = "server=http://127.0.0.1:631/w\nname=Window Printer\n";
            using (Process program = installer.Start())
            {
                // The first window found is the form itself.
                string window = Windows(1)[0];
                // Tab from the name box over the server box and the driver check box to the Install button
                Xdotool("windowfocus --sync " + window + " key Tab Tab Tab space");
                // The second window is the message box shown after installing; it is the one that
                // is not the form.
                string message = Windows(2).Single(w => w != window);
                // Return closes the message box, which lets the program exit.
                Xdotool("windowfocus --sync " + message + " key Return");

                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
            }
            Assert.True(Directory.Exists(installer.Queue("Window Printer")));
            Assert.Contains("Finished installing printer >Window Printer< to server >http://127.0.0.1:631/w< successfully.", installer.Log);
        }

        [Fact]
        public void InstallFromTheWindowWithoutTheDriverBoxFailsAndClosesItself()
        {
            var installer = new Installer();
            installer.Driver("Test Printer");
            installer.Config = "server=http://127.0.0.1:631/w\nname=Window Printer\n";
            using (Process program = installer.Start())
            {
                // Untick the driver box, then Tab on to the Install button
                Xdotool("windowfocus --sync " + Windows(1)[0] + " key Tab Tab space Tab space");

                // No key closes a message box here, so the longer wait covers the program closing
                // itself.
                Assert.True(program.WaitForExit(90000));
                // 1013 is compared as its low byte, as the exit code arrives.
                Assert.Equal(Installer.Code(1013), program.ExitCode);
            }
            Assert.False(Directory.Exists(installer.Queue("Window Printer")));
            Assert.Contains("Finished installing printer >Window Printer< to server >http://127.0.0.1:631/w< with errors.", installer.Log);
        }

        [Fact]
        public void GermanTexts()
        {
            // Version is saved and restored in finally together with LANGUAGE, so later tests see
            // the original values.
            string version = Program.Version;
            Preset(null, null, false, null, false);
            // Set before Form1 is built, because the texts are read on construction.
            Program.LANGUAGE = "de";
            try
            {
                using (var form = new Form1())
                {
                    Assert.Equal("bririTo IPP Drucker Installation v2.0.2", form.Text);
                    Assert.Equal("Name des Druckers:", form.Controls["label_printer_name"].Text);
                    Assert.Equal("Drucker-URL:", form.Controls["label_ipp_server"].Text);
                    Assert.Equal("Druckertreiber:", form.Controls["label_printer_driver"].Text);
                    Assert.Equal("Zertifikat installieren", form.Controls["cb_install_cert"].Text);
                    Assert.Equal("Druckertreiber installieren", form.Controls["cb_install_driver"].Text);
                    Assert.Equal("Drucker installieren", form.Controls["btn_install"].Text);
                }
            }
            finally
            {
                Program.LANGUAGE = "en";
                Program.Version = version;
            }
        }

        [Fact]
        public void WindowRules()
        {
            Preset(null, null, false, null, false);
            using (var form = new Form1())
            {
                // The install button needs both name and server: off with neither, off with the
                // name only, on with both, off again once the name is emptied.
                Assert.False(form.Controls["btn_install"].Enabled);
                form.Controls["tb_printer_name"].Text = "Q";
                Assert.False(form.Controls["btn_install"].Enabled);
                form.Controls["tb_ipp_server"].Text = "http://127.0.0.1:631/q";
                Assert.True(form.Controls["btn_install"].Enabled);
                form.Controls["tb_printer_name"].Text = "";
                Assert.False(form.Controls["btn_install"].Enabled);
                // No model and no force, so both boxes are disabled and unchecked.
                Assert.Equal(new[] { false, false, false, false }, Boxes(form));
            }

            // Read-only settings with a model: the text boxes are filled and locked, and both
            // boxes are enabled and checked.
            Preset("http://127.0.0.1:631/q", "Q", true, "TOSHIBA V4 Printer", false);
            using (var form = new Form1())
            {
                Assert.Equal("http://127.0.0.1:631/q", form.Controls["tb_ipp_server"].Text);
                Assert.False(form.Controls["tb_ipp_server"].Enabled);
                Assert.Equal("Q", form.Controls["tb_printer_name"].Text);
                Assert.False(form.Controls["tb_printer_name"].Enabled);
                Assert.True(form.Controls["btn_install"].Enabled);
                Assert.Equal("TOSHIBA V4 Printer", form.Controls["tb_printer_driver"].Text);
                Assert.Equal(new[] { true, true, true, true }, Boxes(form));
            }

            // Force without read-only: the text boxes stay editable, and both boxes are checked
            // but cannot be unticked.
            Preset("http://127.0.0.1:631/q", "Q", false, "TOSHIBA V4 Printer", true);
            using (var form = new Form1())
            {
                Assert.True(form.Controls["tb_ipp_server"].Enabled);
                Assert.True(form.Controls["tb_printer_name"].Enabled);
                Assert.Equal(new[] { false, true, false, true }, Boxes(form));
            }
        }

        /// <summary>The settings Form1 reads, a driver with the model (if any) and a certificate (with a model).</summary>
        static void Preset(string server, string name, bool readOnly, string model, bool force)
        {
            // A new Installer is used only for a fresh, empty folder; the root, certificate and
            // driver folders all point at it.
            string folder = new Installer().App;
            Program.ROOT_DIR = Program.CERTIFICATE_DIR = Program.DRIVER_DIR = folder;
            Program.Server = server;
            Program.Name = name;
            Program.ReadonlyServer = Program.ReadonlyName = readOnly;
            Program.ForceCertificate = Program.ForceInstallDriver = force;
            if (model != null)
            {
                // An empty cert.cer is enough, as only its presence is used here.
                File.WriteAllText(Path.Combine(folder, "printer.inf"), "[Manufacturer]\n\"TOSHIBA\"=Models\n[Models]\n\"" + model + "\" = Install\n");
                File.WriteAllText(Path.Combine(folder, "cert.cer"), "");
            }
        }

        /// <summary>Enabled and Checked of the certificate box, then of the driver box.</summary>
        static bool[] Boxes(Form1 form)
        {
            var cert = (CheckBox)form.Controls["cb_install_cert"];
            var driver = (CheckBox)form.Controls["cb_install_driver"];
            return new[] { cert.Enabled, cert.Checked, driver.Enabled, driver.Checked };
        }

        /// <summary>The program's windows (its form, then a message box), once there are at least <paramref name="count"/>.</summary>
        static string[] Windows(int count)
        {
            // Polls every 200 ms for up to 60 seconds.
            for (DateTime end = DateTime.Now.AddSeconds(60); DateTime.Now < end; Thread.Sleep(200))
            {
                // xdotool prints one window id per line for each title containing the text.
                string[] windows = Xdotool("search --name \"IPP Printer Installer\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (windows.Length >= count)
                {
                    // A half-second pause before keys are sent to the new window.
                    Thread.Sleep(500);
                    return windows;
                }
            }
            throw new TimeoutException("The program's window did not open.");
        }

        static string Xdotool(string args)
        {
            // Standard output is redirected so the search results can be returned.
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
