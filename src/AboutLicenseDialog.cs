/*
 * Builds a fixed-size About window that shows the app name and version, a colored license status
 * card and, while unlicensed, a key entry row. RefreshStatus reads LicenseManager and TrialManager
 * state, picks one of six card variants, sets the Activate caption and toggles which controls are
 * visible. It runs at construction, after each activation attempt and after deactivation returns.
 * Both async handlers disable controls, set the wait cursor, await LicenseManager on the UI
 * thread, then restore controls in finally blocks. UseWaitCursor doubles as the busy flag that
 * UpdateActivateEnabled checks.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DiskClaimerExplorer;

/// <summary>
/// About window with license activation.
/// Shows the current license status and lets buyers paste their key; the key
/// entry and buttons are disabled while a server round-trip runs.
/// </summary>
internal sealed class AboutLicenseDialog : Form
{
    // Neutral card (personal use / not licensed).
    private static readonly Color NeutralBack = Color.FromArgb(238, 242, 247);
    private static readonly Color NeutralEdge = Color.FromArgb(201, 212, 226);
    // Licensed card (green).
    private static readonly Color GoodBack = Color.FromArgb(232, 245, 233);
    private static readonly Color GoodEdge = Color.FromArgb(165, 214, 167);
    private static readonly Color GoodText = Color.FromArgb(27, 94, 32);
    // Attention card (amber).
    private static readonly Color WarnBack = Color.FromArgb(255, 244, 224);
    private static readonly Color WarnEdge = Color.FromArgb(240, 200, 128);
    private static readonly Color WarnText = Color.FromArgb(138, 75, 0);
    private static readonly Color ErrorText = Color.FromArgb(176, 30, 30);
    private static readonly Color MutedText = Color.FromArgb(95, 99, 104);

    /// <summary>
    /// SetCard stores the card's border color in its Tag, and the Paint handler reads it from
    /// there.
    /// </summary>
    private readonly Panel _statusCard;
    private readonly Label _statusTitle;
    private readonly Label _statusDetail;
    private readonly TextBox _keyBox;
    private readonly Button _activateButton;
    private readonly Button _deactivateButton;
    private readonly Button _buyButton;
    private readonly Label _resultLabel;
    private readonly Label _hint;
    /// <summary>
    /// The key label and key row are hidden together while licensed.
    /// </summary>
    private readonly Label _keyLabel;
    private readonly TableLayoutPanel _keyRow;

    /// <summary>
    /// appIcon may be null, in which case the form keeps its default icon and the header picture
    /// stays empty.
    /// </summary>
    public AboutLicenseDialog(Icon? appIcon)
    {
        Text = "About Claim Disk";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        // With GrowAndShrink, the form's size follows the root panel, so the root's minimum width
        // sets the dialog width.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        if (appIcon != null)
        {
            Icon = appIcon;
        }

        // --- Header: icon, name, version -----------------------------------
        var header = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Margin = new Padding(0, 0, 0, 14),
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var iconBox = new PictureBox
        {
            Size = new Size(40, 40),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Margin = new Padding(0, 2, 12, 0),
        };
        // The icon is scaled to 32x32 and centered in the 40x40 box; any failure during conversion
        // leaves the box blank instead of stopping the dialog.
        try
        {
            if (appIcon != null)
            {
                iconBox.Image = new Icon(appIcon, 32, 32).ToBitmap();
            }
        }
        catch
        {
        }

        header.Controls.Add(iconBox, 0, 0);
        // The icon spans both rows, so the name and version lines stack to its right.
        header.SetRowSpan(iconBox, 2);

        var nameLabel = new Label
        {
            Text = AppInfo.Name,
            Font = new Font("Segoe UI Semibold", 15F),
            AutoSize = true,
            Margin = new Padding(0),
        };
        header.Controls.Add(nameLabel, 1, 0);

        var versionLabel = new Label
        {
            Text = "You are running " + AppInfo.NameWithVersion,
            AutoSize = true,
            ForeColor = MutedText,
            Margin = new Padding(1, 0, 0, 0),
        };
        header.Controls.Add(versionLabel, 1, 1);

        // --- Status card ----------------------------------------------------
        var licenseTitle = new Label
        {
            Text = "License",
            Font = new Font("Segoe UI Semibold", 10F),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
        };
        // A width limit with zero height makes an AutoSize label wrap long text instead of
        // widening the card.
        _statusTitle = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.5F),
            MaximumSize = new Size(652, 0),
            Margin = new Padding(0, 0, 0, 12),
        };
        _statusDetail = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(652, 0),
            Margin = new Padding(0),
        };
        // Location (12, 10) matches the card's left and top padding, since a plain Panel does not
        // lay out its children.
        var statusTable = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Location = new Point(12, 10),
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };
        statusTable.Controls.Add(_statusTitle, 0, 0);
        statusTable.Controls.Add(_statusDetail, 0, 1);

        _statusCard = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 10, 12, 10),
            MinimumSize = new Size(680, 0),
            Margin = new Padding(0, 0, 0, 14),
            BorderStyle = BorderStyle.None,
        };
        _statusCard.Controls.Add(statusTable);
        // The panel has no border style, so this draws a one-pixel border in the Tag color,
        // falling back to NeutralEdge when Tag is not a Color. Width and height shrink by one
        // because DrawRectangle covers one pixel beyond the rectangle's size, which would push the
        // right and bottom edges outside the client area.
        _statusCard.Paint += (_, pe) =>
        {
            var rect = _statusCard.ClientRectangle;
            rect.Width -= 1;
            rect.Height -= 1;
            using var pen = new Pen(_statusCard.Tag as Color? ?? NeutralEdge);
            pe.Graphics.DrawRectangle(pen, rect);
        };

        // --- License key entry ----------------------------------------------
        _keyLabel = new Label
        {
            Text = "License key",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 3),
        };
        // MaxLength matches the 40-character upper bound that OnActivateClick checks.
        _keyBox = new TextBox
        {
            Font = new Font("Consolas", 10.5F),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 40,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 8, 0),
        };
        // Any edit re-evaluates the Activate button and clears the previous result, so an old
        // success or error message is never shown beside a new key.
        _keyBox.TextChanged += (_, _) =>
        {
            UpdateActivateEnabled();
            ShowResult(string.Empty, ok: false);
        };

        _activateButton = new Button
        {
            Text = "Activate",
            AutoSize = true,
            Padding = new Padding(16, 3, 16, 3),
            Margin = new Padding(0),
            Anchor = AnchorStyles.Right,
        };
        _activateButton.Click += OnActivateClick;

        _keyRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 6),
        };
        _keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _keyRow.Controls.Add(_keyBox, 0, 0);
        _keyRow.Controls.Add(_activateButton, 1, 0);

        _resultLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            MinimumSize = new Size(0, 18),
            Margin = new Padding(0, 0, 0, 12),
        };
        _hint = new Label
        {
            Text = "The key is in the email received after purchase.\n" +
                   "Activation takes a few seconds and needs an internet connection once; after that the license works offline.",
            AutoSize = true,
            ForeColor = MutedText,
            MaximumSize = new Size(680, 0),
            Margin = new Padding(0, 0, 0, 16),
        };
        _buyButton = new Button
        {
            Text = "Purchase a license…",
            AutoSize = true,
            Padding = new Padding(10, 3, 10, 3),
            Margin = new Padding(0, 0, 8, 0),
        };
        // OpenUrl hands the purchase page to the shell's default handler.
        _buyButton.Click += (_, _) => OpenUrl("https://billing.vendor.example/buy?app=claim-disk");

        _deactivateButton = new Button
        {
            Text = "Deactivate this computer",
            AutoSize = true,
            Padding = new Padding(10, 3, 10, 3),
            Margin = new Padding(0),
        };
        _deactivateButton.Click += OnDeactivateClick;

        // --- Bottom row: left group (purchase, deactivate) + right Close ----
        var closeButton = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            Padding = new Padding(18, 3, 18, 3),
            Margin = new Padding(0),
            Anchor = AnchorStyles.Right,
        };
        var leftGroup = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
        };
        leftGroup.Controls.Add(_buyButton);
        leftGroup.Controls.Add(_deactivateButton);

        // The percent-width first column takes the spare width, which pushes Close to the right
        // edge.
        var buttonBar = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttonBar.Controls.Add(leftGroup, 0, 0);
        buttonBar.Controls.Add(closeButton, 1, 0);

        var root = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(16, 14, 16, 14),
            MinimumSize = new Size(712, 0),
        };
        root.Controls.Add(header);
        root.Controls.Add(licenseTitle);
        root.Controls.Add(_statusCard);
        root.Controls.Add(_keyLabel);
        root.Controls.Add(_keyRow);
        root.Controls.Add(_resultLabel);
        root.Controls.Add(_hint);
        root.Controls.Add(buttonBar);

        Controls.Add(root);
        // Enter triggers Activate, and Escape triggers Close.
        AcceptButton = _activateButton;
        CancelButton = closeButton;

        // RefreshStatus runs only after every control it touches has been created.
        RefreshStatus();
        // Focus is deferred to Shown because controls cannot take focus before the window is
        // visible. When licensed, Close gets focus; otherwise the key box does, with its text
        // selected so a paste replaces it.
        Shown += (_, _) =>
        {
            if (LicenseManager.IsLicensed)
            {
                closeButton.Focus();
            }
            else
            {
                _keyBox.Focus();
                _keyBox.SelectAll();
            }
        };
    }

    /// <summary>
    /// Invalidate is needed because changing Tag alone does not repaint the border. The detail
    /// color is reset every time, so each card variant starts from normal text.
    /// </summary>
    private void SetCard(Color back, Color edge, Color titleColor, string title, string detail)
    {
        _statusCard.BackColor = back;
        _statusCard.Tag = edge;
        _statusTitle.ForeColor = titleColor;
        _statusTitle.Text = title;
        _statusDetail.Text = detail;
        _statusDetail.ForeColor = SystemColors.ControlText;
        _statusCard.Invalidate();
    }

    /// <summary>
    /// The branches are checked in order and the first match wins. Reactivation outranks trial
    /// state, an expired business trial outranks a running one, and the overdue and licensed cards
    /// apply only when Current is non-null. The caption set here replaces any temporary "Contacting
    /// server…" text.
    /// </summary>
    private void RefreshStatus()
    {
        var info = LicenseManager.Current;
        var storedKey = LicenseManager.StoredKey;
        if (info == null && LicenseManager.NeedsReactivation)
        {
            SetCard(
                WarnBack,
                WarnEdge,
                WarnText,
                "Reactivation needed",
                "This computer changed since the license was activated.\n" +
                "Click Reactivate to bind the key to it again.");
            _activateButton.Text = "Reactivate";
        }
        else if (info == null && TrialManager.IsBusiness && TrialManager.TrialExpired)
        {
            // A missing trial end date produces an empty date in the title rather than an
            // exception.
            var end = TrialManager.TrialEndUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? "";
            SetCard(
                WarnBack,
                WarnEdge,
                WarnText,
                $"Business trial ended {end} — a license is required",
                "Business, government and non-profit use requires a license.\n" +
                "Everything keeps working; a reminder appears every other day until a key is activated below.\n\n" +
                "Small Organization, 1–10 seats:  $19.99 per seat\n" +
                "Medium-sized Organization, 11–50 seats:  $14.99 per seat\n" +
                "Over 50 seats:  $9.99 per seat");
            _activateButton.Text = "Activate";
        }
        else if (info == null && TrialManager.IsBusiness)
        {
            // The unit follows the count, e.g. 1 gives "1 day left" and 3 gives "3 days left".
            var days = TrialManager.DaysLeft;
            SetCard(
                NeutralBack,
                NeutralEdge,
                SystemColors.ControlText,
                $"Organization use (business, government, non-profit) — {14}-day trial, {days} day{(days == 1 ? "" : "s")} left",
                "Business, government and non-profit use requires a license once the trial ends.\n" +
                "Enter the key below to activate it on this computer.\n\n" +
                "Small Organization, 1–10 seats:  $19.99 per seat\n" +
                "Medium-sized Organization, 11–50 seats:  $14.99 per seat\n" +
                "Over 50 seats:  $9.99 per seat");
            _activateButton.Text = "Activate";
        }
        else if (info == null)
        {
            SetCard(
                NeutralBack,
                NeutralEdge,
                SystemColors.ControlText,
                "Personal use — free, no license key needed",
                "Business, government and non-profit use requires a license.\n" +
                "Enter the key below to activate it on this computer.\n\n" +
                "Small Organization, 1–10 seats:  $19.99 per seat\n" +
                "Medium-sized Organization, 11–50 seats:  $14.99 per seat\n" +
                "Over 50 seats:  $9.99 per seat");
            _activateButton.Text = "Activate";
        }
        else if (LicenseManager.RevalidationOverdue)
        {
            SetCard(WarnBack, WarnEdge, WarnText,
                "License check overdue — licensed to " + info.Company,
                info.SeatsLabel + "\nKey ends in " + info.KeyTail +
                "\n\nThis license has not been able to check in with the license server for a while.\n" +
                "Connect to the internet and click Refresh.");
            _activateButton.Text = "Refresh";
        }
        else
        {
            var verifiedUntil = LicenseManager.EffectiveRevalidateByUtc;
            // DateTime.MaxValue means there is no revalidation deadline, so the "Verified until"
            // line is left out.
            var verifiedUntilLine = verifiedUntil == DateTime.MaxValue
                ? ""
                : "\nVerified until " + verifiedUntil.ToLocalTime().ToString("yyyy-MM-dd");
            SetCard(GoodBack, GoodEdge, GoodText,
                "Licensed to " + info.Company,
                info.SeatsLabel + "\nKey ends in " + info.KeyTail + verifiedUntilLine);
            _activateButton.Text = "Activate";
        }

        var licensed = LicenseManager.IsLicensed;
        _keyLabel.Visible = !licensed;
        _keyRow.Visible = !licensed;
        // When unlicensed with a stored key, the cue text signals that an empty box is acceptable,
        // because OnActivateClick falls back to the stored key.
        MainForm.SetCueText(_keyBox, !licensed && !string.IsNullOrEmpty(storedKey)
            ? "The stored key is used — or enter a different key"
            : "CD-XXXXX-XXXXX-XXXXX-XXXXX");
        // Deactivate stays visible whenever a key is stored, even if Current is null, as in the
        // reactivation case.
        _deactivateButton.Visible = !string.IsNullOrEmpty(storedKey);
        _buyButton.Visible = !LicenseManager.IsLicensed;
        _hint.Visible = !LicenseManager.IsLicensed;
        UpdateActivateEnabled();
    }

    /// <summary>
    /// Activate is enabled only when not busy and either the normalized text has at least 10
    /// characters or, while unlicensed, a stored key exists. For example, "cd-12 345" normalizes to
    /// "CD-12345", which has 8 characters, so the button stays disabled unless a key is stored.
    /// </summary>
    private void UpdateActivateEnabled()
    {
        var hasStoredKey = !LicenseManager.IsLicensed && !string.IsNullOrEmpty(LicenseManager.StoredKey);
        _activateButton.Enabled = !UseWaitCursor && (NormalizeKey(_keyBox.Text).Length >= 10 || hasStoredKey);
    }

    /// <summary>
    /// Removes every whitespace character and upper-cases the rest invariantly, keeping dashes; for
    /// example, " cd-ab cd " becomes "CD-ABCD".
    /// </summary>
    private static string NormalizeKey(string raw)
    {
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (!char.IsWhiteSpace(ch))
            {
                sb.Append(char.ToUpperInvariant(ch));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Empty text clears the label, and ok chooses green over red.
    /// </summary>
    private void ShowResult(string text, bool ok)
    {
        _resultLabel.Text = text;
        _resultLabel.ForeColor = ok ? GoodText : ErrorText;
    }

    /// <summary>
    /// An exception from ActivateAsync still runs the finally block and then escapes this async
    /// void handler onto the UI thread.
    /// </summary>
    private async void OnActivateClick(object? sender, EventArgs e)
    {
        var key = NormalizeKey(_keyBox.Text);
        // With an empty box, an unlicensed user activates or reactivates with the stored key.
        if (key.Length == 0 && !LicenseManager.IsLicensed && !string.IsNullOrEmpty(LicenseManager.StoredKey))
        {
            key = LicenseManager.StoredKey!;
        }
        // Keys outside 10 to 40 characters after normalization are rejected before any server
        // call.
        if (key.Length < 10 || key.Length > 40)
        {
            ShowResult("Enter the license key from the purchase email (CD-XXXXX-XXXXX-XXXXX-XXXXX).", ok: false);
            _keyBox.Focus();
            return;
        }
        // The Activate button stays disabled until RefreshStatus calls UpdateActivateEnabled in
        // the finally block.
        UseWaitCursor = true;
        _activateButton.Enabled = false;
        _deactivateButton.Enabled = false;
        _keyBox.Enabled = false;
        _activateButton.Text = "Contacting server…";
        ShowResult(string.Empty, ok: true);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the control updates that follow
            // are allowed.
            var (ok, message) = await LicenseManager.ActivateAsync(key).ConfigureAwait(true);
            if (ok)
            {
                // Clearing the box fires TextChanged, which blanks the result label, so the result
                // must be shown after this line.
                _keyBox.Text = string.Empty;
            }
            ShowResult((ok ? "✓ " : "✗ ") + message, ok);
        }
        finally
        {
            // The wait cursor is cleared before RefreshStatus so that UpdateActivateEnabled no
            // longer sees the dialog as busy.
            UseWaitCursor = false;
            _keyBox.Enabled = true;
            _deactivateButton.Enabled = true;
            RefreshStatus();
        }
    }

    private async void OnDeactivateClick(object? sender, EventArgs e)
    {
        // No is the default button, so pressing Enter does not deactivate.
        var answer = MessageBox.Show(
            this,
            "Remove the license from this computer?\r\n\r\n" +
            "This frees one seat so the key can be activated on another computer. " +
            "This computer can be activated again at any time.",
            "Deactivate this computer",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }
        UseWaitCursor = true;
        _deactivateButton.Enabled = false;
        _activateButton.Enabled = false;
        try
        {
            var (_, msg) = await LicenseManager.DeactivateAsync().ConfigureAwait(true);
            // Clearing the box runs the TextChanged handler, which finds the dialog still busy and
            // leaves Activate disabled. RefreshStatus runs before ShowResult, so the message is
            // not blanked afterward.
            _keyBox.Text = string.Empty;
            RefreshStatus();
            ShowResult(msg, ok: true);
        }
        finally
        {
            // The wait cursor must be cleared before UpdateActivateEnabled, or Activate would stay
            // disabled.
            UseWaitCursor = false;
            _deactivateButton.Enabled = true;
            UpdateActivateEnabled();
        }
    }

    /// <summary>
    /// Shell execution opens the URL with the system's default handler, and any exception from the
    /// launch is ignored.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // no browser available; nothing to do
        }
    }
}
