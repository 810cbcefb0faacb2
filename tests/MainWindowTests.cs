using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiportFirmwareUpdate;
using Xunit;
using static TestSupport;

public class MainWindowTests
{
    [Fact]
    public void MainWindowShowsOnePortPanelBelowTheFileRow()
    {
        using (Main main = new Main())
        {
            UpdateControlPanel panel = Assert.Single(main.Controls.OfType<UpdateControlPanel>());
            Assert.True(panel.Top > ((TextBox)Get(main, "textBoxFilePath")).Bottom);
            Assert.Contains((Button)Get(panel, "buttonStop"), panel.Controls.OfType<Button>());
            Assert.Equal("AGN900 FW download utility V1.0", main.Text);
        }
    }

    [Fact]
    public void PortProbeGivesUpOnAPortThatFallsSilentAfterOtherText()
    {
        using (StandIn nobody = new StandIn())
        using (UpdateControlPanel panel = new UpdateControlPanel(0))
        using (SerialPort port = new SerialPort(nobody.Port, 115200))
        {
            port.Open();
            using (FileStream device = new FileStream(Path.Combine(Path.GetDirectoryName(nobody.Port), "device"), FileMode.Open, FileAccess.Write))
            {
                device.Write(new byte[] { (byte)'B', (byte)'O', (byte)'O', (byte)'T', 13, 10 }, 0, 6);
            }
            Task<bool> probe = Task.Run(() => panel.GetNmeaString(port, 2000));
            Assert.True(probe.Wait(5000), "the probe still waits");
            Assert.False(probe.Result);
        }
    }
}
