/*
 * Runs a findings scan on a background thread and hands the outcome back to the UI thread through
 * BeginInvoke. _chkBusy keeps a second scan from starting while one runs. _chkManual marks a user
 * request, so a successful startup scan raises a notification and a failed manual scan shows an
 * error entry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WinFwView {
    public partial class MainForm : Form {
        #region Check online
        void CheckOnline(bool startup) {
            // This is set before the busy check, so a manual request that arrives mid-scan makes
            // the running scan's result count as manual.
            _chkManual = !startup;
            if (_chkBusy) return;
            _chkBusy = true;
            Busy(true);
            if (!startup) _stState.Text = "Checking online...";
            new System.Threading.Thread(delegate() {
                List<Finding> f = null; string errMsg = null;
                try { f = BuildFindings(); } catch (Exception ex) { errMsg = ex.Message; }
                try {
                    BeginInvoke((Action)delegate() {
                        _chkBusy = false; Busy(false);
                        bool manual = _chkManual; _chkManual = false;
                        if (f != null) {
                             _chkList = f; NoteScanResult(f);
                             if (!manual) try { NotifyCheck(); } catch { }
                        } else if (manual) _chkList = new List<Finding>() {
                            new Finding(0, "Scan error", errMsg ?? "", "")
                        };
                        RefreshOverview();
                        if (_curView == "Check") ApplyCheckPage();
                    });
                }
                catch { _chkBusy = false; if (startup) Busy(false); }
            }) { IsBackground = true }.Start();
        }
        #endregion
    }
}
