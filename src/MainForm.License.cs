using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WinFwView
{
    // The window's per-user settings (HKCU, RegStr/RegSet) for the classes beside it: the bug form
    // and the problem reports.
    internal static class MainFormReg
    {
        public static string Get(string name, string def) { return MainForm.RegStr(name, def); }
        public static void Set(string name, string value) { MainForm.RegSet(name, value); }
    }

    public partial class MainForm
    {
        Form _changePlan;              // the open Change plan dialog
        bool licenseNotice;            // the licence dialog shows NoticeText once instead of the state
        string _notice = "";

        // a notice about the licence (what a purchase or trial step did) - shown once at the top of the licence dialog
        string NoticeText
        {
            get { return _notice; }
            set { _notice = value ?? ""; licenseNotice = true; }
        }

        void Inform(string text)
        {
            MessageBox.Show(this, text, "Quametix", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        string ShortDanger
        {
            get { return "Not licensed - without a valid license Quametix stops protecting this computer: no automatic bans, no profile lock."; }
        }

        // the key was not accepted: say plainly what running without a licence means
        void DangerText(string key)
        {
            MessageBox.Show(this, "The Quametix license server did not accept the key " + (key ?? "").Trim() + ".\n\n" + ShortDanger +
                "\n\nCheck the key (Help > License), or buy / start a trial there.", "Quametix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // after a trial started: a licence is bound to the fingerprint - when this computer's fingerprint is not the one
        // recorded before, the statistics (when shared) tell the server so, without any address or name
        void AuditFingerprintChange()
        {
            try
            {
                string was = EngineSettings.Text("LicenseFingerprint", "");
                if (was == License.Fingerprint) return;
                EngineSettings.SetText("LicenseFingerprint", License.Fingerprint);
                if (was.Length > 0)
                    AiRelayClient.Call(new Dictionary<string, object> { { "cmd", "stats" }, { "fingerprint_changed", 1 } }, 30, false);
            }
            catch { }
        }
    }
}
