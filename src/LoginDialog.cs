/*
 * Builds a fixed-size sign-in form with a branded left column and a right column holding the
 * username box, the password box and the buttons, then recolors it from the chosen appearance. The
 * constructor does all of the wiring through event handlers: label wrapping, clamping to the
 * screen, disposing the logo, and checking the fields when the form closes. Callers read
 * DialogResult and then the Username and Password properties. LoadBrandLogo prepares the optional
 * logo image, and LoginLabel gives every text label the same defaults.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class LoginDialog : Form
{
    /// <summary>
    /// Both boxes are fields rather than constructor locals so that the properties and
    /// ClearPassword can reach them after the dialog closes.
    /// </summary>
    private readonly TextBox user = new TextBox();
    private readonly TextBox password = new TextBox();
    /// <summary>
    /// The value is trimmed, so a name typed with surrounding spaces comes back without them, and a
    /// name made only of spaces reads as empty.
    /// </summary>
    internal string Username { get { return user.Text.Trim(); } }
    /// <summary>
    /// Returned exactly as typed, with no trimming, so a password made only of spaces still counts
    /// as non-empty.
    /// </summary>
    internal string Password { get { return password.Text; } }
    internal LoginDialog(DesktopAppearanceSettings selectedAppearance = null)
    {
        Text = "PRIRIZO ORBIT — Sign in";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(940, 620);
        MinimumSize = new Size(760, 540);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new System.Drawing.Font("Segoe UI", 10F);
        BackColor = Color.White;

        // The root grid splits the width 34/66 between the brand column and the sign-in column. At
        // the 940-pixel client width that is roughly 320 and 620 pixels.
        TableLayoutPanel layout = new TableLayoutPanel { Name = "LoginLayout", Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // The rows are 50% / AutoSize / 50%. The two percent rows share the leftover height
        // equally, which keeps the brand stack placed in row 1 vertically centred.
        TableLayoutPanel brandPanel = new TableLayoutPanel { Name = "BrandPanel", Dock = DockStyle.Fill, BackColor = Color.FromArgb(19, 38, 65), ColumnCount = 1, RowCount = 3, Padding = new Padding(24), Margin = Padding.Empty };
        brandPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        brandPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        brandPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        brandPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        TableLayoutPanel brand = new TableLayoutPanel { Name = "BrandStack", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, ColumnCount = 1, Margin = Padding.Empty };
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Minimum, maximum and normal size are all 224x86, so the logo area never resizes.
        // AnchorStyles.None centres it in its grid cell.
        Panel logoCard = new Panel { Name = "LogoCard", Size = new Size(224, 86), MinimumSize = new Size(224, 86), MaximumSize = new Size(224, 86), Anchor = AnchorStyles.None, BackColor = Color.Transparent, Padding = Padding.Empty, Margin = new Padding(0, 0, 0, 26) };
        PictureBox logo = new PictureBox { Name = "GALDETROLogo", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, TabStop = false };
        string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "assets-site", "galdetro-logo.png");
        // A missing file, or any exception while loading it, leaves the PictureBox empty instead
        // of stopping the dialog from opening.
        if (File.Exists(logoPath)) { try { logo.Image = LoadBrandLogo(logoPath); } catch { } }
        logoCard.Controls.Add(logo);
        brand.Controls.Add(logoCard);
        Label name = LoginLabel("BrandName", "PRIRIZO ORBIT", 23F, FontStyle.Bold, Color.White);
        name.TextAlign = ContentAlignment.MiddleCenter;
        name.Margin = new Padding(0, 0, 0, 8);
        brand.Controls.Add(name);
        Label descriptor = LoginLabel("BrandDescriptor", "YOUR WORKSPACE", 9F, FontStyle.Regular, Color.FromArgb(179, 195, 215));
        descriptor.TextAlign = ContentAlignment.MiddleCenter;
        descriptor.Margin = new Padding(0, 0, 0, 18);
        brand.Controls.Add(descriptor);
        Label note = LoginLabel("BrandNote", "Your team's work.\r\nOne connected workspace.", 10F, FontStyle.Regular, Color.FromArgb(208, 219, 233));
        note.TextAlign = ContentAlignment.MiddleCenter;
        brand.Controls.Add(note);
        brandPanel.Controls.Add(brand, 0, 1);
        // AutoScroll lets the field stack scroll when the window is shorter than the content, for
        // example after the Load handler shrinks the form.
        Panel signIn = new Panel { Name = "SignInPanel", Dock = DockStyle.Fill, Padding = new Padding(42, 36, 42, 24), AutoScroll = true, Margin = Padding.Empty };
        // Docked to the top with AutoSize, this panel grows downward to fit its rows. Rows are
        // filled in the order controls are added, which is also the visual order.
        TableLayoutPanel fields = new TableLayoutPanel { Name = "SignInFields", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Label welcome = LoginLabel("Welcome", "WELCOME BACK", 9F, FontStyle.Bold, Color.FromArgb(122, 136, 153));
        welcome.Margin = new Padding(0, 0, 0, 10);
        fields.Controls.Add(welcome);
        Label heading = LoginLabel("SignInHeading", "Sign in to PRIRIZO ORBIT", 24F, FontStyle.Bold, Color.FromArgb(20, 38, 64));
        heading.Margin = new Padding(0, 0, 0, 12);
        fields.Controls.Add(heading);
        Label subtitle = LoginLabel("SignInNote", "Use your existing GALDETRO account to continue.", 10F, FontStyle.Regular, Color.FromArgb(98, 114, 133));
        subtitle.Margin = new Padding(0, 0, 0, 28);
        fields.Controls.Add(subtitle);
        Label userLabel = LoginLabel("UsernameLabel", "Username", 10F, FontStyle.Bold, Color.FromArgb(38, 55, 77));
        userLabel.Margin = new Padding(0, 0, 0, 7);
        fields.Controls.Add(userLabel);
        user.Name = "Username";
        user.AccessibleName = "Username";
        user.Dock = DockStyle.Fill;
        user.AutoSize = false;
        user.MinimumSize = new Size(0, 38);
        user.Font = new System.Drawing.Font("Segoe UI", 11F);
        user.BorderStyle = BorderStyle.FixedSingle;
        user.Margin = new Padding(0, 0, 0, 18);
        user.TabIndex = 0;
        fields.Controls.Add(user);
        Label passwordLabel = LoginLabel("PasswordLabel", "Password", 10F, FontStyle.Bold, Color.FromArgb(38, 55, 77));
        passwordLabel.Margin = new Padding(0, 0, 0, 7);
        fields.Controls.Add(passwordLabel);
        password.Name = "Password";
        password.AccessibleName = "Password";
        password.Dock = DockStyle.Fill;
        password.AutoSize = false;
        password.MinimumSize = new Size(0, 38);
        password.Font = new System.Drawing.Font("Segoe UI", 11F);
        password.BorderStyle = BorderStyle.FixedSingle;
        password.UseSystemPasswordChar = true;
        password.Margin = new Padding(0, 0, 0, 22);
        password.TabIndex = 1;
        fields.Controls.Add(password);
        // Because DialogResult is OK, clicking this button or pressing Enter (it becomes
        // AcceptButton below) starts closing the form. The FormClosing check then decides whether
        // the close goes through.
        Button submit = new Button { Name = "Submit", Text = "Sign in", Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 44), DialogResult = DialogResult.OK, BackColor = Color.FromArgb(155, 41, 71), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 14), TabIndex = 2 };
        submit.FlatAppearance.BorderSize = 0;
        fields.Controls.Add(submit);
        TableLayoutPanel footer = new TableLayoutPanel { Name = "SignInFooter", Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 18) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // DialogResult.Cancel closes the form without the empty-field check, which only runs for
        // OK.
        Button cancel = new Button { Name = "Cancel", Text = "Cancel", AutoSize = true, MinimumSize = new Size(84, 34), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Segoe UI", 9F), Margin = Padding.Empty, TabIndex = 3 };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(215, 223, 232);
        footer.Controls.Add(cancel, 0, 0);
        Label powered = LoginLabel("PoweredBy", "Powered by TelteDex", 9F, FontStyle.Regular, Color.FromArgb(94, 112, 133));
        powered.TextAlign = ContentAlignment.MiddleRight;
        powered.Margin = new Padding(12, 0, 0, 0);
        footer.Controls.Add(powered, 1, 0);
        fields.Controls.Add(footer);
        Label servicesNote = LoginLabel("AuthenticationNote", "Authentication is checked by auth.workspace.example. Password is not saved on this PC.", 8.5F, FontStyle.Regular, Color.FromArgb(115, 129, 147));
        servicesNote.Margin = Padding.Empty;
        fields.Controls.Add(servicesNote);
        signIn.Controls.Add(fields);
        layout.Controls.Add(brandPanel, 0, 0);
        layout.Controls.Add(signIn, 1, 0);
        Controls.Add(layout);
        // AutoSize labels only wrap once they have a maximum width. This handler sets each label's
        // MaximumSize width to the current width of its container and leaves the height at 0,
        // meaning unlimited.
        EventHandler wrap = delegate
        {
            // Sets a floor of 160 pixels so a panel that has not been laid out yet, or is very
            // narrow, does not force labels into one-word lines. A width of 90 becomes 160.
            int width = Math.Max(160, fields.ClientSize.Width);
            // The inequality check skips the assignment when the size is unchanged. This handler
            // also runs on fields.Layout, so it avoids setting the same value again on every
            // layout pass.
            foreach (Control child in fields.Controls) { if (child is Label) { Size size = new Size(width, 0); if (child.MaximumSize != size) { child.MaximumSize = size; } } }
            // Brand labels get the same treatment with a lower floor of 120 pixels. The logo card
            // is a Panel, not a Label, so it is not touched.
            foreach (Control child in brand.Controls) { if (child is Label) { Size size = new Size(Math.Max(120, brand.ClientSize.Width), 0); if (child.MaximumSize != size) { child.MaximumSize = size; } } }
        };
        fields.SizeChanged += wrap;
        brand.SizeChanged += wrap;
        fields.Layout += delegate { wrap(this, EventArgs.Empty); };
        // Runs once immediately so labels already have a wrap width before the first size or
        // layout event fires.
        wrap(this, EventArgs.Empty);
        // Keep the sign-in dialog on-screen at every Windows scale setting.
        Load += delegate
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // MaximumSize also stops the user or scaling from growing the form past the working
            // area later.
            MaximumSize = area.Size;
            // Each dimension is clamped on its own. A 1200x800 form on a 1366x728 working area
            // becomes 1200x728.
            if (Width > area.Width || Height > area.Height)
            {
                Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            }
        };
        // The logo bitmap is created by LoadBrandLogo and belongs to this dialog, so it is
        // released together with the dialog.
        Disposed += delegate { if (logo.Image != null) { logo.Image.Dispose(); } };

        // The theme is applied after every control exists and overrides the fixed colors set
        // during construction. Labels in the brand column keep their original colors.
        DesktopAppearanceColors colors = DesktopAppearanceColors.For(selectedAppearance);
        BackColor = colors.Surface;
        TextBox[] fieldsNeedingTheme = new TextBox[] { user, password };
        foreach (TextBox field in fieldsNeedingTheme) { field.BackColor = colors.Surface; field.ForeColor = colors.Ink; }
        submit.BackColor = colors.Accent;
        submit.ForeColor = colors.OnAccent;
        cancel.BackColor = colors.Surface;
        cancel.ForeColor = colors.Ink;
        cancel.FlatAppearance.BorderColor = colors.Line;
        footer.BackColor = Color.Transparent;
        powered.ForeColor = colors.Muted;
        brandPanel.BackColor = colors.Sidebar;
        signIn.BackColor = colors.Surface;
        // Only direct children of fields are covered. The heading and the two field captions get
        // Ink, and the other labels get Muted. The "powered" label sits inside the footer panel,
        // which is why it was colored separately above.
        foreach (Control child in fields.Controls) { if (child is Label) { child.ForeColor = child == heading || child == userLabel || child == passwordLabel ? colors.Ink : colors.Muted; } }
        AcceptButton = submit;
        CancelButton = cancel;
        // Focus is set on Shown rather than in the constructor because a control can only take
        // focus once the form is visible.
        Shown += delegate { user.Focus(); };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // The check runs only for an OK result, so Cancel, Esc and the other close paths that
            // leave DialogResult as Cancel are never blocked. A username of "  " fails here
            // because Username trims it to "".
            if (DialogResult == DialogResult.OK && (Username.Length == 0 || Password.Length == 0))
            {
                // Cancelling the close keeps the dialog open with both fields intact, so the user
                // can fill in the missing one.
                e.Cancel = true;
                MessageBox.Show(this, "Enter your GALDETRO username and password.");
            }
        };
    }
    private static Image LoadBrandLogo(string path)
    {
        // The source image is drawn onto a new bitmap and then disposed, so the returned image
        // does not depend on the source image or the file it came from.
        using (Image source = Image.FromFile(path))
        {
            // Converting to 32bppArgb guarantees exactly 4 bytes per pixel, stored as blue, green,
            // red, alpha, which the offsets below rely on.
            Bitmap bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
            }
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // The buffer size uses Stride rather than Width times 4 because each row may carry
                // padding. Addressing by y times Stride keeps rows aligned.
                byte[] bytes = new byte[data.Stride * bitmap.Height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Only pixels from 31% of the width onward are processed, and the left part
                    // keeps its colors. For a 200-pixel-wide image, x starts at (int)62.0 = 62.
                    for (int x = (int)(bitmap.Width * 0.31D); x < bitmap.Width; x++)
                    {
                        int offset = y * data.Stride + x * 4;
                        // Fully transparent pixels (alpha byte 0) are skipped so the background
                        // stays transparent.
                        if (bytes[offset + 3] == 0) { continue; }
                        // A pixel counts as red-dominant when its red byte exceeds both green and
                        // blue by more than 10. For example, R=180, G=60, B=70 qualifies, while
                        // R=80, G=75, B=70 does not.
                        bool brandTextColor = bytes[offset + 2] > bytes[offset + 1] + 10 && bytes[offset + 2] > bytes[offset] + 10;
                        // Every other visible pixel in that region is overwritten with one fixed
                        // color (B=252, G=244, R=237), keeping its alpha, so only red-dominant
                        // pixels keep their original color.
                        if (!brandTextColor)
                        {
                            bytes[offset] = 252;
                            bytes[offset + 1] = 244;
                            bytes[offset + 2] = 237;
                        }
                    }
                }
                // Writes the edited bytes back before UnlockBits. The finally block unlocks the
                // bits even if the loop throws.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
    }
    /// <summary>
    /// Every label gets AutoSize, Fill docking and zero margin from here. Callers then adjust
    /// margin and alignment, and the wrap handler supplies the width limit.
    /// </summary>
    private static Label LoginLabel(string name, string text, float size, FontStyle style, Color color)
    {
        return new Label { Name = name, Text = text, AutoSize = true, Dock = DockStyle.Fill, Font = new System.Drawing.Font("Segoe UI", size, style), ForeColor = color, Margin = Padding.Empty };
    }
    /// <summary>
    /// Empties only the password box and leaves the username as typed.
    /// </summary>
    internal void ClearPassword() { password.Clear(); }
}
