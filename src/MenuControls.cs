/*
 * Custom-painted WinForms controls for a card-and-tab layout. ModernGroupCard paints a shadowed
 * rounded panel with an accent line, a header, an optional count badge and a divider, and its top
 * padding keeps child controls below that painted band. ModernTabControl owner-draws fixed-size
 * tabs. HorizontalTabMenu builds a row of TabItemButtons from a TabControl's pages and shrinks
 * that control's own strip. It keeps both in step: clicks go through SelectIndex, which sets the
 * TabControl, while the TabControl's SelectedIndexChanged updates the buttons. Buttons are built
 * only inside LinkTo, so pages must exist before it is called.
 */
using System.Drawing.Drawing2D;

namespace FennoRio.TcpTweaker;

public sealed class ModernGroupCard : Panel
{
    /// <summary>
    /// Nothing here counts child controls: the badge shows whatever is assigned, and zero or a
    /// negative value hides it.
    /// </summary>
    public int ItemCount { get; set; }

    public string Title { get; set; } = "";

    public string Icon { get; set; } = "⚙️";

    public Color AccentColor { get; set; } = Theme.Cobalt;

    public int CornerRadius { get; set; } = 8;

    public ModernGroupCard()
    {
        BackColor = Theme.Canvas;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        // The 44 px top padding keeps children below the header text and the divider drawn at y
        // 40.
        Padding = new Padding(14, 44, 14, 10);
        Margin = new Padding(0, 0, 0, 12);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing with the parent's color lets the corners outside the rounded shape blend into
        // the parent, falling back to Canvas when unparented.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Canvas);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // Tiny cards skip all drawing, which keeps the Width - 5 and Height - 5 rectangles below
        // at least 7 px.
        if (Width < 12 || Height < 12)
        {
            return;
        }

        // The shadow is the body's size shifted 1 px right and 2 px down, and is painted first.
        // The body then covers it except along the bottom and right edges.
        using (GraphicsPath shadowPath = Theme.CreateRoundedPath(new Rectangle(2, 3, Width - 5, Height - 5), CornerRadius))
        using (SolidBrush shadowBrush = new(Color.FromArgb(14, Theme.Navy)))
        {
            e.Graphics.FillPath(shadowBrush, shadowPath);
        }

        using (GraphicsPath path = Theme.CreateRoundedPath(new Rectangle(1, 1, Width - 5, Height - 5), CornerRadius))
        using (SolidBrush fillBrush = new(Theme.Surface))
        using (Pen borderPen = new(Theme.Border))
        {
            e.Graphics.FillPath(fillBrush, path);
            e.Graphics.DrawPath(borderPen, path);
        }

        using (Pen accentPen = new(AccentColor, 3.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // The line runs from x 16 to at most x 100. On a 300 px card it ends at 100.
            int lineEndX = Math.Min(100, Width - 28);
            e.Graphics.DrawLine(accentPen, 16, 3, lineEndX, 3);
        }

        // An empty Icon gives the bare title; otherwise the icon, two spaces and the title.
        string header = string.IsNullOrEmpty(Icon) ? Title : $"{Icon}  {Title}";
        // The header is Width - 130 px wide but never under 100, leaving room on the right for the
        // badge. A 400 px card gets 270 px, and WordEllipsis trims longer titles.
        Rectangle textRect = new(14, 10, Math.Max(100, Width - 130), 26);
        TextRenderer.DrawText(e.Graphics, header, Theme.SectionFont, textRect, Theme.Navy, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.WordEllipsis);

        if (ItemCount > 0)
        {
            // Singular only for exactly one, e.g. 3 gives "3 tweaks".
            string badgeText = ItemCount == 1 ? "1 tweak" : $"{ItemCount} tweaks";
            Size badgeSize = TextRenderer.MeasureText(badgeText, Theme.SmallFont);
            // The badge is padded 14 px past the text and its right edge lands at Width - 14. With
            // Width 300 and text 50 px wide, it spans x 222 to 286.
            Rectangle badgeRect = new(Width - badgeSize.Width - 28, 12, badgeSize.Width + 14, 22);
            using (GraphicsPath badgePath = Theme.CreateRoundedPath(badgeRect, 4))
            using (SolidBrush badgeBrush = new(Color.FromArgb(242, 246, 252)))
            using (Pen badgePen = new(Theme.LightBorder))
            {
                e.Graphics.FillPath(badgeBrush, badgePath);
                e.Graphics.DrawPath(badgePen, badgePath);
                TextRenderer.DrawText(e.Graphics, badgeText, Theme.SmallFont, badgeRect, Theme.Slate, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        using (Pen dividerPen = new(Theme.LightBorder, 1f))
        {
            e.Graphics.DrawLine(dividerPen, 12, 40, Width - 14, 40);
        }

        // Base painting runs last, so Paint event handlers draw over the card.
        base.OnPaint(e);
    }
}

public sealed class ModernTabControl : TabControl
{
    public Color ActiveAccentColor { get; set; } = Theme.Orange;

    public Color ActiveTabColor { get; set; } = Theme.Surface;

    public Color InactiveTabColor { get; set; } = Color.FromArgb(236, 243, 250);

    public Color ActiveTextColor { get; set; } = Theme.Navy;

    public Color InactiveTextColor { get; set; } = Theme.Muted;

    /// <summary>
    /// OwnerDrawFixed with Fixed sizing makes every tab tabWidth x tabHeight and routes all tab
    /// drawing through OnDrawItem.
    /// </summary>
    public ModernTabControl(int tabWidth = 135, int tabHeight = 40)
    {
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(tabWidth, tabHeight);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Ignores draw requests for indices outside the current pages.
        if (e.Index < 0 || e.Index >= TabCount)
        {
            return;
        }

        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle tabRect = GetTabRect(e.Index);
        bool isActive = SelectedIndex == e.Index;

        if (isActive)
        {
            using (SolidBrush activeBrush = new(ActiveTabColor))
            {
                g.FillRectangle(activeBrush, tabRect);
            }

            using (SolidBrush accentBrush = new(ActiveAccentColor))
            {
                // The 3 px accent strip is inset 1 px on each side so the side border lines stay
                // visible.
                g.FillRectangle(accentBrush, tabRect.X + 1, tabRect.Y, tabRect.Width - 2, 3);
            }

            using (Pen borderPen = new(Theme.Border))
            {
                g.DrawLine(borderPen, tabRect.Left, tabRect.Top, tabRect.Left, tabRect.Bottom);
                // Right is exclusive, so the right border sits at Right - 1 to stay inside the
                // tab.
                g.DrawLine(borderPen, tabRect.Right - 1, tabRect.Top, tabRect.Right - 1, tabRect.Bottom);
            }
        }
        else
        {
            using (SolidBrush inactiveBrush = new(InactiveTabColor))
            {
                g.FillRectangle(inactiveBrush, tabRect);
            }

            using (Pen borderPen = new(Theme.LightBorder))
            {
                g.DrawRectangle(borderPen, tabRect.X, tabRect.Y, tabRect.Width - 1, tabRect.Height - 1);
            }
        }

        string text = TabPages[e.Index].Text;
        Font font = isActive ? Theme.BodyBoldFont : Theme.BodyFont;
        Color textColor = isActive ? ActiveTextColor : InactiveTextColor;

        // NoPrefix prints an ampersand in a page title literally instead of turning it into a
        // mnemonic underline.
        TextRenderer.DrawText(g, text, font, tabRect, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}

public sealed class HorizontalTabMenu : Panel
{
    private readonly FlowLayoutPanel flowLayout;

    private readonly List<TabItemButton> buttons = [];

    private TabControl? linkedTabs;

    /// <summary>
    /// The handler is kept so a later LinkTo can detach it from the earlier TabControl.
    /// </summary>
    private EventHandler? linkedTabsHandler;

    /// <summary>
    /// Mirrors the linked TabControl's selection; RefreshButtons marks the button at this index
    /// active.
    /// </summary>
    private int selectedIndex;

    public event EventHandler<int>? TabSelected;

    public Color ActiveAccentColor { get; set; } = Theme.Orange;

    public Color ActiveTextColor { get; set; } = Theme.Navy;

    public Color InactiveTextColor { get; set; } = Theme.Muted;

    public Color HoverColor { get; set; } = Color.FromArgb(242, 247, 252);

    public Color ActiveTabColor { get; set; } = Theme.Surface;

    public int TabHeight { get; set; } = 40;

    public bool ShowBottomBorder { get; set; } = true;

    public HorizontalTabMenu()
    {
        Dock = DockStyle.Top;
        Height = 62;
        BackColor = Color.FromArgb(236, 242, 248);
        Padding = new Padding(6, 0, 6, 0);
        DoubleBuffered = true;

        // No wrapping plus AutoScroll keeps the buttons on a single row that scrolls sideways when
        // they overflow.
        flowLayout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };

        Controls.Add(flowLayout);
    }

    public void LinkTo(TabControl tabControl)
    {
        // A second call replaces the earlier link, so the earlier control stops driving this menu.
        if (linkedTabs is not null) linkedTabs.SelectedIndexChanged -= linkedTabsHandler;
        linkedTabs = tabControl;

        // Flat buttons and a fixed 1 px item height reduce the TabControl's own tab strip to
        // almost nothing, leaving these buttons as the visible tabs.
        tabControl.Appearance = TabAppearance.FlatButtons;
        tabControl.ItemSize = new Size(0, 1);
        tabControl.SizeMode = TabSizeMode.Fixed;

        // Relinking rebuilds the row from scratch for the new control's pages.
        flowLayout.Controls.Clear();
        buttons.Clear();

        for (int i = 0; i < tabControl.TabPages.Count; i++)
        {
            // Each click lambda needs its own copy of the index; capturing i directly would give
            // every button the loop's final value.
            int index = i;

            // Height is fixed from TabHeight at creation, so changing TabHeight later does not
            // resize existing buttons.
            TabItemButton? button = new(tabControl.TabPages[i].Text, this, index)
            {
                Height = TabHeight
            };

            button.Click += (_, _) => SelectIndex(index);

            buttons.Add(button);
            flowLayout.Controls.Add(button);
        }

        // Changes made on the TabControl itself repaint the buttons but do not raise TabSelected.
        tabControl.SelectedIndexChanged += linkedTabsHandler = (_, _) =>
        {
            if (selectedIndex != tabControl.SelectedIndex)
            {
                selectedIndex = tabControl.SelectedIndex;
                RefreshButtons();
            }
        };

        // A TabControl with no pages reports -1 here, so no button is active.
        selectedIndex = tabControl.SelectedIndex;
        RefreshButtons();
    }

    public void SelectIndex(int index)
    {
        // Out-of-range indices are ignored, which covers every call before LinkTo since the button
        // list is empty then.
        if (index < 0 || index >= buttons.Count)
        {
            return;
        }

        // This is set before the TabControl so that its SelectedIndexChanged handler finds the
        // indices equal and skips a second refresh.
        selectedIndex = index;

        if (linkedTabs is not null && linkedTabs.SelectedIndex != index)
        {
            linkedTabs.SelectedIndex = index;
        }

        RefreshButtons();
        // Scrolls the row so the chosen button is visible.
        flowLayout.ScrollControlIntoView(buttons[index]);

        // Raised on every valid call, including a click on the already active button.
        TabSelected?.Invoke(this, index);
    }

    private void RefreshButtons()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            // Each button is invalidated so the old and new active ones both repaint.
            buttons[i].IsActive = i == selectedIndex;
            buttons[i].Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        if (ShowBottomBorder)
        {
            using (Pen borderPen = new(Theme.Border, 1f))
            {
                e.Graphics.DrawLine(borderPen, 0, Height - 1, Width, Height - 1);
            }
        }
    }
}

public sealed class TabItemButton : Button
{
    /// <summary>
    /// Colors are read from the menu at paint time, so changing them takes effect on the next
    /// repaint.
    /// </summary>
    private readonly HorizontalTabMenu parentMenu;

    private readonly int pageIndex;

    private bool isHovered;

    public bool IsActive { get; set; }

    public TabItemButton(string text, HorizontalTabMenu menu, int index)
    {
        Text = text;
        TabStop = true;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.PageTab;
        parentMenu = menu;
        pageIndex = index;
        Font = Theme.BodyBoldFont;
        Cursor = Cursors.Hand;
        Margin = new Padding(2, 2, 2, 0);
        DoubleBuffered = true;
        // The width is the text width plus 24 px, never under 105. Text 60 px wide gives 105; text
        // 120 px wide gives 144.
        Size = new Size(Math.Max(105, TextRenderer.MeasureText(text, Font).Width + 24), parentMenu.TabHeight);

        // UserPaint makes OnPaint below draw the entire face instead of the standard button look.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        isHovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        isHovered = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // The focus rectangle depends on Focused, so focus changes need a repaint.
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle itemRect = new(0, 0, Width, Height);

        if (IsActive)
        {
            using (SolidBrush activeBrush = new(parentMenu.ActiveTabColor))
            {
                g.FillRectangle(activeBrush, itemRect);
            }

            using (SolidBrush accentBrush = new(parentMenu.ActiveAccentColor))
            {
                g.FillRectangle(accentBrush, 0, 0, Width, 3);
            }

            using (Pen borderPen = new(Theme.Border))
            {
                g.DrawLine(borderPen, 0, 0, 0, Height - 1);
                g.DrawLine(borderPen, Width - 1, 0, Width - 1, Height - 1);
                // The active tab has left, right and top edges but no bottom line.
                g.DrawLine(borderPen, 0, 0, Width - 1, 0);
            }

            TextRenderer.DrawText(g, Text, Font, itemRect, parentMenu.ActiveTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        else
        {
            using (SolidBrush backgroundBrush = new(isHovered ? parentMenu.HoverColor : Color.FromArgb(238, 244, 250)))
            {
                g.FillRectangle(backgroundBrush, itemRect);
            }

            using (Pen borderPen = new(Theme.LightBorder))
            {
                g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }

            // Inactive text uses BodyFont rather than the control's bold Font, and hovering
            // switches it to the active text color.
            TextRenderer.DrawText(g, Text, Theme.BodyFont, itemRect, isHovered ? parentMenu.ActiveTextColor : parentMenu.InactiveTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        if (Focused)
        {
            // The focus rectangle is inset 4 px on every side.
            ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8), Theme.Navy, Theme.Surface);
        }
    }
}
