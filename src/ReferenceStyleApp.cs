/*
 * Builds a fixed-size, dark-themed WinForms window for choosing a game directory, inspecting it in
 * the background, and switching a setting on or off through the replaceable Inspector and Writer
 * delegates. When the window is shown, RefreshStatus runs: SetBusy locks the controls, Inspector
 * runs on the thread pool, and ApplyInspection recolors the status area and enables buttons based
 * on the result. Change runs Writer and then inspects again. A shared generation counter drops
 * stale results, Busy blocks overlapping operations, and writing/closeAfterWrite delay closing
 * until a write finishes. StyledButton and BorderPanel supply the flat disabled look and the
 * one-pixel outlines.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SpiteTrainer
{
    // Button that renders identically when disabled. WinForms draws a disabled
    // button with the system's gray 3D edge (a visible box fill and a shadowed,
    // gray label). Inactive command buttons here must look flat and light-on-dark,
    // so we take over painting whenever the button is disabled.
    public class StyledButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Only disabled buttons are custom-drawn; SetButton gives them PanelColor as
            // BackColor, so clearing with it leaves a flat fill with no system edge.
            if (Enabled) { base.OnPaint(e); return; }
            e.Graphics.Clear(BackColor);
            // SetButton sets BorderSize to 1 whenever a button is disabled, so every disabled
            // button gets this outline; only an enabled primary button has 0.
            if (FlatAppearance.BorderSize > 0)
            {
                using (var pen = new Pen(FlatAppearance.BorderColor))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
            // NoPrefix makes an ampersand in the text print literally instead of underlining the
            // next character.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                ForeColor, TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Panel whose normal background is overlaid with a one-pixel outline; PanelAt replaces the
    /// default outline color with the form's BorderColor.
    /// </summary>
    public class BorderPanel : Panel
    {
        public Color BorderColor = Color.FromArgb(42, 55, 69);

        public BorderPanel()
        {
            // UserPaint sends all drawing through OnPaint, and double buffering keeps the outline
            // from flickering when the panel redraws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer,
                     true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base call paints the background first, so the outline drawn next stays on top.
            base.OnPaint(e);
            using (var pen = new Pen(BorderColor))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    public class ReferenceStyleForm : Form
    {
        public readonly TextBox PathBox;
        public readonly Label MainStatus, DetailStatus, FooterStatus, CopyrightLabel;
        public readonly Panel StatusStripe;
        public readonly Button EnableButton, DisableButton, RefreshButton, BrowseButton;
        public readonly PictureBox GamePicture;
        /// <summary>
        /// Null until the first inspection is applied, and set back to null whenever the path text
        /// is edited while idle.
        /// </summary>
        public Inspection CurrentState;
        /// <summary>
        /// Set by SetBusy and cleared only by ApplyInspection; RefreshStatus and Change return at
        /// once while it is true.
        /// </summary>
        public bool Busy { get; private set; }
        /// <summary>
        /// Incremented when an operation starts, when the path is edited, and when the form closes;
        /// each async operation keeps its own copy and drops its result if the counter has moved
        /// on.
        /// </summary>
        int generation;
        /// <summary>
        /// Both delegates run on a thread-pool thread through Task.Run, so a replacement must not
        /// touch controls.
        /// </summary>
        public Func<string, Inspection> Inspector = Backend.Inspect;
        public Action<string, bool> Writer = Backend.SetEnabled;
        public event EventHandler InspectionCompleted;
        /// <summary>
        /// writing is true only while Writer runs; closeAfterWrite records a close request made
        /// during that time.
        /// </summary>
        bool writing, closeAfterWrite;
        public static readonly Color BackgroundColor = Color.FromArgb(14, 20, 26);
        public static readonly Color PanelColor = Color.FromArgb(27, 34, 40);
        public static readonly Color InputColor = Color.FromArgb(17, 24, 30);
        public static readonly Color TextColor = Color.FromArgb(244, 247, 250);
        public static readonly Color MutedColor = Color.FromArgb(157, 174, 189);
        public static readonly Color AccentColor = Color.FromArgb(30, 159, 241);
        public static readonly Color AccentHover = Color.FromArgb(47, 174, 248);
        public static readonly Color BorderColor = Color.FromArgb(82, 94, 104);
        public static readonly Color BadgeColor = Color.FromArgb(20, 51, 70);
        public static readonly Color GreenColor = Color.FromArgb(77, 220, 132);
        public static readonly Color RedColor = Color.FromArgb(255, 86, 78);
        public static readonly Color DisabledText = Color.FromArgb(83, 94, 104);
        public static readonly Color DarkHover = Color.FromArgb(35, 45, 53);

        public ReferenceStyleForm() : this(@"D:\Steam\steamapps\common\SPITE") {}

        public ReferenceStyleForm(string directory)
        {
            // Layout stays suspended while controls are added, and ResumeLayout(false) at the end
            // resumes it without forcing an immediate layout pass.
            SuspendLayout();
            // With scaling off, the hard-coded pixel positions below stay exact regardless of the
            // system font or DPI.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);
            BackColor = BackgroundColor;
            ForeColor = TextColor;
            Text = "SPITE · 全 CG 修改器";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 488);
            // Size here is the outer window size, frame included, after ClientSize was set; making
            // minimum and maximum equal to it locks the window size.
            MinimumSize = Size;
            MaximumSize = Size;

            var topLine = new Panel { Name = "TopLine", Dock = DockStyle.Top,
                Size = new Size(780, 3), BackColor = AccentColor };
            Controls.Add(topLine);

            // The window icon comes from the running executable, and GamePicture shows the same
            // icon as a bitmap.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            GamePicture = new PictureBox
            {
                Name = "GameIcon", Location = new Point(34, 37),
                Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom,
                Image = Icon.ToBitmap()
            };
            Controls.Add(GamePicture);

            var title = LabelAt("Title", "SPITE", 105, 46, 460, 40, 16F, true, "Microsoft YaHei UI");
            title.TextAlign = ContentAlignment.BottomLeft;
            Controls.Add(title);

            var badge = LabelAt("BuildBadge", "STEAM BUILD 24894626", 584, 37, 158, 30, 8.5F, true, "Segoe UI");
            badge.BackColor = BadgeColor; badge.ForeColor = Color.FromArgb(15, 177, 255);
            badge.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(badge);

            var directoryPanel = PanelAt("DirectoryPanel", 34, 103, 708, 92, PanelColor);
            Controls.Add(directoryPanel);
            directoryPanel.Controls.Add(LabelAt("DirectoryLabel", "游戏目录", 19, 12, 120, 22, 9F));
            var inputBorder = PanelAt("InputBorder", 19, 44, 566, 25, InputColor);
            directoryPanel.Controls.Add(inputBorder);
            // The borderless text box sits 3 px inside the 566x25 InputBorder panel, so the
            // panel's outline serves as the input's border.
            PathBox = new TextBox { Name = "DirectoryInput", AutoSize = false,
                Location = new Point(3, 3), Size = new Size(558, 19),
                Font = new Font("Segoe UI", 9F), BorderStyle = BorderStyle.None,
                BackColor = InputColor, ForeColor = TextColor, Text = directory };
            inputBorder.Controls.Add(PathBox);
            BrowseButton = ButtonAt("BrowseButton", "浏览目录", 599, 41, 89, 33, false);
            directoryPanel.Controls.Add(BrowseButton);

            var statusPanel = PanelAt("StatusPanel", 34, 210, 708, 101, PanelColor);
            Controls.Add(statusPanel);
            // Colored strip along the left edge of the status panel; SetBusy and ApplyInspection
            // recolor it.
            StatusStripe = new Panel { Name = "StatusStripe", Location = new Point(0, 0),
                Size = new Size(5, 101), BackColor = AccentColor };
            statusPanel.Controls.Add(StatusStripe);
            statusPanel.Controls.Add(LabelAt("StatusLabel", "当前状态", 24, 13, 120, 20, 8.5F));
            MainStatus = LabelAt("MainStatus", "正在检查游戏文件…", 24, 35, 660, 28, 12F, true, "Microsoft YaHei UI");
            statusPanel.Controls.Add(MainStatus);
            DetailStatus = LabelAt("DetailStatus", "正在读取版本与解锁状态…", 24, 69, 660, 21, 8.5F);
            DetailStatus.ForeColor = MutedColor;
            statusPanel.Controls.Add(DetailStatus);

            EnableButton = ButtonAt("EnableButton", "一键开启 CG + Scene", 34, 333, 260, 60, true);
            Controls.Add(EnableButton);
            DisableButton = ButtonAt("DisableButton", "一键关闭 CG + Scene", 309, 333, 260, 60, false);
            Controls.Add(DisableButton);
            RefreshButton = ButtonAt("RefreshButton", "刷新状态", 584, 333, 158, 60, false);
            RefreshButton.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            Controls.Add(RefreshButton);

            var footer = LabelAt("FooterInfo", "Steam AppID 4242290 · Electron 42.3.2 · SPITE 1.7.0", 38, 426, 490, 22, 8.5F);
            footer.ForeColor = MutedColor;
            footer.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(footer);
            FooterStatus = LabelAt("FooterStatus", "● 检查中", 620, 426, 116, 22, 8.5F, true, "Segoe UI");
            FooterStatus.ForeColor = MutedColor;
            FooterStatus.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(FooterStatus);
            CopyrightLabel = LabelAt("Copyright",
                "Copyright © 2026 drametor.org. All rights reserved.",
                304, 459, 442, 18, 8F, false, "Segoe UI");
            CopyrightLabel.ForeColor = MutedColor;
            CopyrightLabel.BackColor = Color.Transparent;
            CopyrightLabel.TextAlign = ContentAlignment.MiddleRight;
            CopyrightLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CopyrightLabel.UseMnemonic = false;
            CopyrightLabel.TabStop = false;
            Controls.Add(CopyrightLabel);

            // Buttons start disabled -- nothing is known about the game yet.
            SetButtons(false, false, false);

            // The refresh is posted with BeginInvoke, so the first inspection starts after the
            // Shown handler returns; clearing the active control and selection leaves the path
            // text unhighlighted.
            Shown += delegate
            {
                ActiveControl = null;
                PathBox.SelectionLength = 0;
                BeginInvoke(new Action(RefreshStatus));
            };
            PathBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress keeps Enter from being processed further by the text box once
                // it has triggered a refresh.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; RefreshStatus(); }
            };
            PathBox.TextChanged += delegate
            {
                // An edit made while idle invalidates the known state by bumping generation and
                // clearing CurrentState, and leaves only Refresh and Browse usable until the next
                // inspection.
                if (Busy) return;
                generation++;
                CurrentState = null;
                SetButtons(false, false, true);
            };
            BrowseButton.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog
                {
                    Description = "选择游戏目录", SelectedPath = PathBox.Text,
                    ShowNewFolderButton = false})
                {
                    // A cancelled dialog leaves the path and state untouched. On OK, assigning
                    // Text fires TextChanged first, then a fresh inspection starts.
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        PathBox.Text = dialog.SelectedPath;
                        RefreshStatus();
                    }
                }
            };
            RefreshButton.Click += delegate { RefreshStatus(); };
            EnableButton.Click += delegate { Change(true); };
            DisableButton.Click += delegate { Change(false); };
            // Any pending await then sees a changed generation and returns without touching
            // controls.
            FormClosed += delegate { generation++; };  // discard in-flight results
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing is refused while Writer runs; Change calls Close itself once the write
                // ends and skips the follow-up inspection.
                if (writing) { e.Cancel = true; closeAfterWrite = true; }
            };
            ResumeLayout(false);
        }

        Label LabelAt(string name, string text, int x, int y, int w, int h,
            float size, bool bold = false, string face = "Microsoft YaHei UI")
        {
            // AutoSize is off so the fixed bounds hold, and UseMnemonic is off so an ampersand
            // prints literally.
            return new Label { Name = name, Text = text, Location = new Point(x, y),
                Size = new Size(w, h),
                Font = new Font(face, size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = TextColor, AutoSize = false, UseMnemonic = false };
        }

        BorderPanel PanelAt(string name, int x, int y, int w, int h, Color back)
        {
            // Every panel gets the form's BorderColor for its outline, replacing BorderPanel's own
            // default.
            return new BorderPanel { Name = name, Location = new Point(x, y),
                Size = new Size(w, h), BackColor = back, BorderColor = BorderColor };
        }

        // StyledButton paints itself whenever disabled: WinForms' disabled look
        // is a system-colored 3D edge with shadowed gray text, which reads as a
        // blank gray box on this dark form.
        Button ButtonAt(string name, string text, int x, int y, int w, int h, bool primary)
        {
            var b = new StyledButton { Name = name, Text = text, Location = new Point(x, y),
                Size = new Size(w, h), Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand, TabStop = true };
            SetButton(b, primary, true);
            return b;
        }

        /// <summary>
        /// Colors a button for its role and state. An enabled primary button gets AccentColor, dark
        /// text and no border. Any disabled button gets PanelColor, DisabledText and a 1 px border,
        /// and its hover and pressed colors equal its background, so hovering shows no change.
        /// </summary>
        public static void SetButton(Button b, bool primary, bool enabled)
        {
            b.Enabled = enabled;
            b.BackColor = primary && enabled ? AccentColor : PanelColor;
            b.ForeColor = enabled ? (primary ? Color.FromArgb(3, 16, 25) : TextColor) : DisabledText;
            b.FlatAppearance.BorderSize = primary && enabled ? 0 : 1;
            b.FlatAppearance.BorderColor = BorderColor;
            b.FlatAppearance.MouseOverBackColor = b.FlatAppearance.MouseDownBackColor = enabled
                ? (primary ? AccentHover : DarkHover) : PanelColor;
            b.Cursor = enabled ? Cursors.Hand : Cursors.Default;
        }

        void SetButtons(bool enable, bool disable, bool refresh)
        {
            // Browse and the path box follow the refresh flag, so the directory can only change
            // while refreshing is allowed.
            SetButton(EnableButton, true, enable);
            SetButton(DisableButton, false, disable);
            SetButton(RefreshButton, false, refresh);
            SetButton(BrowseButton, false, refresh);
            PathBox.Enabled = refresh;
        }

        /// <summary>
        /// Runs on the UI thread. Enable is offered only when the result is Valid, not Enabled and
        /// not Running, and Disable only when it is Valid, Enabled and not Running; refresh is
        /// always re-enabled. For example, Valid=true, Enabled=true, Running=false gives a green
        /// stripe and text with Disable, Refresh and Browse usable.
        /// </summary>
        public void ApplyInspection(Inspection s)
        {
            CurrentState = s;
            Busy = false;
            StatusStripe.BackColor = s.Valid ? (s.Enabled ? GreenColor : AccentColor) : RedColor;
            MainStatus.Text = s.Message;
            MainStatus.ForeColor = s.Valid ? (s.Enabled ? GreenColor : TextColor) : RedColor;
            DetailStatus.Text = s.Detail;
            FooterStatus.Text = s.Valid ? "● 版本匹配" : "● 检查异常";
            FooterStatus.ForeColor = s.Valid ? (s.Enabled ? GreenColor : MutedColor) : RedColor;
            SetButtons(s.Valid && !s.Enabled && !s.Running, s.Valid && s.Enabled && !s.Running, true);
            // Copying the handler to a local before the null check means an unsubscribe between
            // the check and the call cannot cause a null call.
            var handler = InspectionCompleted;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the status area to a neutral busy look and disables every button and the path box
        /// until ApplyInspection runs.
        /// </summary>
        public void SetBusy(string text)
        {
            Busy = true;
            MainStatus.Text = text; MainStatus.ForeColor = TextColor;
            StatusStripe.BackColor = AccentColor;
            DetailStatus.Text = "正在读取版本与解锁状态…";
            FooterStatus.Text = "● 处理中"; FooterStatus.ForeColor = MutedColor;
            SetButtons(false, false, false);
        }

        /// <summary>
        /// async void, so any exception from Inspector is caught and turned into Inspection.Error,
        /// and nothing escapes to the message loop.
        /// </summary>
        public async void RefreshStatus()
        {
            if (Busy) return;// a read or write is already in flight
            generation++;
            int g = generation;
            // The path is read before the await, so later edits cannot change which directory this
            // inspection reads.
            string directory = PathBox.Text;
            SetBusy("正在检查游戏文件…");
            Inspection s;
            try
            {
                s = await Task.Run(() => Inspector(directory));
            }
            catch (Exception ex) { s = Inspection.Error(ex.Message); }
            // The continuation resumes on the UI thread through the WinForms synchronization
            // context, so controls can be updated here.
            if (IsDisposed || g != generation) return;// closed, or superseded
            ApplyInspection(s);
        }

        /// <summary>
        /// Runs Writer, then always inspects the same directory again, so the display reflects the
        /// files even after a failed write; a write error is shown only after that state is
        /// applied.
        /// </summary>
        public async void Change(bool enabled)
        {
            if (Busy) return;// no queued action behind the current one
            generation++;
            int g = generation;
            string directory = PathBox.Text,
                   error = null;
            SetBusy(enabled ? "正在开启 CG + Scene…" : "正在关闭 CG + Scene…");
            writing = true;
            try
            {
                await Task.Run(() => Writer(directory, enabled));
            }
            catch (Exception ex) { error = ex.Message; }
            writing = false;
            // Close now goes through because writing is false, and FormClosed bumps generation.
            if (closeAfterWrite) { Close(); return; }
            Inspection s;
            try
            {
                s = await Task.Run(() => Inspector(directory));
            }
            catch (Exception ex) { s = Inspection.Error(ex.Message); }
            if (IsDisposed || g != generation) return;// closed, or superseded
            ApplyInspection(s);
            if (error != null)
                MessageBox.Show(this, error, "操作失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }

    static class Program
    {
        /// <summary>
        /// WinForms and the folder browser dialog require a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A first command-line argument replaces the default directory.
            Application.Run(new ReferenceStyleForm(
                args.Length > 0 ? args[0] : @"D:\Steam\steamapps\common\SPITE"));
        }
    }
}
