namespace IppInstaller
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.label_printer_name = new System.Windows.Forms.Label();
            this.tb_printer_name = new System.Windows.Forms.TextBox();
            this.label_ipp_server = new System.Windows.Forms.Label();
            this.tb_ipp_server = new System.Windows.Forms.TextBox();
            this.cb_install_driver = new System.Windows.Forms.CheckBox();
            this.btn_install = new System.Windows.Forms.Button();
            this.cb_install_cert = new System.Windows.Forms.CheckBox();
            this.tb_printer_driver = new System.Windows.Forms.TextBox();
            this.label_printer_driver = new System.Windows.Forms.Label();
            this.label_result = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label_printer_name
            // 
            this.label_printer_name.AutoSize = true;
            this.label_printer_name.Location = new System.Drawing.Point(12, 24);
            this.label_printer_name.Name = "label_printer_name";
            this.label_printer_name.Size = new System.Drawing.Size(69, 13);
            this.label_printer_name.TabIndex = 0;
            this.label_printer_name.Text = "Printer name:";
            // 
            // tb_printer_name
            // 
            this.tb_printer_name.Location = new System.Drawing.Point(127, 21);
            this.tb_printer_name.Name = "tb_printer_name";
            this.tb_printer_name.Size = new System.Drawing.Size(215, 20);
            this.tb_printer_name.TabIndex = 1;
            this.tb_printer_name.TextChanged += new System.EventHandler(this.tb_printer_name_TextChanged);
            // 
            // label_ipp_server
            // 
            this.label_ipp_server.AutoSize = true;
            this.label_ipp_server.Location = new System.Drawing.Point(12, 51);
            this.label_ipp_server.Name = "label_ipp_server";
            this.label_ipp_server.Size = new System.Drawing.Size(84, 13);
            this.label_ipp_server.TabIndex = 2;
            this.label_ipp_server.Text = "IPP server URL:";
            // 
            // tb_ipp_server
            // 
            this.tb_ipp_server.Location = new System.Drawing.Point(127, 48);
            this.tb_ipp_server.Name = "tb_ipp_server";
            this.tb_ipp_server.Size = new System.Drawing.Size(215, 20);
            this.tb_ipp_server.TabIndex = 3;
            this.tb_ipp_server.TextChanged += new System.EventHandler(this.tb_ipp_server_TextChanged);
            // 
            // cb_install_driver
            // 
            this.cb_install_driver.AutoSize = true;
            this.cb_install_driver.Location = new System.Drawing.Point(12, 123);
            this.cb_install_driver.Name = "cb_install_driver";
            this.cb_install_driver.Size = new System.Drawing.Size(114, 17);
            this.cb_install_driver.TabIndex = 4;
            this.cb_install_driver.Text = "Install printer driver";
            this.cb_install_driver.UseVisualStyleBackColor = true;
            // 
            // btn_install
            // 
            this.btn_install.BackColor = System.Drawing.SystemColors.ControlLight;
            this.btn_install.Location = new System.Drawing.Point(113, 146);
            this.btn_install.Name = "btn_install";
            this.btn_install.Size = new System.Drawing.Size(127, 46);
            this.btn_install.TabIndex = 5;
            this.btn_install.Text = "Install Printer";
            this.btn_install.UseVisualStyleBackColor = false;
            this.btn_install.Click += new System.EventHandler(this.btn_install_Click);
            // 
            // cb_install_cert
            // 
            this.cb_install_cert.AutoSize = true;
            this.cb_install_cert.Location = new System.Drawing.Point(12, 100);
            this.cb_install_cert.Name = "cb_install_cert";
            this.cb_install_cert.Size = new System.Drawing.Size(102, 17);
            this.cb_install_cert.TabIndex = 6;
            this.cb_install_cert.Text = "Install certificate";
            this.cb_install_cert.UseVisualStyleBackColor = true;
            // 
            // tb_printer_driver
            // 
            this.tb_printer_driver.Location = new System.Drawing.Point(127, 74);
            this.tb_printer_driver.Name = "tb_printer_driver";
            this.tb_printer_driver.ReadOnly = true;
            this.tb_printer_driver.Size = new System.Drawing.Size(215, 20);
            this.tb_printer_driver.TabIndex = 7;
            // 
            // label_printer_driver
            // 
            this.label_printer_driver.AutoSize = true;
            this.label_printer_driver.Location = new System.Drawing.Point(12, 77);
            this.label_printer_driver.Name = "label_printer_driver";
            this.label_printer_driver.Size = new System.Drawing.Size(69, 13);
            this.label_printer_driver.TabIndex = 8;
            this.label_printer_driver.Text = "Printer driver:";
            // 
            // label_result
            // 
            this.label_result.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.label_result.Location = new System.Drawing.Point(12, 200);
            this.label_result.Name = "label_result";
            this.label_result.Size = new System.Drawing.Size(330, 85);
            this.label_result.TabIndex = 9;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(215)))), ((int)(((byte)(228)))), ((int)(((byte)(242)))));
            this.ClientSize = new System.Drawing.Size(354, 293);
            this.Controls.Add(this.label_result);
            this.Controls.Add(this.label_printer_driver);
            this.Controls.Add(this.tb_printer_driver);
            this.Controls.Add(this.cb_install_cert);
            this.Controls.Add(this.btn_install);
            this.Controls.Add(this.cb_install_driver);
            this.Controls.Add(this.tb_ipp_server);
            this.Controls.Add(this.label_ipp_server);
            this.Controls.Add(this.tb_printer_name);
            this.Controls.Add(this.label_printer_name);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(370, 332);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(370, 332);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label label_printer_name;
        private System.Windows.Forms.TextBox tb_printer_name;
        private System.Windows.Forms.Label label_ipp_server;
        private System.Windows.Forms.TextBox tb_ipp_server;
        private System.Windows.Forms.CheckBox cb_install_driver;
        private System.Windows.Forms.Button btn_install;
        private System.Windows.Forms.CheckBox cb_install_cert;
        private System.Windows.Forms.TextBox tb_printer_driver;
        private System.Windows.Forms.Label label_printer_driver;
        private System.Windows.Forms.Label label_result;
    }
}
