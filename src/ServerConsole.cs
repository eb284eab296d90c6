using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal sealed partial class ServerConsole : Form
{
    private readonly string mode;
    private readonly bool preview;
    private readonly bool readOnly;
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
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    private static TableLayoutPanel Stack(Control parent, Padding padding)
    {
        TableLayoutPanel panel = new TableLayoutPanel();
        panel.Dock = DockStyle.Top;
        panel.AutoSize = true;
        // GrowAndShrink lets the stack shrink again when its rows are hidden or removed, not only
        // grow when content is added.
        panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panel.ColumnCount = 1;
        panel.Padding = padding;
        panel.Margin = new Padding(0);
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // A null parent returns a detached panel, and the caller is then responsible for adding it
        // to a container.
        if (parent != null) parent.Controls.Add(panel);
        return panel;
    }

    private static Label TextLabel(string text, Color color, float size, bool semibold = false)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = true;
        label.AutoEllipsis = false;
        // With mnemonics off, an ampersand in status or server text is shown literally and is not
        // turned into an access-key underline.
        label.UseMnemonic = false;
        // Width is capped at 400 pixels while height 0 leaves height unlimited, so long text wraps
        // onto more lines instead of widening the layout.
        label.MaximumSize = new Size(400, 0);
        label.Margin = new Padding(0, 0, 0, 4);
        label.ForeColor = color;
        label.BackColor = Color.Transparent;
        label.Font = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size);
        return label;
    }

    private static void SectionLabel(Control parent, string text)
    {
        Label label = TextLabel(text, Muted, 8F, true);
        label.Margin = new Padding(0, 14, 0, 8);
        parent.Controls.Add(label);
    }

    private static GraphicsPath RoundPath(Rectangle bounds, int radius)
    {
        GraphicsPath path = new GraphicsPath();
        // Clamps the radius so the four corner arcs never overlap or overshoot: a 40x20 rectangle
        // with radius 15 gets radius 10, giving full semicircle ends. The lower bound of 1 keeps
        // the arc diameter positive, because a zero-sized arc would throw from AddArc.
        radius = Math.Max(1, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
        // Each corner arc is drawn inside a square of side diameter placed flush with that corner,
        // so the arcs meet the straight edges that CloseFigure and the next arc add between them.
        int diameter = radius * 2;
        path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
        path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
        path.CloseFigure();
        return path;
    }

    private static Color ParentSurface(Control control)
    {
        for (Control parent = control.Parent; parent != null; parent = parent.Parent)
        {
            // Returns the nearest ancestor colour that is fully opaque; transparent or
            // semi-transparent parents are skipped because they show something else behind them.
            // White is used when no ancestor is opaque.
            if (parent.BackColor.A == 255) return parent.BackColor;
        }
        return Color.White;
    }

    /// <summary>
    /// Unlike RoundPath, this does not clamp the radius; the caller must keep radius * 2 no larger
    /// than width and height. The brand mark's 8-wide bars use radius 3, which gives a diameter of
    /// 6.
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
    /// Draws the mark in a 64-unit design space that the 2x transform scales to the 128-pixel
    /// bitmap, so every coordinate below is half of its pixel position.
    /// </summary>
    private static Bitmap BrandMark()
    {
        Bitmap bitmap = new Bitmap(128, 128);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            // Must come before any drawing, because the transform applies only to later calls.
            // Each design unit becomes two pixels, so 60F lands at pixel 120.
            graphics.ScaleTransform(2F, 2F);
            using (SolidBrush navy = new SolidBrush(Navy))
            using (GraphicsPath navyPath = new GraphicsPath())
            {
                navyPath.AddLine(14F, 5F, 50F, 5F);
                navyPath.AddArc(40F, 5F, 20F, 20F, 270F, 90F);
                navyPath.AddLine(60F, 15F, 60F, 42F);
                navyPath.AddArc(40F, 32F, 20F, 20F, 0F, 90F);
                // These lines run from the bottom edge down to (4, 63) and then up the left side,
                // forming the tail of the speech bubble below its body.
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
                // The three bars all end at y = 44 (31+13, 23+21, 15+29), so they share a baseline
                // and rise in 8-unit steps from left to right.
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
        // The icon file is looked up in Application.StartupPath, so the result does not depend on
        // the process's current working directory.
        string bundled = Path.Combine(
                Application.StartupPath, "JALVILIA.Serververwaltung.ico");
        try
        {
            // A file that is present but unreadable throws here, and the catch falls through to
            // the executable's icon instead of failing startup.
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
            // This is the last resort, so the method always returns an icon and never throws.
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// The Click handler invokes action directly, so action must not be null. A null action would
    /// only surface as an exception when the button is clicked.
    /// </summary>
    private Button ActionButton(string text, Action action, int width = 124, bool primary = false)
    {
        ActionControl button = new ActionControl();
        button.Text = text;
        button.AccessibleName = text;
        button.Primary = primary;
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Widths below 120 are raised to 120, so every action button is at least 120 by 44 pixels
        // even when a caller passes a smaller width.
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
    /// Delegates with readOnly set to false.
    /// </summary>
    private ServerConsole(string selectedMode, bool isPreview) : this(selectedMode, isPreview, false) { }
}
