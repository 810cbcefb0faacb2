using System.Linq;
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
}
