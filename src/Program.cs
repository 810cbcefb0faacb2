/*
 * Defines the persisted user-scoped options for the multiport firmware update, plus WaitSetting,
 * the plain record that the settings dialog edits. Each property reads and writes the
 * ApplicationSettingsBase indexer under a key equal to its own name. Until a value is saved, its
 * DefaultSettingValue string is converted to the property's type.
 */
using System.Collections;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO.Ports;
using System.Configuration;

internal class MultiFirmwareUpdateSetting : ApplicationSettingsBase
{
    [UserScopedSetting()]
    [DefaultSettingValue("115200")]
    public int FirmwareBaudrate
    {
        get
        {
            // The key must match the property name. The indexer returns object, so the cast
            // unboxes the stored int.
            return ((int)(this["FirmwareBaudrate"]));
        }
        set
        {
            this["FirmwareBaudrate"] = value;
        }
    }

    [UserScopedSetting()]
    [DefaultSettingValue("False")]
    public bool VerifyWaitPositionFix 
    {
        get
        {
            return ((bool)(this["VerifyWaitPositionFix"]));
        }
        set
        {
            this["VerifyWaitPositionFix"] = value;
        }

    }

    [UserScopedSetting()]
    [DefaultSettingValue("False")]
    public bool VerifyCompareWithReferenceDev
    {
        get
        {
            return ((bool)(this["VerifyCompareWithReferenceDev"]));
        }
        set
        {
            this["VerifyCompareWithReferenceDev"] = value;
        }
    }

    /// <summary>
    /// The defaults here and below, 2, 2 and 60, fall inside the dialog's spin-box ranges of 1–20,
    /// 0–10 and 2–3600.
    /// </summary>
    [UserScopedSetting()]
    [DefaultSettingValue("2")]
    public int VerifyRefDevSVCnt
    {
        get
        {
            return ((int)(this["VerifyRefDevSVCnt"]));
        }
        set
        {
            this["VerifyRefDevSVCnt"] = value;
        }
    }

    [UserScopedSetting()]
    [DefaultSettingValue("2")]
    public int VerifyRefMaxCNRError
    {
        get
        {
            return ((int)(this["VerifyRefMaxCNRError"]));
        }
        set
        {
            this["VerifyRefMaxCNRError"] = value;
        }
    }

    [UserScopedSetting()]
    [DefaultSettingValue("60")]
    public int VerifyTimeoutSec
    {
        get
        {
            return ((int)(this["VerifyTimeoutSec"]));
        }
        set
        {
            this["VerifyTimeoutSec"] = value;
        }
    }

}

public class WaitSetting
{
    public bool WaitPositionFix;
    public bool CompareCNR_WithRef;
    /// <summary>
    /// The settings dialog neither reads nor writes this list, so it keeps whatever the caller put
    /// there.
    /// </summary>
    public ArrayList CompareCNR_RefDevSVList;
    public int CompareCNR_MatchCnt;
    public int CompareCNR_MaxDeviation_dBm;
    public int timeoutSec;
}
