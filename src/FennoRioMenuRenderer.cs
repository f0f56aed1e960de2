/*
 * Supplies a light menu palette and a renderer that uses it. The color table returns fixed blue
 * tints for selected and pressed items and takes backgrounds, image margins, borders and
 * separators from Theme. The renderer hands that table to the professional base renderer and
 * overrides only item backgrounds. It draws rounded, bordered fills for selected or pressed items
 * and for idle menu-bar entries, and leaves every other item to the base.
 */
using System.Drawing.Drawing2D;

namespace FennoRio.TcpTweaker;

public sealed class FennoRioColorTable : ProfessionalColorTable
{
    public override Color MenuItemSelected => Color.FromArgb(232, 242, 255);

    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(232, 242, 255);

    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(232, 242, 255);

    public override Color MenuItemPressedGradientBegin => Color.FromArgb(215, 232, 252);

    public override Color MenuItemPressedGradientEnd => Color.FromArgb(215, 232, 252);

    public override Color ToolStripDropDownBackground => Theme.Surface;

    public override Color ImageMarginGradientBegin => Theme.Surface;

    public override Color ImageMarginGradientMiddle => Theme.Surface;

    public override Color ImageMarginGradientEnd => Theme.Surface;

    public override Color MenuBorder => Theme.Border;

    public override Color MenuItemBorder => Theme.Cobalt;

    public override Color SeparatorDark => Theme.LightBorder;

    public override Color SeparatorLight => Theme.Surface;

    public override Color MenuStripGradientBegin => Theme.Surface;

    public override Color MenuStripGradientEnd => Theme.Surface;

    public FennoRioColorTable()
    {
    }
}

public sealed class FennoRioMenuRenderer : ToolStripProfessionalRenderer
{
    public FennoRioMenuRenderer()
        : base(new FennoRioColorTable())
    {
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Selected and pressed items share one shape. Pressed wins the fill color, so an item that
        // is both gets the darker pressed tint.
        if (e.Item.Selected || e.Item.Pressed)
        {
            // The path is inset 2 px on the sides and 1 px top and bottom, so a 60x22 item gets a
            // 56x20 rounded shape at (2,1) with radius 4.
            using (GraphicsPath path = Theme.CreateRoundedPath(new Rectangle(2, 1, e.Item.Width - 4, e.Item.Height - 2), 4))
            using (SolidBrush fillBrush = new(e.Item.Pressed ? ColorTable.MenuItemPressedGradientBegin : ColorTable.MenuItemSelected))
            using (Pen borderPen = new(Theme.Cobalt, 1f))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(fillBrush, path);
                e.Graphics.DrawPath(borderPen, path);
            }

            return;
        }

        // Only items owned directly by a MenuStrip get this resting pill. Idle dropdown items fall
        // through to the base renderer.
        if (e.Item.Owner is MenuStrip)
        {
            // The idle pill is inset 2 px on every side, one pixel more vertically than the hover
            // shape, so hovering visibly enlarges it.
            using (GraphicsPath path = Theme.CreateRoundedPath(new Rectangle(2, 2, e.Item.Width - 4, e.Item.Height - 4), 4))
            using (SolidBrush inactiveBrush = new(Color.FromArgb(246, 250, 254)))
            using (Pen borderPen = new(Theme.LightBorder, 1f))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(inactiveBrush, path);
                e.Graphics.DrawPath(borderPen, path);
            }

            return;
        }

        base.OnRenderMenuItemBackground(e);
    }
}
