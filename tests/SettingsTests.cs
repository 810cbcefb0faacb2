using System;
using System.Windows.Forms;
using MultiportFirmwareUpdate;
using Xunit;
using static TestSupport;

public class SettingsTests
{
    static void Enter(MultiMasterFwUpSettings dialog, bool wait, int count, int error, int timeout)
    {
        ((CheckBox)Get(dialog, "checkBoxWaitPosFix")).Checked = wait;
        ((NumericUpDown)Get(dialog, "numericUpDownCompareSVCnt")).Value = count;
        ((NumericUpDown)Get(dialog, "numericUpDownCompareSVCNRRange")).Value = error;
        ((NumericUpDown)Get(dialog, "numericUpDownWaitTimeout")).Value = timeout;
    }

    [Fact]
    public void DialogOkWritesTheSettingsThatTheNextStartLoadsAndCancelLeavesThem()
    {
        using (Main main = new Main())
        {
            WaitSetting setting = (WaitSetting)Get(main, "waitSetting");
            int timeout = setting.timeoutSec == 45 ? 46 : 45;

            using (MultiMasterFwUpSettings dialog = new MultiMasterFwUpSettings(setting))
            {
                Enter(dialog, true, 7, 9, 3000);
            }
            Assert.NotEqual(3000, setting.timeoutSec);

            using (MultiMasterFwUpSettings dialog = new MultiMasterFwUpSettings(setting))
            {
                Enter(dialog, true, 7, 9, timeout);
                Call(dialog, "buttonOK_Click", null, EventArgs.Empty);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
            Assert.True(setting.WaitPositionFix);
            Assert.Equal(7, setting.CompareCNR_MatchCnt);
            Assert.Equal(9, setting.CompareCNR_MaxDeviation_dBm);
            Assert.Equal(timeout, setting.timeoutSec);

            Call(main, "Main_FormClosed", null, null);
            using (Main next = new Main())
            {
                WaitSetting loaded = (WaitSetting)Get(next, "waitSetting");
                Assert.True(loaded.WaitPositionFix);
                Assert.Equal(7, loaded.CompareCNR_MatchCnt);
                Assert.Equal(9, loaded.CompareCNR_MaxDeviation_dBm);
                Assert.Equal(timeout, loaded.timeoutSec);
            }

            // The defaults go back for the user who runs the tests.
            setting.WaitPositionFix = false;
            setting.CompareCNR_MatchCnt = 2;
            setting.CompareCNR_MaxDeviation_dBm = 2;
            setting.timeoutSec = 60;
            Call(main, "Main_FormClosed", null, null);
        }
    }
}
