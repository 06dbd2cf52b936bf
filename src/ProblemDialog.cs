/*
 * A modal dialog asks the user whether to send a bug report. It shows the title, a short excerpt
 * of the error text, and a link that opens the full text in a second modal window. The Send button
 * returns DialogResult.Yes and Don't send returns No, and Always exposes the "send automatically"
 * checkbox to the caller.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView
{
    internal sealed class ProblemDialog : Form
    {
        private readonly CheckBox _always;

        public bool Always { get { return _always.Checked; } }

        public ProblemDialog(string title, string details)
        {
            _always = new CheckBox { Text = "Always send problem reports automatically", AutoSize = true };
            Text = "Quametix - Something went wrong";
            ClientSize = new Size(520, 232);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);
            // The dialog starts topmost so it comes in front when it opens. The Shown handler then
            // clears TopMost so the dialog does not stay above other windows.
            TopMost = true;

            var icon = new PictureBox { Left = 14, Top = 14, Width = 32, Height = 32, Image = SystemIcons.Warning.ToBitmap() };
            Controls.Add(icon);

            Controls.Add(new Label
            {
                Left = 56, Top = 12, Width = 452, Height = 40,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), Text = title, UseMnemonic = false
            });

            // The excerpt is the first three non-blank lines, cut to 300 characters with "..."
            // added. Null details give an empty excerpt.
            var firstLines = (details ?? "").Replace("\r\n", "\n").Split('\n')
                .Where(l => l.Trim().Length > 0).Take(3).ToArray();
            string small = string.Join("\n", firstLines);
            if (small.Length > 300) small = small.Substring(0, 300) + "...";
            Controls.Add(new Label
            {
                Left = 56, Top = 54, Width = 452, Height = 62,
                ForeColor = Color.DimGray, Text = small, UseMnemonic = false
            });

            Controls.Add(new Label
            {
                Left = 56, Top = 118, Width = 452, Height = 34, UseMnemonic = false,
                Text = "Send a bug report to the Quametix team? It contains the exact error and diagnostics, so it can be fixed - you see everything before it is sent."
            });

            var detailsLink = new LinkLabel { Left = 56, Top = 154, AutoSize = true, Text = "Show the full error" };
            detailsLink.LinkClicked += delegate
            {
                var d = new Form
                {
                    Text = "The full error", Width = 760, Height = 520,
                    StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false
                };
                try
                {
                    d.Controls.Add(new TextBox
                    {
                        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                        ScrollBars = ScrollBars.Both, WordWrap = false,
                        Font = new Font("Consolas", 9f), BackColor = Color.White,
                        Text = (details ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
                    });
                    d.ShowDialog(this);
                }
                finally { d.Dispose(); }
            };
            Controls.Add(detailsLink);

            _always.Left = 14; _always.Top = 196;
            Controls.Add(_always);

            var send = new Button { Text = "Send bug report", Width = 120, Height = 30, Left = 284, Top = 190, DialogResult = DialogResult.Yes };
            var dont = new Button { Text = "Don't send", Width = 100, Height = 30, Left = 410, Top = 190, DialogResult = DialogResult.No };
            Controls.Add(send);
            Controls.Add(dont);
            // Enter triggers "Send bug report" (Yes), and Escape or closing the window triggers
            // "Don't send" (No).
            AcceptButton = send;
            CancelButton = dont;

            Shown += delegate { TopMost = false; Activate(); };
        }
    }
}
