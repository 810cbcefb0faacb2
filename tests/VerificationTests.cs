using System;
using System.Windows.Forms;
using MultiportFirmwareUpdate;
using Xunit;
using static TestSupport;

public class VerificationTests
{
    const string Satellites = "3:42,6:38,11:35,14:40";

    /// <summary>
    /// Changes the form's own waitSetting object, reached by reflection, so Main sees these values
    /// without any other call.
    /// </summary>
    static WaitSetting Setting(Main main, bool fix, bool cnr)
    {
        WaitSetting setting = (WaitSetting)Get(main, "waitSetting");
        setting.WaitPositionFix = fix;
        setting.CompareCNR_WithRef = cnr;
        setting.CompareCNR_MatchCnt = 3;
        setting.CompareCNR_MaxDeviation_dBm = 2;
        setting.timeoutSec = 3;
        return setting;
    }

    [Theory]
    [InlineData("1", "Completed")]
    [InlineData("0", "Error: no position fix")]
    public void WaitForFixPassesOnlyWithAFix(string fix, string expected)
    {
        using (StandIn receiver = new StandIn("--fix", fix, "--sv", Satellites))
        using (Main main = new Main())
        {
            Setting(main, true, false);
            Assert.Equal(expected, FlashTests.Flash(main, WriteCyfp(TempFolder(), 1, null, Image(100)), receiver.Port));
        }
    }

    /// <summary>
    /// Against Satellites, the first row differs by 2, 2, 2 and 7, the second by 3 on each
    /// satellite.
    /// </summary>
    [Theory]
    [InlineData("3:40,6:40,11:37,14:47", "Completed")]
    [InlineData("3:39,6:41,11:32,14:43", "Error: SNR differs from the reference receiver")]
    public void SnrsAreComparedWithTheConnectedReferenceReceiver(string satellites, string expected)
    {
        using (StandIn reference = new StandIn("--sv", Satellites))
        using (StandIn receiver = new StandIn("--sv", satellites))
        using (Main main = new Main())
        {
            Setting(main, false, true);
            main.Show();
            ComboBox devices = (ComboBox)Get(main, "comboBoxRefDevice");
            devices.Items.Add(reference.Port);
            devices.SelectedItem = reference.Port;
            Call(main, "buttonConnectRefDev_Click", null, EventArgs.Empty);
            // Flashing waits until the reference shows 4 SV, one per entry in Satellites.
            PumpUntil(() => ((Label)Get(main, "labelRefDevStatus")).Text == "4 SV", 5000);

            Assert.Equal(expected, FlashTests.Flash(main, WriteCyfp(TempFolder(), 1, null, Image(100)), receiver.Port));
            Call(main, "buttonConnectRefDev_Click", null, EventArgs.Empty);
        }
    }
}
