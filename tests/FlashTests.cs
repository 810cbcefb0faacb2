using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiportFirmwareUpdate;
using Xunit;
using static TestSupport;

public class FlashTests
{
    const string Loader = "S00600004844521B\r\nS1130000285F245F2212226A000424290008237C2A\r\nS9030000FC\r\n";

    /// <summary>
    /// Loads the file, points the first panel at the port, presses Start all and runs the window
    /// until the panel is back at its start state; whileRunning runs once the progress moves.
    /// </summary>
    internal static string Flash(Main main, string file, string port, Action<UpdateControlPanel> whileRunning = null)
    {
        object[] args = { file, null };
        Assert.True((bool)Call(main, "ImportFirmwareFile", args));
        UpdateControlPanel panel = ((UpdateControlPanel[])Get(main, "ControlPanelList"))[0];
        ComboBox ports = (ComboBox)Get(panel, "comboBoxPort");
        ports.Items.Add(port);
        ports.SelectedItem = port;
        Button start = (Button)Get(panel, "buttonStart");
        main.Show();

        Call(main, "buttonStartAll_Click", null, EventArgs.Empty);
        Assert.False(start.Enabled);
        if (whileRunning != null)
        {
            PumpUntil(() => ((ProgressBar)Get(panel, "progressBarStatus")).Value > 0, 30000);
            whileRunning(panel);
        }
        PumpUntil(() => start.Enabled, 60000);
        Assert.Equal("開始", start.Text);
        return ((Label)Get(panel, "labelStatus")).Text;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void MasterAndPatchFilesFlashThroughTheStandIn(byte type)
    {
        byte[] image = Image(5000);
        using (StandIn receiver = new StandIn("--fix", "1"))
        using (Main main = new Main())
        {
            string file = WriteCyfp(TempFolder(), type, type == 0 ? Loader : null, image);
            Assert.Equal("Completed", Flash(main, file, receiver.Port));
            Assert.Equal(image, File.ReadAllBytes(receiver.Output));
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void GarbledPacketIsSentAgainAfterNak(byte type)
    {
        byte[] image = Image(3000);
        using (StandIn receiver = new StandIn("--garble"))
        using (Main main = new Main())
        {
            string file = WriteCyfp(TempFolder(), type, type == 0 ? Loader : null, image);
            Assert.Equal("Completed", Flash(main, file, receiver.Port));
            Assert.Equal(image, File.ReadAllBytes(receiver.Output));
        }
    }

    [Fact]
    public void StopEndsTheTransferWithAnError()
    {
        using (StandIn receiver = new StandIn("--fix", "1"))
        using (Main main = new Main())
        {
            string file = WriteCyfp(TempFolder(), 0, Loader, Image(400 * 1024));
            string message = Flash(main, file, receiver.Port, panel => ((Button)Get(panel, "buttonStop")).PerformClick());
            Assert.StartsWith("Error", message);
            Assert.False(File.Exists(receiver.Output));
        }
    }

    [Fact]
    public void NoAnswerEndsInARedErrorThatTheSummaryLists()
    {
        using (StandIn nobody = new StandIn())
        using (Main main = new Main())
        {
            string message = Flash(main, WriteCyfp(TempFolder(), 1, null, Image(100)), nobody.Port);
            Assert.StartsWith("Error", message);
            UpdateControlPanel panel = ((UpdateControlPanel[])Get(main, "ControlPanelList"))[0];
            Assert.Equal(Color.Red, ((Label)Get(panel, "labelStatusColor")).ForeColor);
            Assert.Contains(message, ((TextBox)Get(main, "textBoxSummary")).Text);
        }
    }

    [Fact]
    public void FifoReaderWaitingOnAnEmptyBufferGetsTheEndOfTheStream()
    {
        FIFOStream fifo = new FIFOStream(16, DevConfigs.ReceiverBrand.AGN900);
        Task<int> read = Task.Run(() => fifo.ReadByte());
        Thread.Sleep(100);
        fifo.EndWrite();
        Assert.True(read.Wait(2000), "ReadByte still waits");
        Assert.Equal(-1, read.Result);
    }

    [Fact]
    public void FifoTextWithNoLineEndThatFillsTheBufferIsReadAsALine()
    {
        // 15 bytes in 16, as full as the workers' LowBuffer handler fills it.
        FIFOStream fifo = new FIFOStream(16, DevConfigs.ReceiverBrand.AGN900);
        byte[] text = Encoding.ASCII.GetBytes("$GPTXT,01,01,02");
        fifo.Write(text, 0, text.Length);
        fifo.ReadTimeout = 500;
        Assert.Equal(text, fifo.ReadLine());
        Assert.Equal(0, fifo.Count);
    }
}
