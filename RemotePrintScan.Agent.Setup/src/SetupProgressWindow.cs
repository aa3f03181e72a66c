using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using RemotePrintScan.Agent.Core;

internal static class NativeClipboard
{

    private const uint UnicodeText = 13;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint format);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint memory);

    public static string? TryGetText()
    {
        // OpenClipboard fails while another window holds the clipboard. Ten tries with a 100 ms
        // pause give it about one second before returning null.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (!OpenClipboard(IntPtr.Zero)) { Thread.Sleep(100); continue; }
            try
            {
                // Null means the clipboard holds no Unicode text.
                var data = GetClipboardData(UnicodeText);
                if (data == IntPtr.Zero) return null;
                var pointer = GlobalLock(data);
                if (pointer == IntPtr.Zero) return null;
                // The string is copied up to the terminating null before GlobalUnlock runs, so it
                // stays valid after the unlock.
                try { return Marshal.PtrToStringUni(pointer); }
                finally { GlobalUnlock(data); }
            }
            finally { CloseClipboard(); }
        }
        return null;
    }
}

internal sealed class SetupProgressWindow : IDisposable
{
    private readonly Thread thread;
    private readonly bool updateMode;
    private Form? form;
    private Label? titleLabel;
    private Label? statusLabel;
    private ProgressBar? progressBar;
    private Button? closeButton;
    private Panel? contentPanel;
    private string? completionUrl;
    private volatile bool disposing;
    private readonly ManualResetEventSlim ready = new(false);
    private readonly ManualResetEventSlim closed = new(false);

    /// <summary>
    /// Windows Forms needs an STA thread with its own message loop. The thread is a background
    /// thread, so an open window does not keep the process alive.
    /// </summary>
    private SetupProgressWindow(bool updateMode)
    {
        this.updateMode = updateMode;
        thread = new Thread(Run) { IsBackground = true, Name = "RemotePrintScan setup window" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The wait is capped at five seconds. If the window is not ready by then, Invoke drops any
        // calls made before form is set.
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    public static SetupProgressWindow Start(bool updateMode) => new(updateMode);

    private void Run()
    {
        var window = new Form
        {
            Text = "Установка RemotePrintScan Agent",
            ClientSize = new Size(680, 470),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ShowIcon = true,
            BackColor = Color.FromArgb(244, 247, 251),
            Font = new Font("Segoe UI", 10f)
        };
        form = window;
        try { window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 88,
            BackColor = Color.FromArgb(19, 32, 56)
        };
        var logo = new PictureBox
        {
            Location = new Point(28, 21),
            Size = new Size(46, 46),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        try { logo.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath)?.ToBitmap(); }
        catch { }
        var productLabel = new Label
        {
            AutoSize = false,
            Location = new Point(88, 18),
            Size = new Size(550, 30),
            Text = "RemotePrintScan",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 17f, FontStyle.Bold)
        };
        var taglineLabel = new Label
        {
            AutoSize = false,
            Location = new Point(90, 51),
            Size = new Size(540, 20),
            Text = "Безопасная удалённая печать и сканирование",
            ForeColor = Color.FromArgb(177, 196, 225),
            Font = new Font("Segoe UI", 9f)
        };
        header.Controls.AddRange(new Control[] { logo, productLabel, taglineLabel });

        var content = new Panel
        {
            Location = new Point(28, 112),
            Size = new Size(624, 326),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        contentPanel = content;
        var title = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = Color.FromArgb(19, 32, 56),
            Location = new Point(28, 30),
            Size = new Size(568, 42),
            Text = updateMode ? "Обновление RemotePrintScan Agent" : "Установка RemotePrintScan Agent"
        };
        titleLabel = title;
        var status = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(82, 101, 132),
            Location = new Point(30, 91),
            Size = new Size(562, 54),
            Text = "Подготовка..."
        };
        statusLabel = status;
        var progress = new ProgressBar
        {
            Location = new Point(30, 165),
            Size = new Size(562, 12),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25
        };
        progressBar = progress;
        var button = new Button
        {
            Location = new Point(422, 242),
            Size = new Size(170, 46),
            Text = "Закрыть",
            Visible = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 106, 245),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        closeButton = button;
        button.FlatAppearance.BorderSize = 0;
        // Finish clears completionUrl, so after an update the button only closes the window. After
        // CompleteInstallation it opens the panel URL through the shell first. A failed launch
        // still closes the window.
        button.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(completionUrl))
            {
                try { Process.Start(new ProcessStartInfo(completionUrl) { UseShellExecute = true }); }
                catch { }
            }
            window.Close();
        };
        // The window cannot be closed while the button is hidden, which is the case during the
        // whole setup run, unless Dispose closes it.
        window.FormClosing += (_, eventArgs) =>
        {
            var currentButton = closeButton;
            if (!disposing && currentButton != null && !currentButton.Visible)
            {
                eventArgs.Cancel = true;
            }
        };

        content.Controls.AddRange(new Control[] { title, status, progress, button });
        window.Controls.AddRange(new Control[] { content, header });
        // Ready once the window is shown and its loop runs: from then on Invoke marshals every
        // update to this thread.
        window.Shown += (_, _) => ready.Set();
        Application.Run(window);
        // Application.Run returns only after the window closes. That releases WaitForClose.
        closed.Set();
    }

    public void SetVersion(string version)
    {
        Invoke(() =>
        {
            if (titleLabel != null) titleLabel.Text = "Установка версии " + version;
        });
    }

    public void Report(string message)
    {
        Invoke(() =>
        {
            if (statusLabel != null) statusLabel.Text = message;
        });
    }

    public void Complete(string message) => Finish(message, false);

    public void Fail(string message) => Finish(message, true);

    /// <summary>
    /// Replaces the progress view with a summary of the computer and its devices. The button opens
    /// panelUrl when clicked.
    /// </summary>
    public void CompleteInstallation(string computerName, IReadOnlyList<InstalledEquipmentSummary> equipment, string panelUrl, bool connected)
    {
        Invoke(() =>
        {
            // These fields are set only by Run. If any is missing, the window never finished
            // building and there is nothing to update.
            if (contentPanel == null || titleLabel == null || statusLabel == null || progressBar == null || closeButton == null)
            {
                return;
            }

            titleLabel.Text = connected ? "RemotePrintScan готов к работе" : "RemotePrintScan установлен";
            titleLabel.Location = new Point(28, 22);
            statusLabel.Visible = false;
            progressBar.Visible = false;
            completionUrl = panelUrl;

            var computerLabel = new Label
            {
                AutoSize = false,
                Location = new Point(30, 78),
                Size = new Size(562, 28),
                Text = "Компьютер: " + computerName,
                ForeColor = Color.FromArgb(19, 32, 56),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            var foundLabel = new Label
            {
                AutoSize = false,
                Location = new Point(30, 115),
                Size = new Size(562, 24),
                Text = "Найдено:",
                ForeColor = Color.FromArgb(82, 101, 132)
            };
            var equipmentList = new FlowLayoutPanel
            {
                Location = new Point(30, 145),
                Size = new Size(562, 98),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                // Two rows fill the list; the hint below them takes the place of a third.
                AutoScroll = equipment.Count > (connected ? 2 : 1),
                BackColor = Color.White
            };

            if (equipment.Count == 0)
            {
                equipmentList.Controls.Add(new Label
                {
                    AutoSize = false,
                    Size = new Size(536, 50),
                    Text = "Устройства пока не обнаружены. Проверьте подключение и драйверы.",
                    ForeColor = Color.FromArgb(82, 101, 132),
                    TextAlign = ContentAlignment.MiddleLeft
                });
            }
            else
            {
                foreach (var item in equipment)
                {
                    equipmentList.Controls.Add(CreateEquipmentRow(item));
                }
            }

            if (!connected)
            {
                equipmentList.Controls.Add(new Label
                {
                    AutoSize = false,
                    Size = new Size(536, 28),
                    Text = "Откройте веб-панель, чтобы подключить компьютер.",
                    ForeColor = Color.FromArgb(82, 101, 132),
                    TextAlign = ContentAlignment.MiddleLeft
                });
            }

            closeButton.Text = "Открыть RemotePrintScan";
            closeButton.Location = new Point(330, 252);
            closeButton.Size = new Size(262, 48);
            closeButton.Visible = true;
            contentPanel.Controls.AddRange(new Control[] { computerLabel, foundLabel, equipmentList });
            // Mono shows the scroll bar of a list added to a window already on screen only after
            // a layout pass.
            equipmentList.PerformLayout();
        });
    }

    /// <summary>
    /// At 536 px, a row leaves 26 px of the 562 px list free for a vertical scrollbar. Long names
    /// are cut with an ellipsis.
    /// </summary>
    private static Control CreateEquipmentRow(InstalledEquipmentSummary equipment)
    {
        var row = new Panel
        {
            Size = new Size(536, 46),
            BackColor = Color.FromArgb(247, 250, 255),
            Margin = new Padding(0, 0, 0, 4)
        };
        var icon = new PictureBox
        {
            Location = new Point(6, 3),
            Size = new Size(54, 40),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = EquipmentIconLoader.Get(equipment)
        };
        var text = new Label
        {
            AutoSize = false,
            Location = new Point(68, 0),
            Size = new Size(458, 46),
            Text = equipment.Name + " — " + equipment.Description,
            ForeColor = Color.FromArgb(19, 32, 56),
            Font = new Font("Segoe UI", 10f, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        row.Controls.AddRange(new Control[] { icon, text });
        return row;
    }

    public void WaitForClose()
    {
        // Waits with no timeout. If the window never started, closed is never set and this call
        // does not return.
        closed.Wait();
    }

    private void Finish(string message, bool failed)
    {
        Invoke(() =>
        {
            completionUrl = null;
            if (statusLabel != null) statusLabel.Text = message;
            if (progressBar != null)
            {
                // Value has no visible effect in Marquee style, so the style is switched to Blocks
                // before the final 0 or 100 is shown.
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = failed ? 0 : 100;
            }
            if (titleLabel != null)
            {
                titleLabel.Text = failed ? "Не удалось запустить обновление" : "Обновление запущено";
            }
            if (closeButton != null) closeButton.Visible = true;
        });
    }

    /// <summary>
    /// Marshals UI updates to the window thread. BeginInvoke does not wait, so a caller may
    /// continue before the change is visible. Calls made before the form exists or after it is
    /// disposed are dropped.
    /// </summary>
    private void Invoke(Action action)
    {
        var window = form;
        if (window == null || window.IsDisposed) return;
        try
        {
            if (window.InvokeRequired) window.BeginInvoke(action);
            else action();
        }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        var window = form;
        if (window != null && !window.IsDisposed)
        {
            // FormClosing lets this close through even while the button is hidden.
            disposing = true;
            try { window.BeginInvoke(new Action(window.Close)); }
            catch (InvalidOperationException) { }
        }
        // The wait is bounded at three seconds so that disposal finishes even if the window thread
        // is still running.
        thread.Join(TimeSpan.FromSeconds(3));
        ready.Dispose();
        closed.Dispose();
    }
}
