/*
 * Builds a Windows Forms tray console that shows a server's service, database, backup and version
 * state and offers actions from a button row, a "more" menu and the tray icon's menu. The
 * constructor creates every control and stores it in the readonly fields, so the rendering methods
 * can write straight into those labels and cards. A status dictionary goes through Render. A
 * failed call goes through RenderDiagnostic, which shows a reason text. In read-only mode
 * RefreshPublicStatus reads a status file instead. The recovery window and all its fields exist
 * only when OfflineControlsAvailable returns true, and SetBusy and PositionBottomRight run only
 * after every control is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal sealed partial class ServerConsole : Form
{
    /// <summary>
    /// Also selects the subtitle and forms part of the shutdown event's name, so consoles started
    /// with different modes use separate events.
    /// </summary>
    private readonly string mode;
    private readonly bool preview;
    private readonly bool readOnly;
    /// <summary>
    /// Set to null at the start of each public refresh, so null always means the last read of the
    /// status file failed.
    /// </summary>
    private PublicStatus lastPublicStatus;
    private readonly NotifyIcon tray;
    private readonly Label service;
    private readonly Label database;
    private readonly Label backup;
    private readonly Label version;
    private readonly Label invoiceProtection;
    private readonly Label feedback;
    private readonly Label recoveryFeedback;
    private readonly Panel statusCard;
    private readonly Panel backupCard;
    private readonly FlowLayoutPanel actions;
    private readonly Timer timer;
    private readonly Timer shutdownTimer;
    private readonly Timer updateTimer;
    /// <summary>
    /// A named, manual-reset event, so another process that opens the same name can set it, and it
    /// stays set until reset.
    /// </summary>
    private readonly EventWaitHandle shutdown;
    private bool busy;
    private bool quitting;
    private bool updatePending;
    private bool positioning;
    private string updateRequest;
    private DateTime handoffAt;
    private readonly ToolStripMenuItem updateNow;
    private readonly ToolStripMenuItem menuStatus;
    private readonly ToolStripMenuItem menuRestart;
    private readonly ToolStripMenuItem menuRestore;
    private readonly ContextMenuStrip moreMenu;
    private readonly LinkLabel moreAction;
    private readonly Button backupAction;
    private readonly Button checkUpdatesAction;
    private readonly Form recoveryWindow;
    private readonly TableLayoutPanel reviewPanel;
    private readonly TableLayoutPanel offlinePanel;
    private readonly TextBox recoveryDisplay;
    private readonly TextBox restoreArchive;
    private readonly TextBox restoreCode;
    private readonly TextBox restoreConfirmation;
    private readonly Button recoveryExport;
    private readonly Button snapshotInspect;
    private readonly Button snapshotStage;
    private readonly Button vaultChallenge;
    private readonly Button vaultConfirm;
    private readonly TableLayoutPanel vaultPanel;
    private readonly TableLayoutPanel vaultCodesPanel;
    private readonly TableLayoutPanel emergencyPanel;
    private readonly Label vaultStatus;
    private readonly Label restoreIntroduction;
    private readonly TableLayoutPanel movePanel;
    private readonly Button moveRequest;
    private readonly Button moveAuthorize;
    private readonly Button moveRedeem;
    private readonly Label moveStatus;
    /// <summary>
    /// Ticks once a second into VaultExpired, which matches the seconds-scale vaultExpiresAt below.
    /// </summary>
    private readonly System.Windows.Forms.Timer vaultTimer;
    private readonly List<TextBox> vaultCodes = new List<TextBox>();
    private List<VaultGroup> vaultGroups;
    private string vaultChallengeSessionId;
    private string vaultSessionId;
    private long vaultExpiresAt;
    private readonly CheckBox restoreRelocate;
    private readonly CheckBox previousServerOffline;
    private readonly CheckBox providerResultsReviewed;
    private readonly CheckBox sourceReviewed;
    private readonly CheckBox pendingJobsReviewed;
    private readonly TextBox reviewConfirmation;
    private readonly Button reviewStart;
    private readonly Button reviewComplete;
    private readonly Label reviewStatus;
    private string restoreReviewId;
    private long restoreReviewRevision;
    private bool reviewChannelsPaused;
    private bool reviewCanStart;
    /// <summary>
    /// Static, so one capability probe is shared by every console instance in the process.
    /// </summary>
    private static bool nativeOfflineRestoreAvailable;
    private static bool nativeRecoveryVaultAvailable;
    private static bool nativeRecoveryMoveAvailable;
    private static bool nativePracticeRecoveryAvailable;
    private bool restoreNeedsReconciliation;
    private string snapshotFingerprint;
    private string lastUpdateText;
    private string lastUpdateState;
    private string notifiedUpdate;
    private string pending;
    private Button confirm, cancel, statusAction;
    /// <summary>
    /// One serializer, used to turn the JSON status file into nested string-keyed dictionaries.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    /// <summary>
    /// A single column at 100% width, docked to the top and auto-sized to grow and shrink, so
    /// stacked children fill the width and the panel's height follows its content. A null parent
    /// gives a detached panel.
    /// </summary>
    private static TableLayoutPanel Stack(Control parent, Padding padding)
    {
        TableLayoutPanel panel = new TableLayoutPanel();
        panel.Dock = DockStyle.Top;
        panel.AutoSize = true;
        panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panel.ColumnCount = 1;
        panel.Padding = padding;
        panel.Margin = new Padding(0);
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        if (parent != null) parent.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// The maximum size is 400 wide and 0 high, so AutoSize wraps long text onto more lines instead
    /// of widening the window. UseMnemonic is off, so an ampersand in status text shows literally.
    /// Each call creates a new Font.
    /// </summary>
    private static Label TextLabel(string text, Color color, float size, bool semibold = false)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = true;
        label.AutoEllipsis = false;
        label.UseMnemonic = false;
        label.MaximumSize = new Size(400, 0);
        label.Margin = new Padding(0, 0, 0, 4);
        label.ForeColor = color;
        label.BackColor = Color.Transparent;
        label.Font = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size);
        return label;
    }

    /// <summary>
    /// The 14-pixel top margin separates sections, and the 8-pixel bottom margin keeps the heading
    /// close to its content.
    /// </summary>
    private static void SectionLabel(Control parent, string text)
    {
        Label label = TextLabel(text, Muted, 8F, true);
        label.Margin = new Padding(0, 14, 0, 8);
        parent.Controls.Add(label);
    }

    /// <summary>
    /// Clamps the radius to at least 1 and at most half the shorter side, so opposite corner arcs
    /// never overlap. Example: a 100×30 rectangle with radius 20 gives min(20, 15) = 15, so the
    /// diameter is 30 and the short sides become full semicircles. The arcs run clockwise from the
    /// top-left corner.
    /// </summary>
    private static GraphicsPath RoundPath(Rectangle bounds, int radius)
    {
        GraphicsPath path = new GraphicsPath();
        radius = Math.Max(1, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
        int diameter = radius * 2;
        path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
        path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Walks up the ancestors and returns the first fully opaque back color, skipping transparent
    /// ones such as the labels' Color.Transparent. Returns white when no ancestor is opaque or the
    /// control has no parent.
    /// </summary>
    private static Color ParentSurface(Control control)
    {
        for (Control parent = control.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.BackColor.A == 255) return parent.BackColor;
        }
        return Color.White;
    }

    /// <summary>
    /// Unlike RoundPath, this does not clamp the radius, so callers must keep it at or below half
    /// the width and the height. The BrandMark bars are 8 wide with radius 3, giving a diameter of
    /// 6, which fits.
    /// </summary>
    private static void FillRoundRect(
        Graphics graphics, Brush brush, int x, int y, int width, int height, int radius)
    {
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(x, y, radius * 2, radius * 2, 180F, 90F);
            path.AddArc(x + width - radius * 2, y, radius * 2, radius * 2, 270F, 90F);
            path.AddArc(
                x + width - radius * 2, y + height - radius * 2, radius * 2, radius * 2, 0F, 90F);
            path.AddArc(
                x, y + height - radius * 2, radius * 2, radius * 2, 90F, 90F);
            path.CloseFigure();
            graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Draws in 64-unit coordinates and scales by 2 to fill the 128-pixel bitmap. The navy path
    /// traces rounded corners on three sides and a diagonal tail down to (4, 63) at the bottom
    /// left. Three bars of growing height follow, and they all end at y = 44 (31+13, 23+21, 15+29).
    /// The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap BrandMark()
    {
        Bitmap bitmap = new Bitmap(128, 128);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            graphics.ScaleTransform(2F, 2F);
            using (SolidBrush navy = new SolidBrush(Navy))
            using (GraphicsPath navyPath = new GraphicsPath())
            {
                navyPath.AddLine(14F, 5F, 50F, 5F);
                navyPath.AddArc(40F, 5F, 20F, 20F, 270F, 90F);
                navyPath.AddLine(60F, 15F, 60F, 42F);
                navyPath.AddArc(40F, 32F, 20F, 20F, 0F, 90F);
                navyPath.AddLine(50F, 52F, 22F, 52F);
                navyPath.AddLine(22F, 52F, 4F, 63F);
                navyPath.AddLine(4F, 63F, 4F, 15F);
                navyPath.AddArc(4F, 5F, 20F, 20F, 180F, 90F);
                navyPath.CloseFigure();
                graphics.FillPath(navy, navyPath);
            }

            using (SolidBrush lightGreen = new SolidBrush(
                    ColorTranslator.FromHtml("#88DDBA")))
            {
                FillRoundRect(graphics, lightGreen, 15, 31, 8, 13, 3);
            }

            using (SolidBrush green = new SolidBrush(
                ColorTranslator.FromHtml("#34D399")))
            {
                FillRoundRect(graphics, green, 28, 23, 8, 21, 3);
                FillRoundRect(graphics, green, 41, 15, 8, 29, 3);
            }
        }
        return bitmap;
    }

    /** Load the icon file shipped next to the executable. */
    private static Icon LoadBrandIcon()
    {
        // Three tiers are tried in order: the icon file beside the executable, then the
        // executable's own associated icon, then the generic system application icon. Any
        // exception moves on to the next tier.
        string bundled = Path.Combine(
                Application.StartupPath, "JALVILIA.Serververwaltung.ico");
        try
        {
            if (File.Exists(bundled)) return new Icon(bundled);
        }
        catch
        {
            // The executable's embedded icon remains a safe fallback.
        }

        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// The minimum width is at least 120 even when a smaller width is passed, and the minimum
    /// height is 44. The click handler calls the action delegate with no arguments, so any action
    /// method used here takes no parameters.
    /// </summary>
    private Button ActionButton(string text, Action action, int width = 124, bool primary = false)
    {
        ActionControl button = new ActionControl();
        button.Text = text;
        button.AccessibleName = text;
        button.Primary = primary;
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.MinimumSize = new Size(Math.Max(width, 120), 44);
        button.Margin = new Padding(0, 0, 8, 8);
        button.Padding = new Padding(12, 8, 12, 8);
        button.Font = new Font("Segoe UI Semibold", 9F);
        button.BackColor = Color.White;
        button.ForeColor = Navy;
        button.Cursor = Cursors.Hand;
        button.Click += (s, e) => action();
        return button;
    }

    /// <summary>
    /// Keeps read-only off for callers that pass only mode and preview.
    /// </summary>
    private ServerConsole(string selectedMode, bool isPreview) : this(selectedMode, isPreview, false) { }

    /// <summary>
    /// Builds the main window, the tray icon and the timers and, where the installed updater offers
    /// offline restore, the recovery window. Preview and read-only show no action that cannot run
    /// there.
    /// </summary>
    internal ServerConsole(string selectedMode, bool isPreview, bool isReadOnly)
    {
        mode = selectedMode;
        preview = isPreview;
        readOnly = isReadOnly;
        vaultGroups = new List<VaultGroup>();
        Text = "PraxisSMS Serververwaltung";
        Font = new Font("Segoe UI", 9F);
        BackColor = Surface;
        // Scales with the display DPI, so the pixel sizes used below are logical sizes.
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(460, 400);
        // Manual start position, because PositionBottomRight sets the location at the end of
        // construction.
        StartPosition = FormStartPosition.Manual;
        Icon = LoadBrandIcon();

        TableLayoutPanel layout = Stack(this, new Padding(20));
        // The window keeps its width and follows the height of its content.
        layout.SizeChanged += delegate { ClientSize = new Size(ClientSize.Width, layout.Height); };
        FlowLayoutPanel header = Row(layout);
        header.Controls.Add(new PictureBox
        {
            Image = BrandMark(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(40, 40),
            Margin = new Padding(0, 0, 12, 0)
        });
        Label title = TextLabel("PraxisSMS Server", Navy, 13F, true);
        title.Margin = new Padding(0, 8, 0, 0);
        header.Controls.Add(title);
        // Read-only takes priority over the mode. Otherwise only the exact string "production"
        // shows the production label, and any other mode shows the sandbox label.
        layout.Controls.Add(TextLabel(readOnly ? "Produktion · nur Status" : mode == "production"
            ? "Produktion" : "Sandbox", Muted, 9F));

        SectionLabel(layout, "SERVERSTATUS");
        statusCard = new StatusPanel { BackColor = Color.White };
        layout.Controls.Add(statusCard);
        TableLayoutPanel statusStack = Stack(statusCard, Padding.Empty);
        service = TextLabel("Status wird geladen …", Navy, 12F, true);
        database = TextLabel("", Muted, 9F);
        invoiceProtection = TextLabel("", Muted, 9F);
        version = TextLabel("", Muted, 9F);
        statusStack.Controls.AddRange(new Control[] { service, database, invoiceProtection, version });

        SectionLabel(layout, "SICHERUNG");
        backupCard = new StatusPanel { BackColor = Color.White };
        layout.Controls.Add(backupCard);
        backup = TextLabel("", Muted, 9F);
        Stack(backupCard, Padding.Empty).Controls.Add(backup);

        actions = Row(layout);
        actions.Margin = new Padding(0, 16, 0, 0);
        // Preview hides the whole action row, although its buttons are still created below.
        actions.Visible = !preview;
        statusAction = ActionButton("Status prüfen", RefreshStatus, 124, true);
        backupAction = ActionButton("Jetzt sichern", BackupAction);
        checkUpdatesAction = ActionButton("Updates prüfen", UpdateAction);
        confirm = ActionButton("Bestätigen", ConfirmPending, 124, true);
        cancel = ActionButton("Abbrechen", CancelPending);
        actions.Controls.Add(statusAction);
        // Read-only consoles leave out the backup and update buttons. The confirm and cancel
        // buttons are added in every mode.
        if (!readOnly) actions.Controls.AddRange(new Control[] { backupAction, checkUpdatesAction });
        actions.Controls.AddRange(new Control[] { confirm, cancel });

        menuStatus = new ToolStripMenuItem("Status prüfen", null, Status);
        updateNow = new ToolStripMenuItem("Jetzt aktualisieren", null, UpgradeAction);
        menuRestart = new ToolStripMenuItem("Dienst neu starten", null, RestartAction);
        menuRestore = new ToolStripMenuItem("Server wiederherstellen …", null, OpenRecoveryAction);
        moreMenu = new ContextMenuStrip();
        moreMenu.Items.AddRange(new ToolStripItem[] { menuStatus, updateNow, menuRestart, menuRestore });
        moreMenu.Opening += MoreOpening;
        // moreAction is created only outside preview and read-only, so in those modes it stays
        // null and any code touching it must check for null first.
        if (!preview && !readOnly)
        {
            moreAction = new LinkLabel
            {
                Text = "Weitere Aktionen", AccessibleName = "Weitere Aktionen", AutoSize = true,
                LinkColor = Navy, Margin = new Padding(0, 0, 0, 8)
            };
            moreAction.LinkClicked += ShowMoreMenu;
            layout.Controls.Add(moreAction);
        }
        feedback = TextLabel("", Muted, 9F);
        // Every change to the feedback text goes through MirrorFeedback.
        feedback.TextChanged += MirrorFeedback;
        layout.Controls.Add(feedback);

        ContextMenuStrip trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Öffnen", null, Open);
        trayMenu.Items.Add("Status prüfen", null, StatusClick);
        trayMenu.Items.Add("Beenden", null, Quit);
        // The tray icon reuses the window icon and stays invisible in preview.
        tray = new NotifyIcon
        {
            Icon = Icon, Text = "PraxisSMS Serververwaltung", ContextMenuStrip = trayMenu, Visible = !preview
        };
        tray.DoubleClick += DoubleOpen;
        tray.BalloonTipClicked += Activate;

        // Polling intervals are 30 seconds for status, 2 seconds for update progress and 1 second
        // for vault expiry. None of these three is started here.
        timer = new Timer { Interval = 30000 };
        timer.Tick += Due;
        updateTimer = new Timer { Interval = 2000 };
        updateTimer.Tick += UpdatePoll;
        vaultTimer = new Timer { Interval = 1000 };
        vaultTimer.Tick += VaultExpired;
        // The updater sets this event to close an idle console before it replaces the files.
        shutdown = new EventWaitHandle(false, EventResetMode.ManualReset,
            "Local\\JALVILIAServerConsole-" + mode + "-shutdown");
        // Polls the shutdown event once a second through ExternalClose. It runs only outside
        // preview, so a preview console never reacts to the event.
        shutdownTimer = new Timer { Interval = 1000 };
        shutdownTimer.Tick += ExternalClose;
        if (!preview) shutdownTimer.Start();
        // A disposed console neither polls nor keeps its tray icon and shutdown event.
        Disposed += delegate
        {
            foreach (Timer poll in new[] { timer, updateTimer, vaultTimer, shutdownTimer }) poll.Dispose();
            tray.Dispose();
            shutdown.Dispose();
        };
        // Closing the window goes through HideOnClose, and the work after loading runs in Loaded.
        FormClosing += HideOnClose;
        Load += Loaded;
        SizeChanged += WorkingArea;

        // When OfflineControlsAvailable returns false, recoveryWindow and every recovery control
        // field stay null, so handlers that touch them must check for null first.
        ProbeOfflineCapability();
        if (OfflineControlsAvailable())
        {
            // A separate scrollable window that does not appear in the taskbar. Its closing is
            // routed through RecoveryClosing, and resizing it goes through OfflineContentChanged.
            recoveryWindow = new Form
            {
                Text = "Server wiederherstellen", Icon = Icon, Font = Font, BackColor = Surface,
                AutoScaleMode = AutoScaleMode.Dpi, AutoScroll = true, ShowInTaskbar = false,
                Size = new Size(500, 680), StartPosition = FormStartPosition.CenterScreen
            };
            recoveryWindow.FormClosing += RecoveryClosing;
            recoveryWindow.Resize += OfflineContentChanged;
            offlinePanel = Stack(recoveryWindow, new Padding(20));
            offlinePanel.Controls.Add(TextLabel("Server wiederherstellen", Navy, 12F, true));
            restoreIntroduction = TextLabel("", Muted, 9F);
            offlinePanel.Controls.Add(restoreIntroduction);

            SectionLabel(offlinePanel, "RECOVERYCODE");
            // Read-only and hidden until a code is put into it. RecoveryDisplayChanged reacts to
            // each change of its text.
            recoveryDisplay = new TextBox
            {
                Dock = DockStyle.Top, ReadOnly = true, Visible = false, AccessibleName = "Recoverycode"
            };
            recoveryDisplay.TextChanged += RecoveryDisplayChanged;
            offlinePanel.Controls.Add(recoveryDisplay);
            recoveryExport = ActionButton("Exportieren …", ExportRecoveryCode);
            Row(offlinePanel).Controls.AddRange(new Control[]
                { ActionButton("Recoverycode anzeigen", RecoveryCode, 180), recoveryExport });

            SectionLabel(offlinePanel, "SERVERSICHERUNG");
            restoreArchive = LabeledTextBox(offlinePanel, "Serversicherung (*.t2smsfull)", false);
            restoreArchive.TextChanged += RestoreArchiveChanged;
            Row(offlinePanel).Controls.Add(ActionButton("Sicherung auswählen …", ChooseSnapshot, 180));
            // The emergency panel holds the code entry, so the whole group can be shown or hidden
            // as one block.
            emergencyPanel = Stack(offlinePanel, Padding.Empty);
            // secret is true here, so the typed recovery code is masked with the system password
            // character.
            restoreCode = LabeledTextBox(emergencyPanel, "Recoverycode, falls der lokale Schlüssel die Sicherung nicht öffnet", true);
            restoreCode.TextChanged += RestoreCodeChanged;
            restoreRelocate = ReviewCheck("Sicherung eines bisherigen Servers übernehmen (Serverumzug)");
            restoreRelocate.CheckedChanged += RestoreModeChanged;
            offlinePanel.Controls.Add(restoreRelocate);
            snapshotInspect = ActionButton("Sicherung prüfen", SnapshotInspect);
            Row(offlinePanel).Controls.Add(snapshotInspect);
            // The typed confirmation word is checked through RestoreOptionChanged, alongside the
            // review checkboxes below.
            restoreConfirmation = LabeledTextBox(offlinePanel, "Zum Wiederherstellen WIEDERHERSTELLEN eingeben", false);
            restoreConfirmation.TextChanged += RestoreOptionChanged;
            snapshotStage = ActionButton("Wiederherstellen", SnapshotRestore, 124, true);
            Row(offlinePanel).Controls.Add(snapshotStage);

            vaultPanel = Stack(offlinePanel, Padding.Empty);
            SectionLabel(vaultPanel, "PRAXIS BESTÄTIGEN");
            vaultStatus = TextLabel("Praxis bei Bedarf mit E-Mail-Codes bestätigen.", Muted, 9F);
            vaultPanel.Controls.Add(vaultStatus);
            vaultChallenge = ActionButton("E-Mail-Codes anfordern", VaultChallenge, 180);
            Row(vaultPanel).Controls.Add(vaultChallenge);
            // The per-code text boxes go into this panel, which stays hidden until codes are
            // requested.
            vaultCodesPanel = Stack(vaultPanel, Padding.Empty);
            vaultCodesPanel.Visible = false;
            vaultConfirm = ActionButton("Codes bestätigen", VaultConfirm, 124, true);
            Row(vaultPanel).Controls.Add(vaultConfirm);

            // Groups the three move steps, whose order the status text gives: request on the new
            // server, authorize on the previous one, then redeem on the new one.
            movePanel = Stack(offlinePanel, Padding.Empty);
            SectionLabel(movePanel, "SERVERUMZUG");
            moveStatus = TextLabel("Auf dem neuen Server anfragen, auf dem bisherigen freigeben, auf dem neuen einlesen.", Muted, 9F);
            moveStatus.TextChanged += MoveContentChanged;
            movePanel.Controls.Add(moveStatus);
            moveRequest = ActionButton("Umzug anfragen", MoveRequest);
            moveAuthorize = ActionButton("Umzug freigeben", MoveAuthorize);
            moveRedeem = ActionButton("Freigabe einlesen", MoveRedeem);
            Row(movePanel).Controls.AddRange(new Control[] { moveRequest, moveAuthorize, moveRedeem });

            reviewPanel = Stack(offlinePanel, Padding.Empty);
            SectionLabel(reviewPanel, "PRÜFUNG NACH DER WIEDERHERSTELLUNG");
            reviewStatus = TextLabel("", Muted, 9F);
            reviewPanel.Controls.Add(reviewStatus);
            reviewStart = ActionButton("Prüfung starten", ReviewStart);
            Row(reviewPanel).Controls.AddRange(new Control[] { ActionButton("Prüfstatus laden", ReviewState), reviewStart });
            previousServerOffline = ReviewCheck("Der bisherige Server ist ausgeschaltet und sendet nicht mehr.");
            providerResultsReviewed = ReviewCheck("Zustellergebnisse des SMS-Anbieters sind abgeglichen.");
            sourceReviewed = ReviewCheck("Herkunft und Stand der Sicherung sind geprüft.");
            pendingJobsReviewed = ReviewCheck("Offene Aufträge und Erinnerungen sind geprüft.");
            reviewPanel.Controls.AddRange(new Control[]
                { previousServerOffline, providerResultsReviewed, sourceReviewed, pendingJobsReviewed });
            // Three of the checkboxes share RestoreOptionChanged, but sourceReviewed has its own
            // handler, RestoreSourceChanged.
            previousServerOffline.CheckedChanged += RestoreOptionChanged;
            providerResultsReviewed.CheckedChanged += RestoreOptionChanged;
            sourceReviewed.CheckedChanged += RestoreSourceChanged;
            pendingJobsReviewed.CheckedChanged += RestoreOptionChanged;
            reviewConfirmation = LabeledTextBox(reviewPanel, "Zum Abschluss WIEDERHERSTELLUNG GEPRUEFT eingeben", false);
            reviewConfirmation.TextChanged += RestoreOptionChanged;
            reviewComplete = ActionButton("Prüfung abschließen", ReviewComplete, 160, true);
            Row(reviewPanel).Controls.Add(reviewComplete);

            recoveryFeedback = TextLabel("", Navy, 9F);
            recoveryFeedback.Visible = false;
            offlinePanel.Controls.Add(recoveryFeedback);
        }
        // Runs only after every control exists, because it sets the state of the buttons built
        // above.
        SetBusy(false);
        PositionBottomRight();
    }

    /// <summary>
    /// WrapContents lets buttons move to the next line instead of widening the fixed-width window.
    /// The row adds itself to the parent before it returns.
    /// </summary>
    private static FlowLayoutPanel Row(Control parent)
    {
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0)
        };
        parent.Controls.Add(row);
        return row;
    }

    /// <summary>
    /// Adds the caption label first and the box second, so in a top-docked stack the caption sits
    /// above its box. The caption also becomes the box's accessible name.
    /// </summary>
    private static TextBox LabeledTextBox(Control parent, string label, bool secret)
    {
        parent.Controls.Add(TextLabel(label, Muted, 9F));
        TextBox box = new TextBox
        {
            Dock = DockStyle.Top, AccessibleName = label, UseSystemPasswordChar = secret,
            Margin = new Padding(0, 0, 0, 8)
        };
        parent.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// running needs both the service value "Running" and a true reachable flag. For example,
    /// "Running" with reachable false shows "Dienst nicht erreichbar" in the warning color. detail
    /// is null when the key is absent or is not a dictionary.
    /// </summary>
    private void Render(IDictionary<string, object> status)
    {
        IDictionary<string, object> detail = status.ContainsKey("detail")
            ? status["detail"] as IDictionary<string, object> : null;
        bool running = Value(status, "service") == "Running" && BoolValue(status, "reachable");
        service.Text = running ? "Dienst läuft" : Value(status, "service") == "Stopped"
            ? "Dienst gestoppt" : "Dienst nicht erreichbar";
        service.ForeColor = running ? Green : Warning;
        statusCard.BackColor = running ? Color.White : ColorTranslator.FromHtml("#FFF7E8");
        database.Text = BoolValue(detail, "database") ? "Datenbank verbunden" : "Datenbank nicht erreichbar";
        database.ForeColor = BoolValue(detail, "database") ? Muted : Warning;
        invoiceProtection.Visible = true;
        invoiceProtection.Text = BoolValue(detail, "backupAvailable")
            ? "Rechnungsdaten durch Sicherung geschützt" : "Keine Sicherung vorhanden · Rechnungsdaten ungeschützt";
        invoiceProtection.ForeColor = BoolValue(detail, "backupAvailable") ? Muted : Warning;
        version.Text = "Server " + (Value(status, "version") ?? "unbekannt");
        // The backup counts as saved only when backupStatus is "success" and backupAt parses. A
        // success with an unparsable time shows "Noch keine Sicherung" in the warning color.
        // "failed" gets its own text.
        DateTimeOffset at = DateTimeOffset.MinValue;
        bool saved = Value(detail, "backupStatus") == "success" && DateTimeOffset.TryParse(
            Value(detail, "backupAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out at);
        backup.Text = saved ? "Letzte Sicherung: " + at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
            : Value(detail, "backupStatus") == "failed" ? "Letzte Sicherung fehlgeschlagen" : "Noch keine Sicherung";
        backup.ForeColor = saved ? Green : Warning;
        backupCard.BackColor = saved ? Mint : ColorTranslator.FromHtml("#FFF7E8");
        // The tray tooltip repeats the service line, so hovering over the tray icon shows the same
        // state as the window.
        tray.Text = "PraxisSMS · " + service.Text;
    }

    /// <summary>
    /// The reason text is written to both the feedback line and the database line. The invoice line
    /// is hidden because no detail is known.
    /// </summary>
    private void RenderDiagnostic(IDictionary<string, object> result)
    {
        service.Text = "Status nicht verfügbar";
        service.ForeColor = database.ForeColor = Warning;
        statusCard.BackColor = ColorTranslator.FromHtml("#FFF7E8");
        feedback.Text = database.Text = DiagnosticText(Value(result, "reason"));
        invoiceProtection.Visible = false;
        version.Text = "Server unbekannt";
        backup.Text = "Sicherungsstatus nicht verfügbar";
        backup.ForeColor = Warning;
    }

    /// <summary>
    /// Known reason codes map to fixed texts. Any other reason is shown in parentheses, so
    /// "timeout" gives "Aktion nicht abgeschlossen (timeout).". A null or empty reason ends the
    /// sentence with a bare period.
    /// </summary>
    private static string DiagnosticText(string reason)
    {
        switch (reason)
        {
            case "updater-missing": return "Updater nicht gefunden. Installation prüfen.";
            case "updater-output": return "Updater lieferte keine gültige Antwort.";
            case "updater-exit": return "Updater mit Fehler beendet.";
            case "service-stopped": return "Dienst ist gestoppt.";
            case "no-update": return "Kein freigegebenes Update vorhanden.";
            default: return "Aktion nicht abgeschlossen" + (string.IsNullOrEmpty(reason) ? "." : " (" + reason + ").");
        }
    }

    /// <summary>
    /// The code is checked before the dialog opens, so an invalid or empty code returns silently
    /// without showing any dialog. File.WriteAllText replaces an existing file, and an exception
    /// from the write is not caught here.
    /// </summary>
    private void ExportRecoveryCode()
    {
        using (SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "Recoverycode exportieren", FileName = "PraxisSMS-Recoverycode.txt",
            Filter = "Textdatei (*.txt)|*.txt", RestoreDirectory = true
        })
        {
            if (!ValidRecoveryCode(recoveryDisplay.Text) || dialog.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllText(dialog.FileName, recoveryDisplay.Text + Environment.NewLine);
            feedback.Text = "Recoverycode exportiert. Datei geschützt aufbewahren.";
        }
    }

    /// <summary>
    /// The read-only console shows the status that the server publishes for every user.
    /// </summary>
    private void RefreshPublicStatus()
    {
        // Cleared first, so a failure anywhere in the read below leaves it null. The object
        // initializer is evaluated before the assignment, so a throw from Convert.ToInt64 leaves
        // no half-filled status behind.
        lastPublicStatus = null;
        try
        {
            IDictionary<string, object> read = json.DeserializeObject(File.ReadAllText(
                Path.Combine(DataFolder(), "public-status.json"))) as IDictionary<string, object>;
            lastPublicStatus = new PublicStatus
            {
                ObservedAt = Convert.ToInt64(Value(read, "observedAt"), CultureInfo.InvariantCulture),
                State = Value(read, "state"), Version = Value(read, "version")
            };
        }
        catch
        {
            // A missing or unreadable status file is shown as unavailable below.
        }
        // Only the exact state "Running" counts as running. "Stopped" and any other state get
        // their own texts.
        bool running = lastPublicStatus != null && lastPublicStatus.State == "Running";
        service.Text = lastPublicStatus == null ? "Status nicht verfügbar" : running ? "Dienst läuft"
            : lastPublicStatus.State == "Stopped" ? "Dienst gestoppt" : "Dienst nicht erreichbar";
        service.ForeColor = running ? Green : Warning;
        statusCard.BackColor = running ? Color.White : ColorTranslator.FromHtml("#FFF7E8");
        // observedAt is read as milliseconds since the Unix epoch and shown in local time.
        database.Text = lastPublicStatus == null ? "Keine Statusmeldung des Servers" : "Gemeldet: " +
            DateTimeOffset.FromUnixTimeMilliseconds(lastPublicStatus.ObservedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
        version.Text = "Server " + (lastPublicStatus == null ? "unbekannt" : lastPublicStatus.Version);
        // The invoice line is hidden and the backup line shows a fixed text, because the read-only
        // console does not read backup details.
        invoiceProtection.Visible = false;
        backup.Text = "Sicherungen verwaltet ein Administrator.";
        feedback.Text = "Nur Statusanzeige. Aktionen stehen Administratoren zur Verfügung.";
    }
}
