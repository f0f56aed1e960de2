/*
 * Holds the shared palette and fonts, plus helpers that build or paint styled controls from them.
 * Contrast and LegibleForeground compute a luminance-based contrast ratio, which CreateButton uses
 * to swap an unreadable text color for black or white. CreateRoundedPath supplies the outline that
 * FennoRioCard fills for its shadow and body. CreateInstructionBanner assembles an InstructionCard
 * and keeps its height in step with its width. Each font is a single static instance shared by
 * every control given it, so none of those controls should dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

/// <summary>
/// FennoRio official brand design system constants and custom drawing helpers.
/// </summary>
public static class Theme
{
    // Brand Colors (FennoRio.com Official Palette)
    public static readonly Color Navy = Color.FromArgb(15, 45, 75);          // #0F2D4B
    public static readonly Color Cobalt = Color.FromArgb(37, 86, 196);       // #2556C4
    public static readonly Color Blue = Color.FromArgb(43, 125, 196);        // #2B7DC4
    public static readonly Color Turquoise = Color.FromArgb(25, 176, 161);   // #19B0A1
    public static readonly Color Orange = Color.FromArgb(242, 143, 28);      // #F28F1C
    public static readonly Color DarkOrange = Color.FromArgb(217, 122, 16);  // #D97A10

    // Neutral Base Palette
    public static readonly Color Canvas = Color.FromArgb(242, 247, 251);     // #F2F7FB
    public static readonly Color Surface = Color.White;                       // #FFFFFF
    public static readonly Color Border = Color.FromArgb(207, 220, 232);     // #CFDCE8
    public static readonly Color LightBorder = Color.FromArgb(226, 235, 243);// #E2EBF3
    public static readonly Color Muted = Color.FromArgb(82, 101, 119);       // #526577
    public static readonly Color DarkText = Color.FromArgb(20, 32, 48);      // #142030
    public static readonly Color Slate = Color.FromArgb(45, 62, 80);         // #2D3E50

    // State & Alert Colors
    public static readonly Color SuccessGreen = Color.FromArgb(38, 166, 91); // #26A65B
    public static readonly Color DangerRed = Color.FromArgb(220, 53, 69);    // #DC3545
    public static readonly Color SubtitleText = Color.FromArgb(205, 230, 246);// #CDE6F6
    public static readonly Color WordPressBlue = Color.FromArgb(34, 113, 177);// #2271B1
    public static readonly Color NoticeBackground = Color.FromArgb(240, 246, 252); // #F0F6FC
    public static readonly Color NoticeBorder = Color.FromArgb(208, 225, 243);     // #D0E1F3

    // Standard Typography Scale
    public static readonly Font HeaderTitleFont = new Font("Segoe UI Semibold", 16.5F, FontStyle.Bold);
    public static readonly Font HeaderSubtitleFont = new Font("Segoe UI", 9.5F, FontStyle.Regular);
    public static readonly Font CardTitleFont = new Font("Segoe UI Semibold", 11.5F, FontStyle.Bold);
    public static readonly Font SectionFont = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold);
    public static readonly Font BodyFont = new Font("Segoe UI", 9.5F, FontStyle.Regular);
    public static readonly Font BodyBoldFont = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
    public static readonly Font SmallFont = new Font("Segoe UI", 8.5F, FontStyle.Regular);
    public static readonly Font CodeFont = new Font("Consolas", 9.5F, FontStyle.Regular);

    // Professional Table Colors
    public static readonly Color TableRowAlt = Color.FromArgb(246, 250, 253);     // #F6FAFD
    public static readonly Color TableRowSelection = Color.FromArgb(227, 242, 253);// #E3F2FD

    /// <summary>
    /// Returns a ratio from 1 for equal luminance up to 21 for black against white, since (1 +
    /// 0.05) / (0 + 0.05) = 21. Argument order does not matter, because the larger luminance is
    /// always the numerator.
    /// </summary>
    internal static double Contrast(Color a, Color b)
    {
        static double Luminance(Color c)
        {
            // Converts an 8-bit sRGB channel to linear light: small values scale linearly and the
            // rest follow a 2.4 power curve. The weighted sum below then gives relative luminance
            // from 0 to 1.
            static double Linear(byte v) { double n = v / 255d; return n <= 0.04045 ? n / 12.92 : Math.Pow((n + 0.055) / 1.055, 2.4); }
            return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
        }
        double la = Luminance(a), lb = Luminance(b); return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
    /// <summary>
    /// Keeps the requested color when it reaches a 4.5 ratio against the background. Otherwise it
    /// picks whichever of black or white contrasts more, with black winning a tie. White on Orange
    /// scores about 2.4 and black about 8.7, so text on Orange becomes black.
    /// </summary>
    internal static Color LegibleForeground(Color background, Color requested) => Contrast(background, requested) >= 4.5 ? requested : Contrast(background, Color.Black) >= Contrast(background, Color.White) ? Color.Black : Color.White;

    /// <summary>
    /// Helper function to create a rounded rectangular graphics path.
    /// </summary>
    public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is clamped to the shorter side so the arcs cannot overlap. For example,
        // radius 8 on a 100x10 rectangle gives diameter 10, which makes the short ends fully
        // round. A result of zero or less, from radius 0 or empty bounds, yields a plain
        // rectangle.
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }
        // One diameter-sized square moves corner to corner clockwise, and each arc sweeps 90
        // degrees. CloseFigure adds the straight edges between the arcs. The caller owns the
        // returned path and must dispose it.
        var arc = new Rectangle(bounds.X, bounds.Y, diameter, diameter);
        
        // Top-left
        path.AddArc(arc, 180, 90);
        
        // Top-right
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        
        // Bottom-right
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        
        // Bottom-left
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Applies standard FennoRio styling to a native Windows Button.
    /// </summary>
    public static Button CreateButton(string text, Color backColor, Color foreColor, bool outline = false, int height = 34)
    {
        // The foreground actually applied can differ from foreColor. LegibleForeground replaces it
        // with black or white when it falls below a 4.5 contrast ratio against backColor.
        var btn = new Button
        {
            Text = text,
            BackColor = backColor,
            ForeColor = LegibleForeground(backColor, foreColor),
            FlatStyle = FlatStyle.Flat,
            Font = BodyBoldFont,
            Height = height,
            AutoSize = true,
            Cursor = Cursors.Hand,
            Margin = new Padding(3),
            Padding = new Padding(12, 4, 12, 4),
            UseMnemonic = false,
            UseVisualStyleBackColor = false
        };
        
        btn.FlatAppearance.BorderSize = outline ? 1 : 0;
        // A filled button's border takes the button's own back color, so the border disappears.
        // Outline buttons get a 1-pixel Border line instead and only lighten on hover, with no
        // pressed shade.
        btn.FlatAppearance.BorderColor = outline ? Border : backColor;

        // Add professional hover/pressed effects
        if (outline)
        {
            btn.MouseEnter += (_, _) => btn.BackColor = Color.FromArgb(242, 247, 252);
            btn.MouseLeave += (_, _) => btn.BackColor = backColor;
        }
        else
        {
            // Both shades are fixed at creation from backColor. Every MouseLeave handler in this
            // method restores the backColor argument, so a later change to the button's BackColor
            // is undone once the mouse leaves.
            var hoverColor = ControlPaint.Dark(backColor, 0.08f);
            var pressedColor = ControlPaint.Dark(backColor, 0.16f);

            btn.MouseEnter += (_, _) => btn.BackColor = hoverColor;
            btn.MouseLeave += (_, _) => btn.BackColor = backColor;
            btn.MouseDown += (_, _) => btn.BackColor = pressedColor;
            // Releasing the button returns it to the hover shade rather than backColor, because
            // the pointer is still over it.
            btn.MouseUp += (_, _) => btn.BackColor = hoverColor;
        }

        return btn;
    }

    /// <summary>
    /// Builds a notice card with a bold title row above wrapping details text. The card starts at
    /// 90 pixels tall and re-measures its height whenever its size changes, for example when top
    /// docking gives it the parent's width.
    /// </summary>
    public static InstructionCard CreateInstructionBanner(string title, string details, Color? accent = null)
    {
        // Single-column layout: title and details stacked.
        var card = new InstructionCard
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16, 9, 16, 9),
            AccentColor = accent ?? Cobalt,
            Margin = new Padding(0, 0, 0, 10)
        };

        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // text fills full width

        var lblTitle = new Label
        {
            Text = title,
            Font = Theme.SectionFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 0, 2)
        };

        var lblDetails = new Label
        {
            Text = details,
            Font = Theme.BodyFont,
            ForeColor = Theme.Slate,
            AutoSize = true,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            Margin = new Padding(0)
        };

        inner.Controls.Add(lblTitle, 0, 0);
        inner.Controls.Add(lblDetails, 0, 1);
        card.Controls.Add(inner);
        // Once the children are added, automatic sizing is turned off for both the card and the
        // table, and the SizeChanged handler below sets the card height instead.
        card.AutoSize = false; // use manual height to prevent AutoSize clipping
        inner.AutoSize = false;
        inner.Dock = DockStyle.Fill;

        // Row 0 = title: always exactly one line high
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        // Row 1 = details: fills the remaining height
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Explicitly compute exact height so dock layout never clips
        card.SizeChanged += (_, _) =>
        {
            // The wrap width is the client width minus horizontal padding and an 8-pixel
            // allowance, and never below 150. A 600-pixel card with 16+16 padding wraps at 560.
            int innerWidth = Math.Max(150, card.ClientSize.Width - card.Padding.Horizontal - 8);
            lblTitle.MaximumSize = new Size(innerWidth, 0);
            lblDetails.MaximumSize = new Size(innerWidth, 0);
            var textSize = System.Windows.Forms.TextRenderer.MeasureText(details, Theme.BodyFont, new Size(innerWidth, 1000), TextFormatFlags.WordBreak);
            // Only the details text is measured; the title gets a flat 28 pixels, a little more
            // than its 24-pixel row. With 9+9 padding and details measuring 40 pixels, the card
            // becomes 18 + 28 + 40 = 86 pixels.
            int neededHeight = card.Padding.Vertical + 28 + textSize.Height;
            // Setting Height raises SizeChanged again. The width is unchanged, so that second pass
            // computes the same height and stops here.
            if (card.Height != neededHeight)
                card.Height = neededHeight;
        };

        // initial height
        card.Height = 90;
        return card;
    }

    /// <summary>
    /// Applies the professional FennoRio table styling to a DataGridView.
    /// </summary>
    public static void ApplyGridStyle(DataGridView grid)
    {
        // The header, default and alternating cell styles are replaced with new objects, so any
        // styling already set on those styles is discarded.
        grid.BackgroundColor = Theme.Surface;
        grid.BorderStyle = BorderStyle.None;
        // Must be false, or the system theme draws the headers and the navy header style below has
        // no effect.
        grid.EnableHeadersVisualStyles = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.AllowUserToResizeRows = false;
        grid.ColumnHeadersHeight = 32;
        grid.RowTemplate.Height = 28;
        grid.GridColor = Theme.LightBorder;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        
        // Professional header styling (Navy blue modern appearance)
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.Navy,
            ForeColor = Color.White,
            SelectionBackColor = Theme.Navy,
            SelectionForeColor = Color.White,
            Font = Theme.BodyBoldFont,
            Padding = new Padding(6, 3, 6, 3),
            Alignment = DataGridViewContentAlignment.MiddleLeft
        };

        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.DarkText,
            SelectionBackColor = Theme.TableRowSelection,
            SelectionForeColor = Theme.Navy,
            Font = Theme.BodyFont,
            Padding = new Padding(6, 2, 6, 2),
            Alignment = DataGridViewContentAlignment.MiddleLeft
        };

        // Alignment is left unset here, so alternating rows take it from DefaultCellStyle.
        grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.TableRowAlt,
            ForeColor = Theme.DarkText,
            SelectionBackColor = Theme.TableRowSelection,
            SelectionForeColor = Theme.Navy,
            Font = Theme.BodyFont,
            Padding = new Padding(6, 2, 6, 2)
        };
    }
}

/// <summary>
/// Custom branded Top Navigation Bar with FennoRio gradient colors.
/// </summary>
public sealed class GradientHeaderPanel : Panel
{
    public GradientHeaderPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // LinearGradientBrush throws on an empty rectangle, so a collapsed panel paints nothing.
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
        {
            return;
        }

        // Paint in dark navy gradient
        using var gradBrush = new LinearGradientBrush(
            ClientRectangle,
            Theme.Navy,
            Color.FromArgb(19, 58, 96), // Slightly lighter navy blue shade
            LinearGradientMode.Horizontal);
        
        e.Graphics.FillRectangle(gradBrush, ClientRectangle);

        // Paint exact solid flat color accent segments at bottom edge (Orange, Turquoise, Blue)
        int stripHeight = 4;
        int y = Height - stripHeight;
        // The strip is split into thirds, and the blue segment takes whatever the integer division
        // leaves over. A 1000-pixel-wide panel gets segments of 333, 333 and 334.
        int segmentWidth = Width / 3;

        using var orangeBrush = new SolidBrush(Theme.Orange);
        e.Graphics.FillRectangle(orangeBrush, 0, y, segmentWidth, stripHeight);

        using var tealBrush = new SolidBrush(Theme.Turquoise);
        e.Graphics.FillRectangle(tealBrush, segmentWidth, y, segmentWidth, stripHeight);

        using var blueBrush = new SolidBrush(Theme.Blue);
        e.Graphics.FillRectangle(blueBrush, segmentWidth * 2, y, Width - segmentWidth * 2, stripHeight);
    }
}

/// <summary>
/// A crisp, rounded card container mimicking shadcn/ui panels.
/// </summary>
public class FennoRioCard : Panel
{
    public Color AccentColor { get; set; } = Theme.Blue;
    public int CornerRadius { get; set; } = 8;
    public bool ShowAccentBar { get; set; } = true;

    public FennoRioCard()
    {
        BackColor = Theme.Surface;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's back color makes the area outside the rounded corners and
        // around the shadow blend into the container. With no parent, Canvas is used.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Canvas);

        // Below 12 pixels in either direction, the card is only cleared and no body is drawn.
        if (Width < 12 || Height < 12)
        {
            return;
        }

        // The shadow and the card share the size Width-6 by Height-7, but the shadow starts at
        // (3,4) and the card at (1,1). A faint navy shadow, alpha 18 out of 255, therefore shows 2
        // pixels to the right and 3 pixels below.
        var shadow = new Rectangle(3, 4, Width - 6, Height - 7);
        using var shadowPath = Theme.CreateRoundedPath(shadow, CornerRadius);
        using var shadowBrush = new SolidBrush(Color.FromArgb(18, Theme.Navy));
        e.Graphics.FillPath(shadowBrush, shadowPath);

        var rect = new Rectangle(1, 1, Width - 6, Height - 7);
        using var path = Theme.CreateRoundedPath(rect, CornerRadius);
        using var cardBrush = new SolidBrush(Theme.Surface);
        using var cardBorder = new Pen(Theme.Border, 1);
        e.Graphics.FillPath(cardBrush, path);
        e.Graphics.DrawPath(cardBorder, path);

        if (ShowAccentBar)
        {
            using var accentPen = new Pen(AccentColor, 3.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The accent line runs along the top from x 16 to at most x 110, and on narrower cards
            // it stops 24 pixels short of the right side. A 100-pixel card draws from 16 to 76.
            var x2 = Math.Min(110, Width - 24);
            e.Graphics.DrawLine(accentPen, 16, 3, x2, 3);
        }
    }
}

/// <summary>
/// Declares no members of its own and inherits all painting and properties from FennoRioCard.
/// </summary>
public sealed class ClearPathCard : FennoRioCard;

/// <summary>
/// Paints a flat notice background, a thin border and a solid 4-pixel accent stripe down the left
/// edge. The 16-pixel left padding set by CreateInstructionBanner keeps the text clear of the
/// stripe.
/// </summary>
public sealed class InstructionCard : Panel
{
    public Color AccentColor { get; set; } = Theme.Cobalt;
    public InstructionCard()
    {
        BackColor = Theme.NoticeBackground;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // This fill runs after base.OnPaint and covers the whole client area, so it replaces
        // whatever the base drew. The border and then the stripe are layered on top, and the
        // stripe covers the left border line.
        using var fill = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(fill, ClientRectangle);
        using var border = new Pen(Theme.NoticeBorder);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using var accent = new SolidBrush(AccentColor);
        e.Graphics.FillRectangle(accent, 0, 0, 4, Height);
    }
}
