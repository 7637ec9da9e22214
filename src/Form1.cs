/*
 * Builds the installer window's state from the static settings on Program, lets the user start an
 * IPP printer installation and reports each step's outcome as lines appended to label_result. The
 * constructor adapts the labels for German, sets the certificate and driver check boxes from what
 * is available or forced, pre-fills server and name, and exits at once unless run as
 * administrator. The install handler runs its steps in a fixed order: duplicate-name check,
 * optional certificate, printer install, a re-read of the queue list to confirm the printer
 * exists, then driver-specific settings. One boolean gathers failures from those steps; success
 * ends the process through Program.Exit, failure starts a one-minute timer thread that exits with
 * code 1013.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace IppInstaller
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
            try
            {
                // German texts are looked up by each control's Name, so the Name strings set in
                // the designer act as the translation keys.
                if (Program.LANGUAGE == "de")
                {
                    label_ipp_server.Text = Lang.GetText(label_ipp_server.Name);
                    label_printer_name.Text = Lang.GetText(label_printer_name.Name);
                    label_printer_driver.Text = Lang.GetText(label_printer_driver.Name);
                    cb_install_cert.Text = Lang.GetText(cb_install_cert.Name);
                    cb_install_driver.Text = Lang.GetText(cb_install_driver.Name);
                    btn_install.Text = Lang.GetText(btn_install.Name);
                    Lang.SetProgramVersion();
                }
                Text = Program.Version;
                if (Program.Debug) { Text += " (debug)"; }
                // No certificate file means the box is disabled and unchecked; a forced
                // certificate disables the box but leaves it checked, so the user cannot opt out.
                if (string.IsNullOrEmpty(Certificate.GetCertFileName()))
                {
                    cb_install_cert.Enabled = false;
                    cb_install_cert.Checked = false;
                }
                else if (Program.ForceCertificate)
                {
                    cb_install_cert.Enabled = false;
                    cb_install_cert.Checked = true;
                }
                // Same rule as for the certificate, keyed on whether a driver model name is
                // available.
                if (string.IsNullOrEmpty(PrinterDriver.GetModelName()))
                {
                    cb_install_driver.Enabled = false;
                    cb_install_driver.Checked = false;
                }
                else if (Program.ForceInstallDriver)
                {
                    cb_install_driver.Enabled = false;
                    cb_install_driver.Checked = true;
                }
                if (Program.Debug)
                {
                    label_result.Text = "RootDir=" + Program.ROOT_DIR +
                        Environment.NewLine;
                }
                // Assigning Text raises TextChanged, which already calls SetInstallButton because
                // the designer wired the handler before this point; ReadonlyServer then locks the
                // preset value.
                if (!string.IsNullOrEmpty(Program.Server))
                {
                    tb_ipp_server.Text = Program.Server;
                    if (Program.ReadonlyServer)
                    {
                        tb_ipp_server.Enabled = false;
                    }
                }
                if (!string.IsNullOrEmpty(Program.Name))
                {
                    tb_printer_name.Text = Program.Name;
                    if (Program.ReadonlyName)
                    {
                        tb_printer_name.Enabled = false;
                    }
                }
                // Second pass over both boxes: with a model name present, the driver box ends up
                // checked even when ForceInstallDriver is off, so the earlier branch only decides
                // whether it stays editable.
                tb_printer_driver.Text = PrinterDriver.GetModelName();
                if (string.IsNullOrEmpty(tb_printer_driver.Text))
                {
                    cb_install_driver.Enabled = false;
                }
                else
                {
                    cb_install_driver.Checked = true;
                }
                // As with the driver box, a certificate file makes the box checked by default;
                // only ForceCertificate decides whether it can be unchecked.
                if (string.IsNullOrEmpty(Certificate.GetCertFileName()))
                {
                    cb_install_cert.Enabled = false;
                }
                else
                {
                    cb_install_cert.Checked = true;
                }

                // Called explicitly so the button state is right when neither text box was
                // pre-filled and no TextChanged fired.
                SetInstallButton();
                // Environment.Exit ends the process from inside the constructor, so the form is
                // never shown to a non-administrator; the exit code is 1001.
                if (!Program.IsUserAdministrator())
                {
                    MessageBox.Show(Lang.GetText("error_admin"), Program.Version, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Logger.Error($"ERROR 1001. This application must be run as administrator.");
                    Logger.Always("Finished installing printer >" + tb_printer_name.Text + "< to server >" + tb_ipp_server.Text + "< with errors.");
                    Environment.Exit(1001);
                }
            }
            catch (Exception e)
            {
                // A setup failure is logged and shown, but construction still finishes and the
                // form opens with whatever state was reached.
                Logger.Error("ERROR while Initialize: " + e.ToString());
                MessageBox.Show(e.ToString(), Lang.GetText("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Installing needs both a printer name and a server URL; for example, a name with an empty
        /// URL leaves the button disabled.
        /// </summary>
        private void SetInstallButton()
        {
            if (string.IsNullOrEmpty(tb_printer_name.Text) || string.IsNullOrEmpty(tb_ipp_server.Text))
            {
                btn_install.Enabled = false;
            }
            else
            {
                btn_install.Enabled = true;
            }
        }

        private void btn_install_Click(object sender, EventArgs e)
        {
            try
            {
                // Clears the previous run's output and colour, and blocks a second click while the
                // steps run.
                label_result.Text = string.Empty;
                label_result.ForeColor = Color.Empty;
                btn_install.Enabled = false;
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // Starts true; any step that throws, or a failed queue check, sets it false, and
                // later steps still run unless they depend on it.
                bool installed = true;
                // This duplicate check compares names exactly, so "Office" and "office" do not
                // match here, while the verification below ignores case; the early return still
                // runs the finally block.
                foreach (string p in JobEndPjl.GetQueues())
                {
                    Logger.Info("Printer=" + p);
                    if (p == tb_printer_name.Text)
                    {
                        Logger.Info($"ERROR 1004. Printer with name >" + tb_printer_name.Text + "< already exists.");
                        MessageBox.Show(string.Format(Lang.GetText("printer_already_exists"), tb_printer_name.Text), Program.Version, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                // Stays empty when the driver box is unchecked or no model is known, and that
                // empty value is what DoInstall receives.
                string infFile = "";
                if (!string.IsNullOrEmpty(tb_printer_driver.Text) && cb_install_driver.Checked)
                {
                    infFile = PrinterDriver.GetInfFileName();
                }
                // The certificate is installed before the printer; a failure is recorded but the
                // printer install is still attempted.
                if (cb_install_cert.Checked)
                {
                    try
                    {
                        label_result.Text += "Installing certificate ... ";
                        Logger.Info("Installing certificate ...");
                        Certificate.InstallCertificate();
                        label_result.Text += " Done" + Environment.NewLine;
                        Logger.Info("Installing done.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("ERROR 1005 while installing certificate: " + ex.ToString());
                        label_result.Text += " Error: " + ex.Message + Environment.NewLine;
                        installed = false;
                    }
                }
                // Installing the printer, checking the queue and all vendor settings always run;
                // the driver box only decides whether the driver's .inf is handed to printui.
                {
                    try
                    {
                        label_result.Text += "Installing printer " + tb_printer_name.Text + " ... ";
                        Logger.Info("Installing printer (Name=" + tb_printer_name.Text);
                        // DoInstall reports problems through a non-empty returned string; that
                        // case is shown and logged here but leaves installed unchanged, and the
                        // queue check further down decides the result.
                        string result = InstallPrinter.DoInstall(tb_printer_name.Text, infFile, tb_ipp_server.Text, tb_printer_driver.Text);
                        if (!string.IsNullOrEmpty(result))
                        {
                            label_result.Text += " Error: " + result + Environment.NewLine;
                            Logger.Error("Installing result: " + result);
                        }
                        else
                        {
                            label_result.Text += " Done." + Environment.NewLine;
                            Logger.Info("Installing printer done.");
                        }
                    }
                    catch (Exception ex)
                    {
                        label_result.Text += " Error: " + ex.Message + Environment.NewLine;
                        installed = false;
                        Logger.Error("ERROR 1008 while installing printer: " + ex.ToString());
                    }
                    // Re-reads the queue list after installing and compares case-insensitively, so
                    // a queue reported as "office" counts for the name "Office".
                    bool exists = false;
                    foreach (string a in JobEndPjl.GetQueues())
                    {
                        Logger.Info("Printer2=" + a);
                        if (a.ToLower() == tb_printer_name.Text.ToLower())
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        label_result.Text += "Error: Printer could not be installed. The reason is usually a certificate error which is reported by Windows as error 0x00000704." + Environment.NewLine;
                        Logger.Info($"ERROR 1012. Printer could not be installed. The reason is usually a certificate error which is reported by Windows as error 0x00000704.");
                        installed = false;
                    }
                    // Driver-specific settings run only when everything so far succeeded, and the
                    // exact model text in the driver box selects the branch.
                    if (installed)
                    {
                        if (tb_printer_driver.Text == "TOSHIBA Universal Printer 2" || tb_printer_driver.Text == "TOSHIBA Universal PS3")
                        {
                            try
                            {
                                label_result.Text += "Printer settings for TOSHIBA Universal ... ";
                                Logger.Info("Printer settings for TOSHIBA Universal ... ");
                                JobEndPjl.EnableJobEndPjl(tb_printer_name.Text);
                                label_result.Text += " Done." + Environment.NewLine;
                                Logger.Info("Printer settings for TOSHIBA Universal done. ");
                            }
                            catch (Exception ex)
                            {
                                label_result.Text += " Error: " + ex.Message + Environment.NewLine;
                                Logger.Error("ERROR 1009 at Printer settings for TOSHIBA Universal: " + ex.ToString());
                                installed = false;
                            }
                        }
                        if (tb_printer_driver.Text == "TOSHIBA V4 Printer")
                        {
                            // The properties import runs only when the properties file exists; the
                            // job-end settings below run either way, even after a failed import.
                            if (File.Exists(Program.PROPERTIES_FILE))
                            {
                                try
                                {
                                    label_result.Text += "Importing printer properties for TOSHIBA V4 ... ";
                                    Logger.Info("Importing printer properties for TOSHIBA V4 ... ");
                                    JobEndPjl.ImportPrinterProperties(tb_printer_name.Text);
                                    label_result.Text += " Done." + Environment.NewLine;
                                    Logger.Info("Importing printer properties for TOSHIBA V4 done. ");
                                }
                                catch (Exception ex)
                                {
                                    label_result.Text += " Error: " + ex.Message + Environment.NewLine;
                                    Logger.Error("ERROR 1015 at Importing printer properties for TOSHIBA V4: " + ex.ToString());
                                    installed = false;
                                }
                            }
                            try
                            {
                                label_result.Text += "Printer settings for TOSHIBA V4 ... ";
                                Logger.Info("Printer settings for TOSHIBA V4 ... ");
                                JobEndPjl.EnableJobEndPjlWithPrinterProperties(tb_printer_name.Text);
                                label_result.Text += " Done." + Environment.NewLine;
                                Logger.Info("Printer settings for TOSHIBA V4 done. ");
                            }
                            catch (Exception ex)
                            {
                                label_result.Text += " Error: " + ex.Message + Environment.NewLine;
                                Logger.Error("ERROR 1014 at Printer settings for TOSHIBA V4: " + ex.ToString());
                                installed = false;
                            }
                        }
                    }
                }
                // On success the downloaded driver archive and its extracted folder are removed,
                // but only when a driver download was configured, before exiting with code 0.
                if (installed)
                {
                    label_result.ForeColor = Color.Green;
                    label_result.Text += "IPP printer installation finished.";
                    Logger.Always("Finished installing printer >" + tb_printer_name.Text + "< to server >" + tb_ipp_server.Text + "< successfully.");
                    MessageBox.Show(Lang.GetText("installation_finished"), Program.Version, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (!string.IsNullOrEmpty(Program.DownloadDriver))
                    {
                        if (File.Exists(Program.DRIVER_ZIP))
                        {
                            File.Delete(Program.DRIVER_ZIP);
                        }
                        if (Directory.Exists(Program.DRIVER_DIR))
                        {
                            Directory.Delete(Program.DRIVER_DIR, true);
                        }
                    }
                    Program.Exit(0, "", "");
                }
                else
                {
                    label_result.ForeColor = Color.Red;
                    label_result.Text += "IPP printer installation finished with errors." + Environment.NewLine;
                    Logger.Always("Finished installing printer >" + tb_printer_name.Text + "< to server >" + tb_ipp_server.Text + "< with errors.");
                }
                // Reached only on the failure path; the worker thread may not touch the label
                // directly, so the notice is queued onto the UI thread with BeginInvoke before the
                // one-minute wait and exit with code 1013.
                ThreadStart threadStart = delegate
                {
                    try
                    {
                        label_result.BeginInvoke((MethodInvoker)delegate { label_result.Text += "Program will be closed automatically in 1 minute."; });
                        Thread.Sleep(TimeSpan.FromMinutes(1));
                        Logger.Always($"ERROR 1013. Automatically exiting program after 1 minute.");
                        Program.Exit(1013, "", "");
                    }
                    catch (Exception)
                    {
                    }
                };
                new Thread(threadStart).Start();
            }
            catch (Exception err)
            {
                Logger.Error("ERROR while Install: " + err.ToString());
                MessageBox.Show(err.ToString(), Lang.GetText("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after every path, including the early return for a duplicate name, and
                // enables the button regardless of the text box contents.
                btn_install.Enabled = true;
                Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        private void tb_ipp_server_TextChanged(object sender, EventArgs e)
        {
            SetInstallButton();
        }

        private void tb_printer_name_TextChanged(object sender, EventArgs e)
        {
            SetInstallButton();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the window always exits with code 0, whatever the last installation attempt
            // reported.
            Program.Exit(0, "", "");
        }
    }
}
