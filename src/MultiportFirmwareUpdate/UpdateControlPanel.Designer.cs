namespace MultiportFirmwareUpdate
{
    partial class UpdateControlPanel
    {
        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.Label labelBaudrate;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Label labelStatusColor;
        private System.Windows.Forms.ComboBox comboBoxPort;
        private System.Windows.Forms.ComboBox comboBoxBaudrate;
        private System.Windows.Forms.ProgressBar progressBarStatus;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Button buttonStop;
        private System.ComponentModel.Container components = null;

        private void InitializeComponent()
        {
            this.labelPort = new System.Windows.Forms.Label();
            this.labelBaudrate = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelStatusColor = new System.Windows.Forms.Label();
            this.comboBoxPort = new System.Windows.Forms.ComboBox();
            this.comboBoxBaudrate = new System.Windows.Forms.ComboBox();
            this.progressBarStatus = new System.Windows.Forms.ProgressBar();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop   = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(20, 0);
            this.labelPort.Name = "labelPort";
            this.labelPort.TabIndex = 0;
            this.labelPort.Text = "Port";
            // 
            // labelBaudrate
            // 
            this.labelBaudrate.AutoSize = true;
            this.labelBaudrate.Location = new System.Drawing.Point(120, 0);
            this.labelBaudrate.Name = "labelBaudrate";
            this.labelBaudrate.Text = "Baudrate";
            this.labelBaudrate.Visible = false;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(120, 0);
            this.labelStatus.Name = "labelStatus";
            // 
            // labelStatusColor
            // 
            this.labelStatusColor.AutoSize = true;
            this.labelStatusColor.Location = new System.Drawing.Point(100, 0);
            this.labelStatusColor.Font = new System.Drawing.Font("Arial Black", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusColor.Text = "o";
            this.labelStatusColor.Name = "labelStatusColor";
            this.labelStatusColor.ForeColor = System.Drawing.SystemColors.Control;
            // 
            // comboBoxPort
            // 
            this.comboBoxPort.FormattingEnabled = true;
            this.comboBoxPort.Location = new System.Drawing.Point(23, 18);
            this.comboBoxPort.Name = "comboBoxPort";
            this.comboBoxPort.Size = new System.Drawing.Size(73, 21);
            this.comboBoxPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPort.TabIndex = 0;
            this.comboBoxPort.DropDown += new System.EventHandler(this.comboBoxPort_DropDown);
            // 
            // comboBoxBaudrate
            // 
            this.comboBoxBaudrate.FormattingEnabled = true;
            this.comboBoxBaudrate.Location = new System.Drawing.Point(123, 18);
            this.comboBoxBaudrate.Name = "comboBoxBaudrate";
            this.comboBoxBaudrate.Size = new System.Drawing.Size(84, 21);
            this.comboBoxBaudrate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxBaudrate.Items.AddRange(new object[] {
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.comboBoxBaudrate.Visible = false;
            // 
            // progressBarStatus
            // 
            this.progressBarStatus.Location = new System.Drawing.Point(120, 16);
            this.progressBarStatus.Name = "progressBarStatus";
            this.progressBarStatus.Size = new System.Drawing.Size(150, 23);
            this.progressBarStatus.Maximum = 100;
            this.progressBarStatus.TabIndex = 2;
            //
            // buttonStart
            //
            this.buttonStart.Location = new System.Drawing.Point(290, 16);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(68, 23);
            this.buttonStart.TabIndex = 3;
            this.buttonStart.Text = "Start";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            //
            // buttonStop
            //
            this.buttonStop.Location = new System.Drawing.Point(370, 16);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(68, 23);
            this.buttonStop.TabIndex = 4;
            this.buttonStop.Text = "Stop";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // UpdateControlPanel
            // 
            this.ClientSize = new System.Drawing.Size(450, 45);
            this.Controls.Add(this.labelPort);
            this.Controls.Add(this.labelBaudrate);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.labelStatusColor);
            this.Controls.Add(this.comboBoxPort);
            this.Controls.Add(this.comboBoxBaudrate);
            this.Controls.Add(this.progressBarStatus);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonStop);
            this.Name = "UpdateControlPanel";
            this.Text = "UpdateControlPanel";
            
            int ports = 0;
            string[] all = System.IO.Ports.SerialPort.GetPortNames();

            foreach (string com in all)
            {
                ports++;
                System.IO.Ports.SerialPort port = null;
                try
                {
                    port = new System.IO.Ports.SerialPort(com, 115200);
                    port.Open();
                }
                catch (System.Exception)
                {
                    port = null;
                }

                if (port != null)
                {
                    if (GetNmeaString(port, 2000))
                    {
                        this.comboBoxPort.Items.Add(com);
                        port.Close();
                        break;
                    }
                    port.Close();
                }
            }

            if (comboBoxPort.Items.Count >= 1)
            {
                this.comboBoxPort.SelectedIndex = 0;
            }

            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
