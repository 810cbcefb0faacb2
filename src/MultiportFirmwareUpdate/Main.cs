/*
 * Flashes firmware to several serial-connected receivers at once, with one worker thread for each
 * control panel. ImportFirmwareFile unpacks a packed file once into ready-to-send packets: loader
 * lines plus YMODEM blocks for MASTER, FUR DATA frames for PATCH. Every worker reads them from
 * PresendPackets and FirmwarePackets. A panel's Start creates a TrdPara and a thread that runs
 * RunFlashTrd, which feeds port bytes into a FIFOStream, sends the packets with an answer wait
 * after each, and then checks the receiver's NMEA output. An optional reference receiver, read on
 * its own thread, fills waitSetting's satellite list for the SNR comparison. Worker threads reach
 * controls only through the delegates below, with Invoke or BeginInvoke.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using MPClassNameSpace;

namespace MultiportFirmwareUpdate
{
    /// <summary>
    /// Main class of application.
    /// Main form
    /// </summary>
    public partial class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// ImportFirmwareFile takes the type from one byte of the unpacked file and accepts only
        /// MASTER and PATCH, so FIXTURE always leads to a refusal.
        /// </summary>
        private enum FirmwareType { MASTER = 0, PATCH = 1, FIXTURE = 2 };

        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.TextBox textBoxFilePath;
        
        private System.Windows.Forms.Button buttonAddPanel;
        private System.Windows.Forms.Button buttonStopAll;
        private System.Windows.Forms.Button buttonStartAll;

        private System.Windows.Forms.CheckBox checkBoxReference;
        private System.Windows.Forms.ComboBox comboBoxRefDevice;
        private System.Windows.Forms.Button buttonConnectRefDev;
        private System.Windows.Forms.ComboBox comboBoxRefDeviceBaud;
        private System.Windows.Forms.Label labelBaud;
        private GroupBox groupBoxMainControl;
        private GroupBox groupBoxRefDev;
        private Label labelRefDevStatus;
        private Label labelRefDevStatusGraphic;
        private Button buttonSettings;
        private TextBox textBoxSummary;
        private ComboBox comboBoxFirmwareBaud;
        private Label labelFirmwareBaud;
        private Label labelVersion;
        private Label labelFirmwareType;
        private Label labelSourceVersion;
        private Button buttonClear;


        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        //Firmware Global Variables
        private byte[] SREC_ID;
        /// <summary>
        /// YMODEM_ID is the byte WaitByte waits for once the loader lines are sent; SREC_ID must
        /// open the loader and FWUP_ID must open the unpacked file.
        /// </summary>
        private byte[] YMODEM_ID;
        private byte[] FWUP_ID;

        //firmware packet size
        private static int FirmwareMaxPacketLen = 1024;
        //additional offset for header length
        private static int AdditionalOffset = 2;

        /// <summary>
        /// Payload size of each PATCH DATA frame; the last frame carries the remainder without
        /// padding.
        /// </summary>
        private static int PatchFirmwareMaxPacketLen = 1024;

        /// <summary>
        /// PresendPackets holds the loader's lines for MASTER and is null for PATCH;
        /// FirmwarePackets stays null until the first successful import, and the Start handlers
        /// treat null as no file loaded.
        /// </summary>
        private byte[][] PresendPackets;
        private byte[][] FirmwarePackets;

        /// <summary>
        /// Replaced on each Connect; holds the open reference port and its reader thread until
        /// Disconnect or form close.
        /// </summary>
        RefDevRunTimePara refDevData;

        /// <summary>
        /// Shared by the UI, the reference reader (which swaps in a new satellite list) and the
        /// flash workers (which read the limits and the list).
        /// </summary>
        WaitSetting waitSetting = null;

        /// <summary>
        /// Set from the firmware baud list; MASTER sends it in the ENTER frame and then switches
        /// the port to it.
        /// </summary>
        uint FirmwareBaud;

        //Firmware File
        FirmwareType SourceFirmwareType;
        string SourceFirmwareVersionString;
        /// <summary>
        /// CRC of the whole PATCH image, sent with END; ImportFirmwareFile sets it to 0 for MASTER.
        /// </summary>
        int SourcePatchCrc;

        // How long a worker waits for the receiver to answer.
        const int AnswerTimeoutMs = 3000;

        /// <summary>
        /// Counts error lines written to the summary box; only its value modulo 1000 is shown.
        /// </summary>
        uint VisibleErrorCnt = 0;

        /// <summary>
        /// The delegates below let worker threads update controls: each target method runs on the
        /// UI thread through Invoke or BeginInvoke.
        /// </summary>
        delegate void SetRefDevStatus(Color color, string Text);
        SetRefDevStatus SetRefDevStatusDelegate;

        delegate void PanelStatus(int PanelID, UpdateControlPanel.ButtonState state);
        PanelStatus PanelStatusDelegate;

        delegate void PanelProgress(int PanelID, double Progress);
        PanelProgress PanelProgressDelegate;

        delegate void PanelMessage(int PanelID, String Message);
        PanelMessage PanelMessageDelegate;

        delegate void PanelColor(int PanelID, Color color);
        PanelColor PanelColorDelegate;
        
        /// <summary>
        /// ControlPanelList and TrdParaList are parallel arrays indexed by PanelID and are always
        /// resized together.
        /// </summary>
        UpdateControlPanel[] ControlPanelList = null;
        TrdPara[] TrdParaList = null;

        int ControlPanelCnt = 0;
        /// <summary>
        /// ControlPanelxOffset stays 0; ControlPanelyOffset grows by one panel height for each
        /// added panel, so panels stack downward.
        /// </summary>
        int ControlPanelxOffset = 0;
        int ControlPanelyOffset = 0;

        /// <summary>
        /// One panel's run: the UI thread writes Pause and Stop, and the worker polls them in
        /// WaitWhilePaused and CheckStop.
        /// </summary>
        private class TrdPara
        {
            public int PanelID = 0;
            public string PortName;
            public int Baudrate;
            /// <summary>
            /// Pause holds the worker before its next send or NMEA read; Stop makes the next check
            /// throw "Error: stopped", which ends the run as an error.
            /// </summary>
            public bool Pause = false;
            public bool Stop = false;

            public System.Threading.Thread curThread = null;
        }

        /// <summary>
        /// Proceed keeps ReadReferenceDevice looping; clearing it ends the thread within about one
        /// read timeout.
        /// </summary>
        private class RefDevRunTimePara
        {
            public System.Threading.Thread ReadThread = null;
            public bool Proceed;
            public System.IO.Ports.SerialPort Port;
        }

        /// <summary>
        /// One satellite from a reference GSV group: its id and its SNR as MPClass reports it.
        /// </summary>
        private class SVInfo
        {
            public int Svid;
            public int CNR;
        }

        public Main()
        {
            // LoadApplicationSetting below must run before anything reads waitSetting;
            // AddControlPanel runs last because it needs ControlPanelyOffset.
            InitializeComponent();

            // Room for 10 panels at first; AddControlPanel grows both arrays by 10 when they are
            // full.
            ControlPanelList = new UpdateControlPanel[10];
            TrdParaList = new TrdPara[10];

            // Delegates are created once here, so the worker threads reuse the same instances for
            // every Invoke.
            SetRefDevStatusDelegate = new SetRefDevStatus(SetRefDevStatusMethod);
            PanelStatusDelegate = new PanelStatus(SetPanelStatus);
            PanelProgressDelegate = new PanelProgress(SetPanelProgress);
            PanelMessageDelegate = new PanelMessage(SetPanelMessage);
            PanelColorDelegate = new PanelColor(SetPanelColor);

            LoadApplicationSetting();

            // Selecting the saved rate sets FirmwareBaud through the list's change handler.
            MultiFirmwareUpdateSetting mySetting = new MultiFirmwareUpdateSetting();
            comboBoxFirmwareBaud.SelectedItem = mySetting.FirmwareBaudrate.ToString();
            // Connect reads the reference baud from the list's selection.
            comboBoxRefDeviceBaud.SelectedItem = "115200";

            // SREC_ID and FWUP_ID are compared byte by byte with MatchBytes, and YMODEM_ID is
            // passed to WaitByte as its list of accepted bytes.
            SREC_ID = Encoding.ASCII.GetBytes("S0");
            YMODEM_ID = new byte[] { 0x43 };
            FWUP_ID = Encoding.ASCII.GetBytes("FWUP");

            // The first panel goes below the file row.
            ControlPanelyOffset = textBoxFilePath.Bottom + 10;
            AddControlPanel();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Standard dispose pattern: designer components are released only when disposing, and
            // base.Dispose runs even if that throws.
            if (disposing)
            {
                try
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelFile = new System.Windows.Forms.Label();
            this.textBoxFilePath = new System.Windows.Forms.TextBox();
            this.buttonAddPanel = new System.Windows.Forms.Button();
            this.buttonStopAll = new System.Windows.Forms.Button();
            this.buttonStartAll = new System.Windows.Forms.Button();
            this.checkBoxReference = new System.Windows.Forms.CheckBox();
            this.comboBoxRefDevice = new System.Windows.Forms.ComboBox();
            this.buttonConnectRefDev = new System.Windows.Forms.Button();
            this.comboBoxRefDeviceBaud = new System.Windows.Forms.ComboBox();
            this.labelBaud = new System.Windows.Forms.Label();
            this.groupBoxMainControl = new System.Windows.Forms.GroupBox();
            this.groupBoxRefDev = new System.Windows.Forms.GroupBox();
            this.labelRefDevStatusGraphic = new System.Windows.Forms.Label();
            this.labelRefDevStatus = new System.Windows.Forms.Label();
            this.buttonSettings = new System.Windows.Forms.Button();
            this.textBoxSummary = new System.Windows.Forms.TextBox();
            this.comboBoxFirmwareBaud = new System.Windows.Forms.ComboBox();
            this.labelFirmwareBaud = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelFirmwareType = new System.Windows.Forms.Label();
            this.labelSourceVersion = new System.Windows.Forms.Label();
            this.buttonClear = new System.Windows.Forms.Button();
            this.groupBoxMainControl.SuspendLayout();
            this.groupBoxRefDev.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonBrowse.Location = new System.Drawing.Point(464, 18);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(79, 24);
            this.buttonBrowse.TabIndex = 0;
            this.buttonBrowse.Text = "開く";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // labelFile
            // 
            this.labelFile.AutoSize = true;
            this.labelFile.Font = new System.Drawing.Font("MS Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelFile.Location = new System.Drawing.Point(12, 23);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(96, 16);
            this.labelFile.TabIndex = 1;
            this.labelFile.Text = "ファイル名:";
            // 
            // textBoxFilePath
            // 
            this.textBoxFilePath.Location = new System.Drawing.Point(106, 20);
            this.textBoxFilePath.Name = "textBoxFilePath";
            this.textBoxFilePath.ReadOnly = true;
            this.textBoxFilePath.Size = new System.Drawing.Size(352, 22);
            this.textBoxFilePath.TabIndex = 2;
            this.textBoxFilePath.Text = "\r\n";
            // 
            // buttonAddPanel
            // 
            this.buttonAddPanel.Location = new System.Drawing.Point(6, 20);
            this.buttonAddPanel.Name = "buttonAddPanel";
            this.buttonAddPanel.Size = new System.Drawing.Size(73, 10);
            this.buttonAddPanel.TabIndex = 4;
            this.buttonAddPanel.Text = "Add...";
            this.buttonAddPanel.UseVisualStyleBackColor = true;
            this.buttonAddPanel.Visible = false;
            this.buttonAddPanel.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonStopAll
            // 
            this.buttonStopAll.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonStopAll.Location = new System.Drawing.Point(200, 15);
            this.buttonStopAll.Name = "buttonStopAll";
            this.buttonStopAll.Size = new System.Drawing.Size(99, 10);
            this.buttonStopAll.TabIndex = 5;
            this.buttonStopAll.Text = "Stop all";
            this.buttonStopAll.UseVisualStyleBackColor = true;
            this.buttonStopAll.Visible = false;
            this.buttonStopAll.Click += new System.EventHandler(this.buttonStopAll_Click);
            // 
            // buttonStartAll
            // 
            this.buttonStartAll.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonStartAll.Location = new System.Drawing.Point(98, 15);
            this.buttonStartAll.Name = "buttonStartAll";
            this.buttonStartAll.Size = new System.Drawing.Size(96, 10);
            this.buttonStartAll.TabIndex = 6;
            this.buttonStartAll.Text = "Start all";
            this.buttonStartAll.UseVisualStyleBackColor = true;
            this.buttonStartAll.Visible = false;
            this.buttonStartAll.Click += new System.EventHandler(this.buttonStartAll_Click);
            // 
            // checkBoxReference
            // 
            this.checkBoxReference.AutoSize = true;
            this.checkBoxReference.Location = new System.Drawing.Point(109, 18);
            this.checkBoxReference.Name = "checkBoxReference";
            this.checkBoxReference.Size = new System.Drawing.Size(74, 16);
            this.checkBoxReference.TabIndex = 7;
            this.checkBoxReference.Text = "Reference:";
            this.checkBoxReference.UseVisualStyleBackColor = true;
            this.checkBoxReference.Visible = false;
            this.checkBoxReference.CheckStateChanged += new System.EventHandler(this.checkBoxReference_CheckStateChanged);
            // 
            // comboBoxRefDevice
            // 
            this.comboBoxRefDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRefDevice.FormattingEnabled = true;
            this.comboBoxRefDevice.Location = new System.Drawing.Point(231, 16);
            this.comboBoxRefDevice.Name = "comboBoxRefDevice";
            this.comboBoxRefDevice.Size = new System.Drawing.Size(72, 20);
            this.comboBoxRefDevice.TabIndex = 8;
            this.comboBoxRefDevice.Visible = false;
            this.comboBoxRefDevice.DropDown += new System.EventHandler(this.comboBoxRefDevice_DropDown);
            // 
            // buttonConnectRefDev
            // 
            this.buttonConnectRefDev.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonConnectRefDev.Location = new System.Drawing.Point(317, 15);
            this.buttonConnectRefDev.Name = "buttonConnectRefDev";
            this.buttonConnectRefDev.Size = new System.Drawing.Size(94, 10);
            this.buttonConnectRefDev.TabIndex = 9;
            this.buttonConnectRefDev.Text = "Connect";
            this.buttonConnectRefDev.UseVisualStyleBackColor = true;
            this.buttonConnectRefDev.Visible = false;
            this.buttonConnectRefDev.Click += new System.EventHandler(this.buttonConnectRefDev_Click);
            // 
            // comboBoxRefDeviceBaud
            // 
            this.comboBoxRefDeviceBaud.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRefDeviceBaud.FormattingEnabled = true;
            this.comboBoxRefDeviceBaud.Items.AddRange(new object[] {
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.comboBoxRefDeviceBaud.Location = new System.Drawing.Point(231, 38);
            this.comboBoxRefDeviceBaud.Name = "comboBoxRefDeviceBaud";
            this.comboBoxRefDeviceBaud.Size = new System.Drawing.Size(72, 20);
            this.comboBoxRefDeviceBaud.TabIndex = 10;
            this.comboBoxRefDeviceBaud.Visible = false;
            // 
            // labelBaud
            // 
            this.labelBaud.AutoSize = true;
            this.labelBaud.Location = new System.Drawing.Point(126, 41);
            this.labelBaud.Name = "labelBaud";
            this.labelBaud.Size = new System.Drawing.Size(85, 12);
            this.labelBaud.TabIndex = 11;
            this.labelBaud.Text = "Ref DeviceBaud:";
            this.labelBaud.Visible = false;
            // 
            // groupBoxMainControl
            // 
            this.groupBoxMainControl.Controls.Add(this.buttonAddPanel);
            this.groupBoxMainControl.Controls.Add(this.buttonStopAll);
            this.groupBoxMainControl.Controls.Add(this.buttonStartAll);
            this.groupBoxMainControl.Location = new System.Drawing.Point(453, 70);
            this.groupBoxMainControl.Name = "groupBoxMainControl";
            this.groupBoxMainControl.Size = new System.Drawing.Size(307, 10);
            this.groupBoxMainControl.TabIndex = 12;
            this.groupBoxMainControl.TabStop = false;
            this.groupBoxMainControl.Text = "Update Control";
            this.groupBoxMainControl.Visible = false;
            // 
            // groupBoxRefDev
            // 
            this.groupBoxRefDev.Controls.Add(this.labelRefDevStatusGraphic);
            this.groupBoxRefDev.Controls.Add(this.labelRefDevStatus);
            this.groupBoxRefDev.Controls.Add(this.checkBoxReference);
            this.groupBoxRefDev.Controls.Add(this.comboBoxRefDevice);
            this.groupBoxRefDev.Controls.Add(this.buttonSettings);
            this.groupBoxRefDev.Controls.Add(this.labelBaud);
            this.groupBoxRefDev.Controls.Add(this.buttonConnectRefDev);
            this.groupBoxRefDev.Controls.Add(this.comboBoxRefDeviceBaud);
            this.groupBoxRefDev.Location = new System.Drawing.Point(15, 53);
            this.groupBoxRefDev.Name = "groupBoxRefDev";
            this.groupBoxRefDev.Size = new System.Drawing.Size(432, 10);
            this.groupBoxRefDev.TabIndex = 13;
            this.groupBoxRefDev.TabStop = false;
            this.groupBoxRefDev.Text = "Verification";
            this.groupBoxRefDev.Visible = false;
            // 
            // labelRefDevStatusGraphic
            // 
            this.labelRefDevStatusGraphic.AutoSize = true;
            this.labelRefDevStatusGraphic.BackColor = System.Drawing.Color.Transparent;
            this.labelRefDevStatusGraphic.Font = new System.Drawing.Font("Arial Black", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelRefDevStatusGraphic.ForeColor = System.Drawing.Color.Red;
            this.labelRefDevStatusGraphic.Location = new System.Drawing.Point(313, 54);
            this.labelRefDevStatusGraphic.Name = "labelRefDevStatusGraphic";
            this.labelRefDevStatusGraphic.Size = new System.Drawing.Size(23, 22);
            this.labelRefDevStatusGraphic.TabIndex = 13;
            this.labelRefDevStatusGraphic.Text = "O";
            this.labelRefDevStatusGraphic.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelRefDevStatusGraphic.Visible = false;
            // 
            // labelRefDevStatus
            // 
            this.labelRefDevStatus.AutoSize = true;
            this.labelRefDevStatus.Location = new System.Drawing.Point(337, 58);
            this.labelRefDevStatus.Name = "labelRefDevStatus";
            this.labelRefDevStatus.Size = new System.Drawing.Size(32, 12);
            this.labelRefDevStatus.TabIndex = 12;
            this.labelRefDevStatus.Text = "Status";
            this.labelRefDevStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelRefDevStatus.Visible = false;
            // 
            // buttonSettings
            // 
            this.buttonSettings.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonSettings.Location = new System.Drawing.Point(6, 18);
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.Size = new System.Drawing.Size(91, 10);
            this.buttonSettings.TabIndex = 14;
            this.buttonSettings.Text = "Settings";
            this.buttonSettings.UseVisualStyleBackColor = true;
            this.buttonSettings.Visible = false;
            this.buttonSettings.Click += new System.EventHandler(this.buttonSettings_Click);
            // 
            // textBoxSummary
            // 
            this.textBoxSummary.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxSummary.Location = new System.Drawing.Point(453, 173);
            this.textBoxSummary.Multiline = true;
            this.textBoxSummary.Name = "textBoxSummary";
            this.textBoxSummary.ReadOnly = true;
            this.textBoxSummary.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxSummary.Size = new System.Drawing.Size(307, 32);
            this.textBoxSummary.TabIndex = 15;
            this.textBoxSummary.Visible = false;
            // 
            // comboBoxFirmwareBaud
            // 
            this.comboBoxFirmwareBaud.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxFirmwareBaud.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxFirmwareBaud.FormattingEnabled = true;
            this.comboBoxFirmwareBaud.Items.AddRange(new object[] {
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.comboBoxFirmwareBaud.Location = new System.Drawing.Point(656, 18);
            this.comboBoxFirmwareBaud.Name = "comboBoxFirmwareBaud";
            this.comboBoxFirmwareBaud.Size = new System.Drawing.Size(72, 24);
            this.comboBoxFirmwareBaud.TabIndex = 17;
            this.comboBoxFirmwareBaud.Visible = false;
            this.comboBoxFirmwareBaud.SelectedIndexChanged += new System.EventHandler(this.comboBoxFirmwareBaud_SelectedIndexChanged);
            // 
            // labelFirmwareBaud
            // 
            this.labelFirmwareBaud.AutoSize = true;
            this.labelFirmwareBaud.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFirmwareBaud.Location = new System.Drawing.Point(549, 21);
            this.labelFirmwareBaud.Name = "labelFirmwareBaud";
            this.labelFirmwareBaud.Size = new System.Drawing.Size(101, 16);
            this.labelFirmwareBaud.TabIndex = 18;
            this.labelFirmwareBaud.Text = "Firmware Baud:";
            this.labelFirmwareBaud.Visible = false;
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new System.Drawing.Point(2, 1);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(0, 12);
            this.labelVersion.TabIndex = 19;
            // 
            // labelFirmwareType
            // 
            this.labelFirmwareType.AutoSize = true;
            this.labelFirmwareType.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFirmwareType.Location = new System.Drawing.Point(734, 23);
            this.labelFirmwareType.Name = "labelFirmwareType";
            this.labelFirmwareType.Size = new System.Drawing.Size(0, 13);
            this.labelFirmwareType.TabIndex = 20;
            // 
            // labelSourceVersion
            // 
            this.labelSourceVersion.Location = new System.Drawing.Point(0, 0);
            this.labelSourceVersion.Name = "labelSourceVersion";
            this.labelSourceVersion.Size = new System.Drawing.Size(100, 23);
            this.labelSourceVersion.TabIndex = 0;
            // 
            // buttonClear
            // 
            this.buttonClear.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonClear.Location = new System.Drawing.Point(453, 144);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(307, 10);
            this.buttonClear.TabIndex = 16;
            this.buttonClear.Text = "Clear";
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonClear.Visible = false;
            this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(571, 132);
            this.Controls.Add(this.labelSourceVersion);
            this.Controls.Add(this.labelFirmwareType);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.labelFirmwareBaud);
            this.Controls.Add(this.comboBoxFirmwareBaud);
            this.Controls.Add(this.buttonClear);
            this.Controls.Add(this.textBoxSummary);
            this.Controls.Add(this.groupBoxRefDev);
            this.Controls.Add(this.groupBoxMainControl);
            this.Controls.Add(this.textBoxFilePath);
            this.Controls.Add(this.labelFile);
            this.Controls.Add(this.buttonBrowse);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Main";
            this.Text = "AGN900 FW download utility V1.0";
            this.Load += new System.EventHandler(this.Main_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Main_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.groupBoxMainControl.ResumeLayout(false);
            this.groupBoxRefDev.ResumeLayout(false);
            this.groupBoxRefDev.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Reads until Read returns 0 and returns the total read. Every call asks for 100 bytes at
        /// the current offset, including the final call made at the full length, so the buffer
        /// needs 100 bytes of spare room past the data; ImportFirmwareFile adds exactly 100.
        /// </summary>
        int ReadAllBytesFromStream(System.IO.Stream stream, byte[] buffer)
        {
            int Len;
            int Offset = 0;

            do
            {
                Len = stream.Read(buffer, Offset, 100);
                if (Len == 0)
                    break;
                Offset += Len;
            } while (true);

            return Offset;
        }

        /// <summary>
        /// CRC over count bytes from offset with polynomial 0x1021, starting from 0 and taking bits
        /// from the top. Example: the single byte 0x01 becomes 0x0100, seven shifts make it 0x8000,
        /// and the eighth gives 0x11021, masked to 0x1021. Empty input returns 0.
        /// </summary>
        int CalCrc(Byte[] ptr, int offset, int count)
        {
            int crc;
            int i;

            crc = 0;
            for (int indx = 0; indx < count; indx++)
            {
                // Bits above 16 pile up in the int, but they never shift back into the low 16 bits
                // or the bit-15 test, so masking once at the end is enough.
                crc = crc ^ ptr[offset + indx] << 8;

                for (i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = crc << 1 ^ 0x1021;
                    else
                        crc = crc << 1;
                }
            }
            return (crc & 0xffff);
        }

        /// <summary>
        /// Unpacks a packed firmware file (gzip: FWUP_ID, type, version ended by 0, for MASTER the
        /// loader length and the S-record loader, then the image) and builds the packets ready to
        /// send. MASTER: the loader's lines and the YMODEM blocks of the image; PATCH: the FUR DATA
        /// frames of the image. A refused file leaves the loaded packets as they were.
        /// </summary>
        bool ImportFirmwareFile(string FileName, ref string message)
        {
            byte[] buffer;
            int Len;
            int pos;
            FirmwareType type;
            string version;
            byte[][] presend = null;
            List<byte[]> packets = new List<byte[]>();
            int crc = 0;

            try
            {
                // The whole packed file is read at once; every exception below becomes a false
                // return through the catch.
                byte[] packed = File.ReadAllBytes(FileName);
                // A gzip file starts with 1F 8B and ends with the unpacked length.
                if (packed.Length < 18 || packed[0] != 0x1F || packed[1] != 0x8B)
                {
                    message = "Not a packed firmware file: " + FileName;
                    return false;
                }
                // The last four bytes of a gzip file give the unpacked length, read in the
                // machine's byte order. The buffer gets 100 extra bytes for
                // ReadAllBytesFromStream's final read.
                buffer = new byte[BitConverter.ToInt32(packed, packed.Length - 4) + 100];
                using (GZipStream stream = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
                {
                    Len = ReadAllBytesFromStream(stream, buffer);
                }
                // The unpacked data must be longer than FWUP_ID and start with it; the type byte
                // follows directly.
                if (Len <= FWUP_ID.Length || !MatchBytes(buffer, 0, FWUP_ID))
                {
                    message = "Not a packed firmware file: " + FileName;
                    return false;
                }
                type = (FirmwareType)buffer[FWUP_ID.Length];
                if (type != FirmwareType.MASTER && type != FirmwareType.PATCH)
                {
                    message = "No routine flashes a firmware file of type " + type;
                    return false;
                }
                pos = FWUP_ID.Length + 1;
                // The version runs up to the next zero byte. If there is none, IndexOf returns -1,
                // GetString throws and the catch refuses the file.
                int end = Array.IndexOf(buffer, (byte)0, pos, Len - pos);
                version = Encoding.ASCII.GetString(buffer, pos, end - pos);
                pos = end + 1;

                if (type == FirmwareType.MASTER)
                {
                    // Four-byte loader length in machine byte order, followed by the loader, which
                    // must begin with SREC_ID.
                    int LoaderLen = BitConverter.ToInt32(buffer, pos);
                    pos += 4;
                    if (!MatchBytes(buffer, pos, SREC_ID))
                    {
                        message = "The boot loader is missing in " + FileName;
                        return false;
                    }
                    // Each loader line keeps its line end.
                    List<byte[]> lines = new List<byte[]>();
                    // Splits the loader at each newline and keeps the newline in the line. A last
                    // line without one ends at the loader's last byte. Example: "S0..\nS1..\nS9.."
                    // gives three lines, the first two ending in '\n'.
                    for (int i = pos; i < pos + LoaderLen; )
                    {
                        int lineEnd = Array.IndexOf(buffer, (byte)'\n', i, pos + LoaderLen - i);
                        if (lineEnd < 0)
                        {
                            lineEnd = pos + LoaderLen - 1;
                        }
                        byte[] line = new byte[lineEnd + 1 - i];
                        Array.Copy(buffer, i, line, 0, line.Length);
                        lines.Add(line);
                        i = lineEnd + 1;
                    }
                    presend = lines.ToArray();
                    pos += LoaderLen;

                    // Block 0 carries the file name and the image length, the others the image.
                    byte[] info = Encoding.ASCII.GetBytes(Path.GetFileName(FileName) + "\0" + (Len - pos) + "\0");
                    packets.Add(BuildYmodemBlock(0, info, 0, info.Length, 0));
                    // One block for each started FirmwareMaxPacketLen bytes. Example: a 2500-byte
                    // image gives blocks 1 to 3 of 1024, 1024 and 452 bytes (the last padded with
                    // 0x1A), so FirmwarePackets has 4 entries with block 0.
                    for (int n = 0; n * FirmwareMaxPacketLen < Len - pos; n++)
                    {
                        packets.Add(BuildYmodemBlock(n + 1, buffer, pos + n * FirmwareMaxPacketLen, Math.Min(FirmwareMaxPacketLen, Len - pos - n * FirmwareMaxPacketLen), 0x1A));
                    }
                }
                else
                {
                    // Frame n carries image bytes n*1024 onward and has n as its header value.
                    // Example: a 3000-byte patch gives frames 0, 1 and 2 of 1024, 1024 and 952
                    // bytes.
                    for (int n = 0; n * PatchFirmwareMaxPacketLen < Len - pos; n++)
                    {
                        packets.Add(BuildFurFrame(FUR_CMD_NAME.DATA, (uint)n, buffer, pos + n * PatchFirmwareMaxPacketLen, Math.Min(PatchFirmwareMaxPacketLen, Len - pos - n * PatchFirmwareMaxPacketLen)));
                    }
                    crc = CalCrc(buffer, pos, Len - pos);
                }
            }
            catch (Exception e)
            {
                message = "Not a packed firmware file: " + FileName + " (" + e.Message + ")";
                return false;
            }

            // State is changed only after everything has been built, so a refused file leaves the
            // packets from the last import in place.
            SourceFirmwareType = type;
            SourceFirmwareVersionString = version;
            SourcePatchCrc = crc;
            PresendPackets = presend;
            FirmwarePackets = packets.ToArray();
            return true;
        }

        /// <summary>
        /// Compares id.Length bytes starting at offset. An offset too near the end of buffer throws
        /// IndexOutOfRangeException rather than returning false.
        /// </summary>
        bool MatchBytes(byte[] buffer, int offset, byte[] id)
        {
            for (int i = 0; i < id.Length; i++)
            {
                if (buffer[offset + i] != id[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a YMODEM block: STX, the block number and its complement (the AdditionalOffset
        /// bytes), FirmwareMaxPacketLen bytes of data filled up with Padding, CalCrc of the data.
        /// </summary>
        byte[] BuildYmodemBlock(int Number, byte[] Data, int Offset, int Count, byte Padding)
        {
            // 1029 bytes: one start byte, two number bytes, 1024 data bytes and two CRC bytes.
            byte[] block = new byte[1 + AdditionalOffset + FirmwareMaxPacketLen + 2];

            block[0] = 0x02;
            // The block number is stored modulo 256, so block 256 is numbered 0 again; the
            // complement lets the receiver check the number.
            block[1] = (byte)Number;
            block[2] = (byte)~Number;
            // Padding fills from Count to the end before the data is copied. Example: Count 300
            // pads data bytes 300 to 1023.
            for (int i = Count; i < FirmwareMaxPacketLen; i++)
            {
                block[1 + AdditionalOffset + i] = Padding;
            }
            Array.Copy(Data, Offset, block, 1 + AdditionalOffset, Count);
            // The CRC covers only the 1024 data bytes, not the start or number bytes, and is
            // stored high byte first.
            int crc = CalCrc(block, 1 + AdditionalOffset, FirmwareMaxPacketLen);
            block[block.Length - 2] = (byte)(crc >> 8);
            block[block.Length - 1] = (byte)crc;
            return block;
        }

        /// <summary>
        /// Builds a FUR frame: A0 A2, the payload length, the payload (the header from genfurcmd,
        /// for DATA then the data length in the AdditionalOffset bytes and the data), CalCrc of the
        /// payload, B0 B3. Numbers are big-endian.
        /// </summary>
        unsafe byte[] BuildFurFrame(FUR_CMD_NAME Command, uint Value, byte[] Data, int Offset, int Count)
        {
            FUR_HEADER header;
            // Frames without data (ENTER, END) carry only the header. DATA adds the two length
            // bytes and the data. The 8 extra bytes are the two start bytes, two length bytes, two
            // CRC bytes and two end bytes.
            int PayloadLen = sizeof(FUR_HEADER) + (Data == null ? 0 : AdditionalOffset + Count);
            byte[] frame = new byte[PayloadLen + 8];

            // genfurcmd fills the header for Command and Value. Its bytes are copied as they lie
            // in memory, so their order is whatever genfurcmd writes.
            Module1.genfurcmd(Command, Value, &header);
            frame[0] = 0xA0;
            frame[1] = 0xA2;
            // The payload length goes into two bytes, so only its low 16 bits are kept.
            frame[2] = (byte)(PayloadLen >> 8);
            frame[3] = (byte)PayloadLen;
            for (int i = 0; i < sizeof(FUR_HEADER); i++)
            {
                frame[4 + i] = ((byte*)&header)[i];
            }
            if (Data != null)
            {
                frame[4 + sizeof(FUR_HEADER)] = (byte)(Count >> 8);
                frame[5 + sizeof(FUR_HEADER)] = (byte)Count;
                Array.Copy(Data, Offset, frame, 4 + sizeof(FUR_HEADER) + AdditionalOffset, Count);
            }
            // The CRC covers the payload only: header, length bytes and data, without the start
            // bytes or the length field.
            int crc = CalCrc(frame, 4, PayloadLen);
            frame[PayloadLen + 4] = (byte)(crc >> 8);
            frame[PayloadLen + 5] = (byte)crc;
            frame[PayloadLen + 6] = 0xB0;
            frame[PayloadLen + 7] = 0xB3;
            return frame;
        }
        /*========================================================================*/
        /*= ConnectToReferenceDevice													 	=*/
        /*========================================================================*/
        bool ConnectRefDev(RefDevRunTimePara para)
        {
            if (para == null)
                return false;

            try
            {
                // The read buffer size has to be set while the port is still closed; a failed Open
                // returns false and starts no thread.
                para.Port.ReadBufferSize = 0x4002;
                para.Port.Open();
            }
            catch (System.Exception)
            {
                return false;
            }

            // Proceed is set before the thread starts, so the reader's first loop test already
            // sees it.
            para.Proceed = true;
            para.ReadThread = new Thread(new ParameterizedThreadStart(ReadReferenceDevice));
            para.ReadThread.Start(para);

            return true;

        }
        
        /*========================================================================*/
        /*= DisconnectFromReferenceDevice													=*/
        /*========================================================================*/
        bool DisconnectRefDev(RefDevRunTimePara para)
        {

            if (para == null)
                return false;

            // The reader sees the cleared Proceed after its current ReadLine, which times out
            // within a second; joining before Close keeps the port open until the reader has
            // stopped using it.
            para.Proceed = false;

            para.ReadThread.Join();

            try
            {
                para.Port.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads NMEA from the reference receiver while Proceed. After each complete GSV group the
        /// reference list is replaced with the satellites it holds, and their count is shown.
        /// </summary>
        void ReadReferenceDevice(object obj)
        {
            // Each reader has its own MPClass, so its parse state is not shared with the flash
            // workers.
            RefDevRunTimePara para = (RefDevRunTimePara)obj;
            MPClass nmea = new MPClass();
            string line;

            // A read gives up after a second, so that a cleared Proceed is seen.
            para.Port.ReadTimeout = 1000;
            while (para.Proceed)
            {
                try
                {
                    line = para.Port.ReadLine();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                if (nmea.Parse(line) == NMEA.MsgType.GSV)
                {
                    // A new list is built and then swapped in as a whole, so
                    // CountReferenceMatches, which keeps its own reference to the list, never sees
                    // it half filled.
                    System.Collections.ArrayList list = new System.Collections.ArrayList();
                    for (int i = 0; i < nmea.SatelliteCount; i++)
                    {
                        SVInfo sv = new SVInfo();
                        sv.Svid = nmea.GetSatelliteId(i);
                        sv.CNR = nmea.GetSatelliteSnr(i);
                        list.Add(sv);
                    }
                    waitSetting.CompareCNR_RefDevSVList = list;
                    // BeginInvoke, because DisconnectRefDev waits for this thread on the UI thread.
                    this.BeginInvoke(SetRefDevStatusDelegate, list.Count == 0 ? Color.Red : Color.Green, list.Count + " SV");
                }
            }
        }

        void FlashFirmwareTrd(object obj)
        {
            // Both entry points only choose the send routine; the port, FIFO, verification and
            // reporting are shared in RunFlashTrd.
            RunFlashTrd((TrdPara)obj, SendMasterFirmware);
        }

        void FlashPatchFirmwareTrd(object obj)
        {
            RunFlashTrd((TrdPara)obj, SendPatchFirmware);
        }

        /// <summary>
        /// Runs one panel's transfer on its own port and FIFOStream, then the verification, and
        /// reports the outcome; a failure is a message that starts with "Error".
        /// </summary>
        void RunFlashTrd(TrdPara t, Action<TrdPara, SerialPort, FIFOStream> Send)
        {
            string message;
            // Each run has its own port and FIFO, opened at the panel's baud; the port is closed
            // in finally whatever happens.
            SerialPort port = new SerialPort(t.PortName, t.Baudrate);

            try
            {
                port.Open();
                FIFOStream fifo = new FIFOStream(0x4000, DevConfigs.ReceiverBrand.AGN900);
                // The FIFO asks for data whenever it runs low; what the port holds is moved in.
                fifo.LowBuffer += delegate
                {
                    // Moves no more than the port holds and at most one byte less than the FIFO's
                    // free space. Example: Length 16384, Count 16000 and 1000 bytes waiting move
                    // 383 bytes.
                    int count = Math.Min(port.BytesToRead, fifo.Length - fifo.Count - 1);
                    if (count > 0)
                    {
                        byte[] data = new byte[count];
                        count = port.Read(data, 0, count);
                        fifo.Write(data, 0, count);
                    }
                };
                // Commands written with SendCmd go straight out on the port; reads from the FIFO
                // use a 500 ms timeout, which the wait loops catch and retry.
                fifo.SendCommandEvent += port.Write;
                fifo.ReadTimeout = 500;

                // Invoke is synchronous, so the panel is orange with zero progress before the
                // first byte goes out.
                this.Invoke(PanelColorDelegate, t.PanelID, Color.Orange);
                this.Invoke(PanelProgressDelegate, t.PanelID, 0.0);
                Send(t, port, fifo);
                VerifyReceiver(t, fifo);
                message = "Completed";
            }
            catch (Exception e)
            {
                // Messages that already begin with "Error" are kept as they are. Any other
                // exception gets the prefix, so SetPanelMessage and the color choice below treat
                // every failure alike.
                message = e.Message.StartsWith("Error") ? e.Message : "Error: " + e.Message;
            }
            finally
            {
                port.Close();
            }

            this.Invoke(PanelMessageDelegate, t.PanelID, message);
            this.Invoke(PanelColorDelegate, t.PanelID, message.StartsWith("Error") ? Color.Red : Color.Green);
            // Putting the panel back into ControlStart lets the same panel start again after
            // success or failure.
            this.Invoke(PanelStatusDelegate, t.PanelID, UpdateControlPanel.ButtonState.ControlStart);
        }

        /// <summary>
        /// MASTER: ENTER with FirmwareBaud, the loader lines at that baud, each answered by ACK, then
        /// the YMODEM blocks once the loader sends YMODEM_ID (a NAK sends the block again), EOT, and
        /// the port back at the panel's baud.
        /// </summary>
        void SendMasterFirmware(TrdPara t, SerialPort port, FIFOStream fifo)
        {
            // The arrays are captured once, so the whole run uses one consistent import.
            byte[][] presend = PresendPackets;
            byte[][] packets = FirmwarePackets;

            this.Invoke(PanelMessageDelegate, t.PanelID, "Starting the boot loader");
            byte[] enter = BuildFurFrame(FUR_CMD_NAME.ENTER, FirmwareBaud, null, 0, 0);
            fifo.SendCmd(enter, 0, enter.Length);
            // The ENTER answer is read at the panel's baud; only after an ACK does the port switch
            // to FirmwareBaud.
            if (WaitFurAnswer(t, fifo).Command != FUR_CMD_NAME.ACK)
            {
                throw new Exception("Error: the receiver refused to start its boot loader");
            }
            port.BaudRate = (int)FirmwareBaud;
            // Bytes received before the switch are dropped so they cannot be read as answers at
            // the new baud.
            fifo.DiscardInBuffer();

            foreach (byte[] line in presend)
            {
                WaitWhilePaused(t);
                fifo.SendCmd(line, 0, line.Length);
                // The next loader line is sent only after the current one has been acknowledged
                // with the ACK byte.
                WaitByte(t, fifo, 0x06);
            }
            WaitByte(t, fifo, YMODEM_ID);

            this.Invoke(PanelMessageDelegate, t.PanelID, "Writing the firmware");
            for (int i = 0; i < packets.Length; i++)
            {
                // A NAK sends the same block again with no limit on retries; each wait still fails
                // after AnswerTimeoutMs without ACK or NAK.
                do
                {
                    WaitWhilePaused(t);
                    fifo.SendCmd(packets[i], 0, packets[i].Length);
                } while (WaitByte(t, fifo, 0x06, 0x15) != 0x06);
                // Progress counts block 0 too. Example: with 4 packets it reaches 0.25, 0.5, 0.75
                // and 1.0.
                this.Invoke(PanelProgressDelegate, t.PanelID, (double)(i + 1) / packets.Length);
            }
            // EOT must be acknowledged before the port goes back to the panel's baud for
            // verification.
            fifo.SendCmd(new byte[] { 0x04 }, 0, 1);
            WaitByte(t, fifo, 0x06);
            port.BaudRate = t.Baudrate;
        }

        /// <summary>
        /// PATCH: the DATA frames, each answered by ACK (a NAK sends it again), then END with the
        /// CRC of the whole patch, which the receiver answers with NAK when its CRC differs.
        /// </summary>
        void SendPatchFirmware(TrdPara t, SerialPort port, FIFOStream fifo)
        {
            byte[][] packets = FirmwarePackets;

            this.Invoke(PanelMessageDelegate, t.PanelID, "Writing the patch");
            for (int i = 0; i < packets.Length; i++)
            {
                do
                {
                    WaitWhilePaused(t);
                    fifo.SendCmd(packets[i], 0, packets[i].Length);
                } while (WaitFurAnswer(t, fifo).Command != FUR_CMD_NAME.ACK);
                this.Invoke(PanelProgressDelegate, t.PanelID, (double)(i + 1) / packets.Length);
            }
            // END carries the CRC of the whole image from import; anything but ACK is reported as
            // a CRC mismatch.
            byte[] end = BuildFurFrame(FUR_CMD_NAME.END, (uint)SourcePatchCrc, null, 0, 0);
            fifo.SendCmd(end, 0, end.Length);
            if (WaitFurAnswer(t, fifo).Command != FUR_CMD_NAME.ACK)
            {
                throw new Exception("Error: CRC mismatch, the receiver refused the patch");
            }
        }

        /// <summary>
        /// Checks the flashed receiver within waitSetting.timeoutSec: WaitPositionFix waits for a GGA
        /// with a fix; CompareCNR_WithRef waits for a GSV group in which CompareCNR_MatchCnt
        /// satellites are in the reference list with an SNR within CompareCNR_MaxDeviation_dBm.
        /// </summary>
        void VerifyReceiver(TrdPara t, FIFOStream fifo)
        {
            // Each check that is turned off starts as passed, so with both off the loop is skipped
            // and the run completes at once.
            bool fix = !waitSetting.WaitPositionFix;
            bool cnr = !waitSetting.CompareCNR_WithRef;
            MPClass nmea = new MPClass();
            Stopwatch watch = Stopwatch.StartNew();

            if (!fix || !cnr)
            {
                this.Invoke(PanelMessageDelegate, t.PanelID, "Verifying");
            }
            while (!fix || !cnr)
            {
                // The limit is converted to milliseconds in long arithmetic. Example: 60 s gives
                // 60000 ms. A missing fix is reported ahead of an SNR mismatch.
                if (watch.ElapsedMilliseconds > waitSetting.timeoutSec * 1000L)
                {
                    throw new Exception(!fix ? "Error: no position fix" : "Error: SNR differs from the reference receiver");
                }
                // Each check stays passed once it is met; the fix and the SNR match can be met by
                // different sentences in any order.
                WaitWhilePaused(t);
                byte[] line;
                try
                {
                    line = fifo.ReadLine();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                NMEA.MsgType type = nmea.Parse(Encoding.ASCII.GetString(line));
                if (type == NMEA.MsgType.GGA && nmea.Quality != GGA.GGAQuality.Invalid)
                {
                    fix = true;
                }
                else if (type == NMEA.MsgType.GSV && CountReferenceMatches(nmea) >= waitSetting.CompareCNR_MatchCnt)
                {
                    cnr = true;
                }
            }
        }

        /// <summary>
        /// Counts satellites of the current GSV group that match a reference entry by id within the
        /// deviation. Example: reference 5 at 40 and 12 at 35, received 5 at 42 and 12 at 30,
        /// deviation 3: only satellite 5 counts, giving 1.
        /// </summary>
        int CountReferenceMatches(MPClass nmea)
        {
            int matches = 0;
            // Taken once into a local, so a list swapped in by the reader thread during the loop
            // does not affect this count.
            System.Collections.ArrayList reference = waitSetting.CompareCNR_RefDevSVList;

            for (int i = 0; i < nmea.SatelliteCount; i++)
            {
                foreach (SVInfo sv in reference)
                {
                    if (sv.Svid == nmea.GetSatelliteId(i) && Math.Abs(sv.CNR - nmea.GetSatelliteSnr(i)) <= waitSetting.CompareCNR_MaxDeviation_dBm)
                    {
                        matches++;
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Waits for one of the Expected bytes from the boot loader and returns it; other bytes are
        /// passed over.
        /// </summary>
        int WaitByte(TrdPara t, FIFOStream fifo, params byte[] Expected)
        {
            // The deadline covers the whole wait, not each byte; bytes not in Expected keep
            // arriving without extending it.
            Stopwatch watch = Stopwatch.StartNew();

            while (watch.ElapsedMilliseconds < AnswerTimeoutMs)
            {
                // Each pass checks Stop; a read timeout of 500 ms keeps those checks at most about
                // half a second apart.
                CheckStop(t);
                try
                {
                    int b = fifo.ReadByte();
                    if (Array.IndexOf(Expected, (byte)b) >= 0)
                    {
                        return b;
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            // The message starts with "Error", so RunFlashTrd shows it unchanged.
            throw new TimeoutException("Error: no answer from the receiver");
        }

        /// <summary>
        /// Waits for the receiver's ACK or NAK frame; NMEA and other frames are passed over.
        /// </summary>
        unsafe FUR_DATA WaitFurAnswer(TrdPara t, FIFOStream fifo)
        {
            FUR_DATA data;
            Stopwatch watch = Stopwatch.StartNew();

            while (watch.ElapsedMilliseconds < AnswerTimeoutMs)
            {
                CheckStop(t);
                byte[] line;
                try
                {
                    line = fifo.ReadLine();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                fixed (byte* p = line)
                {
                    // parsefur returning nonzero is treated as a parsed frame; only ACK and NAK
                    // are returned, and every other line, including NMEA sentences, is skipped.
                    if (Module1.parsefur(p, (uint)line.Length, &data) != 0 && (data.Command == FUR_CMD_NAME.ACK || data.Command == FUR_CMD_NAME.NAK))
                    {
                        return data;
                    }
                }
            }
            throw new TimeoutException("Error: no answer from the receiver");
        }

        void WaitWhilePaused(TrdPara t)
        {
            // Stop ends a pause early, so a paused run can still be stopped; polling every 100 ms
            // bounds the delay.
            while (t.Pause && !t.Stop)
            {
                Thread.Sleep(100);
            }
            CheckStop(t);
        }

        void CheckStop(TrdPara t)
        {
            if (t.Stop)
            {
                throw new Exception("Error: stopped");
            }
        }

        private void PanelButtonHandler(int PanelID, UpdateControlPanel.ButtonState state)
        {
            TrdPara t;
            // IDs past the array are ignored; IDs within it come from panels made by
            // AddControlPanel.
            if (PanelID >= ControlPanelList.Length) return;

            UpdateControlPanel para = ControlPanelList[PanelID];

            if (state == UpdateControlPanel.ButtonState.ControlStart)
            {
                // A null FirmwarePackets means no successful import yet; the panel is put back
                // into its Start state.
                if (FirmwarePackets == null)
                {
                    MessageBox.Show("更新ファイルが見つかりません", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    para.State = UpdateControlPanel.ButtonState.ControlStart;
                    return;
                }

                // Each start gets a fresh TrdPara that replaces the previous one, so old Pause or
                // Stop flags do not carry over.
                t = new TrdPara();
                t.PanelID = PanelID;
                t.PortName = para.Port;
                t.Baudrate = para.Baudrate;
                t.Pause = false;
                t.Stop = false;

                TrdParaList[PanelID] = t;

                // FirmwarePackets is non-null only after an import, which accepts only MASTER or
                // PATCH, so one of these branches always sets curThread.
                if (SourceFirmwareType == FirmwareType.MASTER)
                {
                    t.curThread = new System.Threading.Thread(new ParameterizedThreadStart(FlashFirmwareTrd));
                }
                else if (SourceFirmwareType == FirmwareType.PATCH)
                {
                    t.curThread = new System.Threading.Thread(new ParameterizedThreadStart(FlashPatchFirmwareTrd));
                }
                t.curThread.Name = "ID:" + t.PanelID.ToString() + "," + t.PortName;

                t.curThread.Start(t);
            }
            else
            {
                // Pause, Resume and Stop only set flags on the running TrdPara; the worker acts on
                // them at its next check.
                t = TrdParaList[PanelID];

                if (t == null) return;

                if (state == UpdateControlPanel.ButtonState.ControlPause)
                {
                    t.Pause = true;
                }
                else if (state == UpdateControlPanel.ButtonState.ControlResume)
                {
                    t.Pause = false;
                }
                else if (state == UpdateControlPanel.ButtonState.ControlStop)
                {
                    t.Stop = true;
                }
            }
        }

        void SetRefDevStatusMethod(Color color, string Text)
        {
            labelRefDevStatusGraphic.ForeColor = color;
            labelRefDevStatus.Text = Text;
        }

        private void LoadApplicationSetting()
        {
            MultiFirmwareUpdateSetting mySetting = new MultiFirmwareUpdateSetting();
            this.waitSetting = new WaitSetting();

            // An empty reference list makes CountReferenceMatches return 0 until the reference
            // reader supplies one.
            waitSetting.CompareCNR_RefDevSVList = new System.Collections.ArrayList();

            waitSetting.WaitPositionFix = mySetting.VerifyWaitPositionFix;
            waitSetting.CompareCNR_WithRef = mySetting.VerifyCompareWithReferenceDev;
            waitSetting.CompareCNR_MatchCnt = mySetting.VerifyRefDevSVCnt;
            waitSetting.CompareCNR_MaxDeviation_dBm = mySetting.VerifyRefMaxCNRError;
            waitSetting.timeoutSec = mySetting.VerifyTimeoutSec;

        }

        /// <summary>
        /// Applications setting will be saved inside user AppData folder
        /// Each version has its own setting. Please copied from another version if needed
        /// </summary>
        private void SaveApplicationSetting()
        {
            MultiFirmwareUpdateSetting mySetting = new MultiFirmwareUpdateSetting();

            mySetting.VerifyWaitPositionFix = this.waitSetting.WaitPositionFix;
            mySetting.VerifyCompareWithReferenceDev = this.waitSetting.CompareCNR_WithRef;
            mySetting.VerifyRefDevSVCnt = this.waitSetting.CompareCNR_MatchCnt;
            mySetting.VerifyRefMaxCNRError = this.waitSetting.CompareCNR_MaxDeviation_dBm;
            mySetting.VerifyTimeoutSec = this.waitSetting.timeoutSec;

            mySetting.Save();
        }

        private void AddControlPanel()
        {
            // When the arrays are full both grow by 10 at once. Example: adding the 11th panel
            // resizes them from 10 to 20.
            if (ControlPanelCnt >= ControlPanelList.Length)
            {
                Array.Resize<TrdPara>(ref TrdParaList, ControlPanelCnt + 10);
                Array.Resize<UpdateControlPanel>(ref ControlPanelList, ControlPanelCnt + 10);
            }

            UpdateControlPanel t = new UpdateControlPanel(ControlPanelCnt);

            // The panel's ID is its index in both arrays, which PanelButtonHandler and the
            // SetPanel methods use directly.
            t.ID = ControlPanelCnt;

            t.Location = new System.Drawing.Point(ControlPanelxOffset + DisplayRectangle.X, ControlPanelyOffset + DisplayRectangle.Y);
            
            t.ButtonClickedDelegate = new UpdateControlPanel.ButtonClicked(PanelButtonHandler);

            ControlPanelList[ControlPanelCnt] = t;

            ControlPanelCnt++;

            // The next panel goes directly below this one.
            ControlPanelyOffset += t.Height;

            this.Controls.Add(t);
            t.SendToBack();
            
        }

        private void SetPanelStatus(int PanelID, UpdateControlPanel.ButtonState state)
        {
            ControlPanelList[PanelID].State = state;
        }

        private void SetPanelProgress(int PanelID, double Progress)
        {
            ControlPanelList[PanelID].Progress = Progress;
        }

        private void SetPanelMessage(int PanelID, string Message)
        {
            ControlPanelList[PanelID].Message = Message;
            if(Message.StartsWith("Error"))
            {
                // The shown number wraps. Example: the 1001st error, with VisibleErrorCnt at 1000,
                // is listed as 0. The line names the panel index, not the port name.
                uint c = (VisibleErrorCnt % 1000);
                VisibleErrorCnt = VisibleErrorCnt + 1;
                textBoxSummary.AppendText(c.ToString()+": Port " + PanelID + " - " + Message + System.Environment.NewLine);
            }
        }

        private void SetPanelColor(int PanelID, Color color)
        {
            ControlPanelList[PanelID].StatusColor = color;
        }

        private void buttonAdd_Click(object sender, System.EventArgs e)
        {
            AddControlPanel();
        }

        private void buttonBrowse_Click(object sender, System.EventArgs e)
        {
            // Loading is refused while any worker thread is alive, so no run ever sees its packets
            // replaced midway.
            foreach (TrdPara t in TrdParaList)
            {
                if (t != null && t.curThread.IsAlive)
                {
                    MessageBox.Show("File transfer in progress", "ERROR");
                    return;
                }
            }

            OpenFileDialog FileDlg = new OpenFileDialog();

            // The dialog lists only *.cyfp files; the file's content is checked by
            // ImportFirmwareFile, not by its extension.
            FileDlg.DefaultExt = "gz";
            FileDlg.Filter = "Packed Firmware Files|*.cyfp";
            FileDlg.Multiselect = false;
            String message = null;

            if (FileDlg.ShowDialog() == DialogResult.OK)
            {
                // The type label is cleared before the import and set again only if it succeeds.
                labelFirmwareType.Text = string.Empty;
                if (ImportFirmwareFile(FileDlg.FileName, ref message))
                {
                    textBoxFilePath.Text = FileDlg.FileName;
                    if (SourceFirmwareType == FirmwareType.MASTER)
                    {
                        labelFirmwareType.Text = "M";
                    }
                    else
                    {
                        labelFirmwareType.Text = "F";
                    }
                    labelSourceVersion.Text = this.SourceFirmwareVersionString;
                }
                else
                {
                    if (message != null)
                    {
                        MessageBox.Show(message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void buttonStartAll_Click(object sender, System.EventArgs e)
        {
            if (FirmwarePackets == null)
            {
                MessageBox.Show("更新ファイルが見つかりません", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Layout is suspended while every panel's start is triggered, so the form is laid out
            // once afterwards.
            this.SuspendLayout();

            // The array has empty slots past ControlPanelCnt, hence the null checks here and in
            // Stop all.
            foreach (UpdateControlPanel p in ControlPanelList)
            {
                if (p != null)
                {
                    p.TriggerStart();
                }
            }

            this.ResumeLayout();
        }

        private void buttonStopAll_Click(object sender, System.EventArgs e)
        {

            foreach (UpdateControlPanel p in ControlPanelList)
            {
                if(p != null)
                {
                    p.TriggerStop();
                }
            }
        }

        private void comboBoxRefDevice_DropDown(object sender, System.EventArgs e)
        {
            ((ComboBox)sender).SuspendLayout();
            ((ComboBox)sender).Items.Clear();

            // The port list is read again each time the list opens, so ports added since the last
            // look appear.
            foreach (string s in SerialPort.GetPortNames())
            {
                ((ComboBox)sender).Items.Add(s);
            }
            ((ComboBox)sender).ResumeLayout();
        }

        private void checkBoxReference_CheckStateChanged(object sender, System.EventArgs e)
        {
            bool check = checkBoxReference.Checked;
            // The checkbox drives whether verification compares against the reference receiver,
            // and enables the reference controls to match.
            this.waitSetting.CompareCNR_WithRef = check;
            comboBoxRefDevice.Enabled = check;
            comboBoxRefDeviceBaud.Enabled = check;
            buttonConnectRefDev.Enabled = check;

            // Any change of the box while connected disconnects by running the button handler,
            // which ignores its arguments.
            if (buttonConnectRefDev.Text == "Disconnect")
            {
                buttonConnectRefDev_Click(null, null);
            }
        }

        private void buttonConnectRefDev_Click(object sender, System.EventArgs e)
        {
            string dev = null;
            bool SuccessFlag;

            string btn_text = buttonConnectRefDev.Text;

            if (btn_text == "Connect")
            {
                if (comboBoxRefDevice.SelectedItem != null)
                {
                    dev = comboBoxRefDevice.SelectedItem.ToString();
                }

                // The baud is read before the device check; the constructor selects 115200, so
                // SelectedItem is set.
                int baud = Convert.ToInt32(comboBoxRefDeviceBaud.SelectedItem.ToString());

                if (string.IsNullOrEmpty(dev)) return;

                refDevData = new RefDevRunTimePara();
                refDevData.Port = new SerialPort(dev, baud);

                // If the port cannot be opened the button stays at Connect and the controls stay
                // enabled.
                SuccessFlag = ConnectRefDev(refDevData);

                if (SuccessFlag)
                {
                    comboBoxRefDevice.Enabled = false;
                    comboBoxRefDeviceBaud.Enabled = false;
                    buttonConnectRefDev.Text = "Disconnect";
                }
            }
            else
            {
                // The device and baud lists are enabled again only if reference comparison is
                // still on.
                if (checkBoxReference.Checked)
                {
                    comboBoxRefDevice.Enabled = true;
                    comboBoxRefDeviceBaud.Enabled = true;
                }

                DisconnectRefDev(refDevData);
                buttonConnectRefDev.Text = "Connect";
            }
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The settings are saved as they are in waitSetting, including changes made by the
            // Settings dialog or the checkbox.
            SaveApplicationSetting();

            if (refDevData != null && refDevData.ReadThread != null)
            {
                // The reader thread is aborted instead of signalled through Proceed, then joined
                // so the form finishes closing only after it has ended, and its port is closed.
                refDevData.ReadThread.Abort();
                refDevData.ReadThread.Join();
                refDevData.Port.Close();
            }
        }

        private void buttonSettings_Click(object sender, EventArgs e)
        {
            MultiMasterFwUpSettings dlg = new MultiMasterFwUpSettings(waitSetting);

            // After OK the checkbox follows waitSetting; if its value changes, CheckStateChanged
            // writes it back and may disconnect the reference receiver.
            if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                checkBoxReference.Checked = waitSetting.CompareCNR_WithRef;
            }
        }

        private void buttonClear_Click(object sender, EventArgs e)
        {
            textBoxSummary.Clear();
        }

        private void comboBoxFirmwareBaud_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list holds only decimal rates, so the conversion succeeds for every selectable
            // item.
            FirmwareBaud =(uint) Convert.ToInt32(comboBoxFirmwareBaud.SelectedItem.ToString());
        }

        private void Main_Load(object sender, EventArgs e)
        {
        }
    }
}
