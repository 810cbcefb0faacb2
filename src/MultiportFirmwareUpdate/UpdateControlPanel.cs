/*
 * Builds one row of the update screen: a port list, a hidden baud-rate list, a status label, a
 * coloured status dot, a progress bar and a start/pause button. While the layout is built, each
 * serial port is opened at 115200 and probed with GetNmeaString, and the first port that answers
 * is listed and selected. A click reads the button's caption to decide what the click means,
 * changes the caption, and reports a ButtonState to ButtonClickedDelegate along with the panel's
 * ID. The host then pushes results back through State, Message, StatusColor and Progress.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Diagnostics;

namespace MultiportFirmwareUpdate
{
    public partial class UpdateControlPanel : Panel
    {
        private int PanelID;

        /// <summary>
        /// These captions also act as the panel's state: the click handler compares the button's
        /// Text against them. So they must be assigned before any click is handled.
        /// </summary>
        private string StrStart = null;
        private string StrPause = null;
        private string StrResume = null;
        private string StrStop = null;

        public delegate void ButtonClicked(int ID, ButtonState state);
        public ButtonClicked ButtonClickedDelegate = null;

        public enum ButtonState
        {
            ControlStart = 0,
            ControlPause = 1,
            ControlResume = 2,
            ControlStop = 3
        }

        /// <summary>
        /// The constructor can block while the ports are probed. A port that stays silent adds
        /// about one second, and a port that sends data adds up to two.
        /// </summary>
        public UpdateControlPanel(int ID)
        {
            bool initialized = false;
            try
            {
                InitializeComponent();
                this.PanelID = ID;
                this.comboBoxBaudrate.SelectedItem = "115200";
                StrStart = "開始";
                StrPause = "一時停止";
                StrResume = "再開";
                StrStop = "Stop";
                this.buttonStart.Text = StrStart;
                initialized = true;
            }
            finally
            {
                // If InitializeComponent or a later step throws, the partly built control is
                // disposed before the exception propagates.
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        public int ID
        {
            set
            {
                this.PanelID = value;
                this.labelPort.Text = "Port " + value;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected, for example when no probed port answered.
        /// </summary>
        public string Port
        {
            get
            {
                if (this.comboBoxPort.SelectedItem == null)
                {
                    return null;
                }
                return this.comboBoxPort.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected. Otherwise it parses the chosen string, such as
        /// "115200", into 115200.
        /// </summary>
        public int Baudrate
        {
            get
            {
                if (this.comboBoxBaudrate.SelectedItem == null)
                {
                    return 0;
                }
                return Convert.ToInt32(this.comboBoxBaudrate.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// Only ControlStart re-enables the selectors and restores the start caption. ControlPause
        /// locks the selectors and the button. ControlResume throws. ControlStop leaves only the
        /// button enabled.
        /// </summary>
        public ButtonState State
        {
            set
            {
                this.buttonStart.Enabled = true;
                if (value == ButtonState.ControlStart)
                {
                    this.comboBoxPort.Enabled = true;
                    this.comboBoxBaudrate.Enabled = true;
                    this.progressBarStatus.Enabled = true;
                    this.buttonStart.Text = StrStart;
                }
                else if (value == ButtonState.ControlPause)
                {
                    this.comboBoxPort.Enabled = false;
                    this.comboBoxBaudrate.Enabled = false;
                    this.buttonStart.Enabled = false;
                }
                else if (value == ButtonState.ControlResume)
                {
                    throw new Exception();
                }
            }
        }


        /// <summary>
        /// The value must not be null, because StartsWith is called on it. Text beginning with
        /// "Error" is shown in red, and all other text in black.
        /// </summary>
        public string Message
        {
            set
            {
                this.labelStatus.Text = value;
                if (value.StartsWith("Error"))
                {
                    this.labelStatus.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    this.labelStatus.ForeColor = System.Drawing.Color.Black;
                }
            }
        }

        public System.Drawing.Color StatusColor
        {
            set
            {
                this.labelStatusColor.ForeColor = value;
            }
        }

        /// <summary>
        /// Takes a fraction scaled by Maximum: with Maximum 100, a value of 0.42 sets the bar to
        /// 42. A fraction outside 0 to 1 gives a Value that ProgressBar rejects with an exception.
        /// </summary>
        public double Progress
        {
            set
            {
                this.progressBarStatus.Value = (int)(value * this.progressBarStatus.Maximum);
            }
        }

        /// <summary>
        /// This is a busy-polling loop. If no byte arrives within 1000 ms, it gives up. Once bytes
        /// start arriving, it keeps reading until the three-byte marker is found or Timeout
        /// expires. A Timeout of 0 lifts the overall limit but not the one-second silence check.
        /// </summary>
        public bool GetNmeaString(SerialPort Port, long Timeout)
        {
            byte[] Buffer = new byte[8192];
            bool receiving = false;
            int ptr = 0;
            int i;

            Stopwatch t = Stopwatch.StartNew();
            while (Timeout == 0 || t.ElapsedMilliseconds < Timeout)
            {
                if (!receiving)
                {
                    if (Port.BytesToRead == 0)
                    {
                        if (t.ElapsedMilliseconds > 1000)
                        {
                            break;
                        }
                        continue;
                    }
                    else
                    {
                        receiving = true;
                    }
                }

                // Read waits for bytes however long the port stays silent, so it is only called
                // when some are there and the time limit above still ends the loop.
                if (Port.BytesToRead == 0)
                {
                    continue;
                }

                ptr += Port.Read(Buffer, ptr, Buffer.Length - ptr);
                // Reads of five bytes or fewer just accumulate. For example, a read of 4 bytes
                // leaves ptr at 4, and a later read of 10 bytes makes ptr 14, so the scan covers i
                // from 0 to 11.
                if (ptr > 5)
                {
                    for (i = 0; i + 2 < ptr; i++)
                    {
                        if (Buffer[i + 0] == 0x24 &&
                            Buffer[i + 1] == 0x47 &&
                            Buffer[i + 2] == 0x50)
                        {
                            return true;
                        }
                    }
                    // Bytes that held no marker are discarded, so ptr never nears the 8192-byte
                    // capacity.
                    ptr = 0;
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless the button shows the start caption, so repeated calls during an
        /// update are ignored. The button is passed as the sender because the handler casts the
        /// sender to Button and reads its Text.
        /// </summary>
        public void TriggerStart()
        {
            if (this.buttonStart.Text == StrStart)
            {
                buttonStart_Click(this.buttonStart, null);
            }
        }

        /// <summary>
        /// Notifies the host and restores the start caption. Re-enabling the selectors is left to
        /// the State setter.
        /// </summary>
        public void TriggerStop()
        {
            if (ButtonClickedDelegate != null)
            {
                ButtonClickedDelegate(this.PanelID, ButtonState.ControlStop);
            }
            this.buttonStart.Text = StrStart;
        }


        /// <summary>
        /// The list is rebuilt from all port names each time it opens, without probing them. The
        /// first entry then replaces any earlier selection.
        /// </summary>
        private void comboBoxPort_DropDown(object sender, EventArgs e)
        {
            ((ComboBox)sender).SuspendLayout();
            ((ComboBox)sender).Items.Clear();

            string[] all = SerialPort.GetPortNames();

            foreach (string com in all)
            {
                ((ComboBox)sender).Items.Add(com);
            }
            if (((ComboBox)sender).Items.Count != 0)
            {
                ((ComboBox)sender).SelectedIndex = 0;
            }
            ((ComboBox)sender).ResumeLayout();
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            Button button = (Button)sender;

            // A successful start locks the controls and keeps the start caption. The caption moves
            // only on the pause and resume paths.
            if (button.Text == StrStart)
            {
                if (this.comboBoxPort.SelectedItem == null)
                {
                    this.labelStatus.Text = "ポートが選択されていません";
                }
                else
                {
                    this.comboBoxPort.Enabled = false;
                    this.comboBoxBaudrate.Enabled = false;
                    this.buttonStart.Enabled = false;

                    if (ButtonClickedDelegate != null)
                    {
                        ButtonClickedDelegate(this.PanelID, ButtonState.ControlStart);
                    }
                }
            }
            else if (button.Text == StrPause)
            {
                // Pause  
                if (ButtonClickedDelegate != null)
                {
                    ButtonClickedDelegate(this.PanelID, ButtonState.ControlPause);
                }
                this.buttonStart.Text = StrResume;
            }
            else if(button.Text == StrResume)
            {
                // Resume   
                if (ButtonClickedDelegate != null)
                {
                    ButtonClickedDelegate(this.PanelID, ButtonState.ControlResume);
                }
                this.buttonStart.Text = StrPause;
            }
            else
            {
                // Any caption that is not start, pause or resume is handled as a stop.
                TriggerStop();
            }
        }


        private void DisposeComponents()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// The finally block ensures the base control is disposed even if disposing the components
        /// throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(disposing);
        }
    }
}
