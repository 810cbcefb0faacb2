/*
 * Modal dialog that edits a WaitSetting object in place. The constructor copies the object's
 * fields into two checkboxes and three spin boxes. Only the OK handler writes the edited values
 * back and reports OK. Closing by Cancel, Escape or the title bar leaves the caller's object
 * unchanged and reports Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MultiportFirmwareUpdate
{
    public class MultiMasterFwUpSettings : Form
    {
        private CheckBox checkBoxWaitPosFix;
        private CheckBox checkBoxCompareCNR;
        private NumericUpDown numericUpDownCompareSVCnt;
        private NumericUpDown numericUpDownCompareSVCNRRange;
        private Label labelCompareSVCnt;
        private Label labelCompareSVCNRRange;
        private Button buttonOK;
        private Button buttonCancel;
        private NumericUpDown numericUpDownWaitTimeout;
        private Label labelWaitTimeout;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// The caller's own instance is kept, not a copy, so the writes in buttonOK_Click are what
        /// the caller sees after the dialog closes.
        /// </summary>
        private WaitSetting mySettings;

        public MultiMasterFwUpSettings(WaitSetting settings)// constructor
        {
            // Must run first: it creates the controls used below and sets the Minimum and Maximum
            // that each loaded value has to fit.
            InitializeComponent();
            
            // Save Setting
            mySettings = settings;

            //Display
            checkBoxWaitPosFix.Checked = mySettings.WaitPositionFix;
            checkBoxCompareCNR.Checked = mySettings.CompareCNR_WithRef;
            // Setting a Value outside Minimum..Maximum throws ArgumentOutOfRangeException. The
            // stored values must therefore be 1–20 for the SV count, 0–10 for the CNR range and
            // 2–3600 for the timeout; a timeoutSec of 0 would throw.
            numericUpDownCompareSVCnt.Value = Convert.ToDecimal(mySettings.CompareCNR_MatchCnt);
            numericUpDownCompareSVCNRRange.Value = Convert.ToDecimal(mySettings.CompareCNR_MaxDeviation_dBm);
            numericUpDownWaitTimeout.Value = Convert.ToDecimal(mySettings.timeoutSec);

            // Stays Cancel unless OK is clicked, which covers every other way of closing.
            DialogResult = DialogResult.Cancel;//Default
        }
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.checkBoxWaitPosFix = new System.Windows.Forms.CheckBox();
            this.checkBoxCompareCNR = new System.Windows.Forms.CheckBox();
            this.numericUpDownCompareSVCnt = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownCompareSVCNRRange = new System.Windows.Forms.NumericUpDown();
            this.labelCompareSVCnt = new System.Windows.Forms.Label();
            this.labelCompareSVCNRRange = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.numericUpDownWaitTimeout = new System.Windows.Forms.NumericUpDown();
            this.labelWaitTimeout = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownCompareSVCnt)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownCompareSVCNRRange)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownWaitTimeout)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBoxWaitPosFix
            // 
            this.checkBoxWaitPosFix.AutoSize = true;
            this.checkBoxWaitPosFix.Location = new System.Drawing.Point(12, 33);
            this.checkBoxWaitPosFix.Name = "checkBoxWaitPosFix";
            this.checkBoxWaitPosFix.Size = new System.Drawing.Size(115, 17);
            this.checkBoxWaitPosFix.TabIndex = 0;
            this.checkBoxWaitPosFix.Text = "Wait for position fix";
            this.checkBoxWaitPosFix.UseVisualStyleBackColor = true;
            // 
            // checkBoxCompareCNR
            // 
            this.checkBoxCompareCNR.AutoSize = true;
            this.checkBoxCompareCNR.Location = new System.Drawing.Point(12, 73);
            this.checkBoxCompareCNR.Name = "checkBoxCompareCNR";
            this.checkBoxCompareCNR.Size = new System.Drawing.Size(111, 17);
            this.checkBoxCompareCNR.TabIndex = 1;
            this.checkBoxCompareCNR.Text = "Compare SV CNR";
            this.checkBoxCompareCNR.UseVisualStyleBackColor = true;
            // 
            // numericUpDownCompareSVCnt
            // 
            this.numericUpDownCompareSVCnt.Location = new System.Drawing.Point(163, 100);
            this.numericUpDownCompareSVCnt.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numericUpDownCompareSVCnt.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownCompareSVCnt.Name = "numericUpDownCompareSVCnt";
            this.numericUpDownCompareSVCnt.Size = new System.Drawing.Size(63, 20);
            this.numericUpDownCompareSVCnt.TabIndex = 2;
            this.numericUpDownCompareSVCnt.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // numericUpDownCompareSVCNRRange
            // 
            this.numericUpDownCompareSVCNRRange.Location = new System.Drawing.Point(163, 126);
            this.numericUpDownCompareSVCNRRange.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericUpDownCompareSVCNRRange.Name = "numericUpDownCompareSVCNRRange";
            this.numericUpDownCompareSVCNRRange.Size = new System.Drawing.Size(63, 20);
            this.numericUpDownCompareSVCNRRange.TabIndex = 3;
            this.numericUpDownCompareSVCNRRange.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // labelCompareSVCnt
            // 
            this.labelCompareSVCnt.AutoSize = true;
            this.labelCompareSVCnt.Location = new System.Drawing.Point(26, 102);
            this.labelCompareSVCnt.Name = "labelCompareSVCnt";
            this.labelCompareSVCnt.Size = new System.Drawing.Size(88, 13);
            this.labelCompareSVCnt.TabIndex = 4;
            this.labelCompareSVCnt.Text = "Compare SV Cnt:";
            // 
            // labelCompareSVCNRRange
            // 
            this.labelCompareSVCNRRange.AutoSize = true;
            this.labelCompareSVCNRRange.Location = new System.Drawing.Point(26, 128);
            this.labelCompareSVCNRRange.Name = "labelCompareSVCNRRange";
            this.labelCompareSVCNRRange.Size = new System.Drawing.Size(114, 13);
            this.labelCompareSVCNRRange.TabIndex = 5;
            this.labelCompareSVCNRRange.Text = "Acceptable CNR error:";
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(86, 229);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 6;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(167, 229);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // numericUpDownWaitTimeout
            // 
            this.numericUpDownWaitTimeout.Location = new System.Drawing.Point(122, 165);
            this.numericUpDownWaitTimeout.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.numericUpDownWaitTimeout.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numericUpDownWaitTimeout.Name = "numericUpDownWaitTimeout";
            this.numericUpDownWaitTimeout.Size = new System.Drawing.Size(67, 20);
            this.numericUpDownWaitTimeout.TabIndex = 8;
            this.numericUpDownWaitTimeout.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            // 
            // labelWaitTimeout
            // 
            this.labelWaitTimeout.AutoSize = true;
            this.labelWaitTimeout.Location = new System.Drawing.Point(12, 167);
            this.labelWaitTimeout.Name = "labelWaitTimeout";
            this.labelWaitTimeout.Size = new System.Drawing.Size(95, 13);
            this.labelWaitTimeout.TabIndex = 9;
            this.labelWaitTimeout.Text = "Wait timeout: (sec)";
            // 
            // MultiMasterFwUpSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(254, 264);
            this.Controls.Add(this.labelWaitTimeout);
            this.Controls.Add(this.numericUpDownWaitTimeout);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.labelCompareSVCNRRange);
            this.Controls.Add(this.labelCompareSVCnt);
            this.Controls.Add(this.numericUpDownCompareSVCNRRange);
            this.Controls.Add(this.numericUpDownCompareSVCnt);
            this.Controls.Add(this.checkBoxCompareCNR);
            this.Controls.Add(this.checkBoxWaitPosFix);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "MultiMasterFwUpSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Settings";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownCompareSVCnt)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownCompareSVCNRRange)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownWaitTimeout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            mySettings.WaitPositionFix = checkBoxWaitPosFix.Checked;

            mySettings.CompareCNR_WithRef = checkBoxCompareCNR.Checked;

            mySettings.CompareCNR_MatchCnt = Convert.ToInt32(numericUpDownCompareSVCnt.Value);

            mySettings.CompareCNR_MaxDeviation_dBm = Convert.ToInt32(numericUpDownCompareSVCNRRange.Value);

            mySettings.timeoutSec = Convert.ToInt32(numericUpDownWaitTimeout.Value);

            // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;

        }

    }
}
