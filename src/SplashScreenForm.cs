/*
 * Shows a fixed-size, borderless, always-on-top startup window with branding, a status line and a
 * progress bar. The constructor builds every control once. Only the status label and progress bar
 * are kept as fields, because they are the only parts that change later. Callers on any thread
 * push updates through UpdateProgress, which moves onto the form's UI thread before it touches
 * those controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

/// <summary>
/// A borderless, custom branded splash screen loaded before the main window.
/// </summary>
public sealed class SplashScreenForm : Form
{
    private readonly Label statusLabel;
    private readonly ProgressBar progressBar;

    public SplashScreenForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(640, 340);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;

        // Prefers an app.ico in the current working directory and otherwise uses the icon embedded
        // in the running executable. Any exception from either path is swallowed, so an unreadable
        // icon does not stop the splash from showing.
        try
        {
            // Set icon dynamically
            if (System.IO.File.Exists("app.ico"))
            {
                Icon = new Icon("app.ico");
            }
            else
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
        }
        catch { /* Safe catch */ }

        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Navy,
            Padding = new Padding(28, 22, 28, 22)
        };

        // Width and Height in this handler belong to the form, not the panel. They match only
        // because the panel fills a borderless form. The orange 4-pixel band is drawn after the
        // border, so it covers the top border line.
        panel.Paint += (s, e) =>
        {
            using var borderPen = new Pen(Theme.Border, 1);
            e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);

            // Top banner accent border
            using var topBrush = new SolidBrush(Theme.Orange);
            e.Graphics.FillRectangle(topBrush, 0, 0, Width, 4);
        };

        var lblBrand = new Label
        {
            Text = "⚡ FennoRio.com",
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Theme.Turquoise,
            AutoSize = true,
            Location = new Point(28, 24)
        };

        var lblTitle = new Label
        {
            Text = "TCP Tweaker",
            Font = new Font("Segoe UI Semibold", 26F, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(28, 54)
        };

        var lblSubtitle = new Label
        {
            Text = "Native High-Performance TCP/IP & Network Latency Optimizer",
            Font = new Font("Segoe UI", 11F),
            ForeColor = Theme.SubtitleText,
            AutoSize = true,
            UseMnemonic = false,
            Location = new Point(30, 114)
        };

        var lblVersion = new Label
        {
            Text = "Version 2.5.1 • x64 Native",
            Font = new Font("Segoe UI", 10F),
            ForeColor = Theme.Border,
            AutoSize = true,
            Location = new Point(30, 150)
        };

        // AutoSize is off and the box is fixed at 580x28, so longer status messages later do not
        // resize the label or shift the layout.
        statusLabel = new Label
        {
            Text = "Initializing network subsystems...",
            Font = new Font("Segoe UI", 11F),
            ForeColor = Color.White,
            AutoSize = false,
            Size = new Size(580, 28),
            Location = new Point(28, 218)
        };

        progressBar = new ProgressBar
        {
            Location = new Point(28, 256),
            Size = new Size(584, 12),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100,
            Value = 10
        };

        var lblCopyright = new Label
        {
            Text = "© 2026 FennoRio.com. All rights reserved.",
            Font = Theme.BodyFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Location = new Point(28, 296)
        };

        panel.Controls.AddRange(new Control[] { lblBrand, lblTitle, lblSubtitle, lblVersion, statusLabel, progressBar, lblCopyright });
        Controls.Add(panel);
    }

    /// <summary>
    /// Updates progress bar value and status label text.
    /// </summary>
    public void UpdateProgress(int percentage, string status)
    {
        // From a worker thread, the method re-enters itself on the UI thread through a blocking
        // Invoke and then returns. The code below therefore always runs on the thread that owns
        // the controls.
        if (InvokeRequired)
        {
            Invoke(new Action(() => UpdateProgress(percentage, status)));
            return;
        }

        // Values outside 0 to 100 would make ProgressBar.Value throw, so they are skipped while
        // the text still updates. For example, UpdateProgress(150, "Loading") changes only the
        // label.
        if (percentage >= 0 && percentage <= 100)
        {
            progressBar.Value = percentage;
        }
        statusLabel.Text = status;
        // Pumps pending messages so the new text and bar repaint immediately, even while the
        // caller keeps the UI thread busy with startup work.
        Application.DoEvents(); // Ensure instant rendering
    }
}
