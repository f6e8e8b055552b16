/*
 * Turns a WinForms ToolStrip into a flat toolbar of rounded, coloured drop-down menus with
 * icon-font glyphs. Apply sets the strip's font and renderer. Menu then adds a button whose
 * drop-down copies that font, so Apply must come first. Item adds an entry, drawn in the menu's
 * foreground colour, that runs the given action. The renderer drops the strip border and paints
 * buttons as rounded rectangles.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IPAM.Desktop
{
internal static class DesktopChrome
{
    internal static void Apply(ToolStrip toolbar)
    {
        toolbar.Font = new Font("Segoe UI", 10);
        toolbar.BackColor = Color.FromArgb(248, 250, 254);
        toolbar.AutoSize = true;
        toolbar.Padding = new Padding(12, 9, 12, 9);
        toolbar.Renderer = new ChromeRenderer();
    }
    /// <summary>
    /// Draws one icon-font character centred on a transparent 24-by-24 bitmap; the caller owns the
    /// returned image.
    /// </summary>
    internal static Image Glyph(string glyph, Color color)
    {
        var image = new Bitmap(24, 24);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.Transparent);
        using var font = new Font("Segoe MDL2 Assets", 14, GraphicsUnit.Pixel);
        TextRenderer.DrawText(graphics, glyph, font, new Rectangle(0, 0, 24, 24), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        return image;
    }
    internal static ToolStripDropDownButton Menu(ToolStrip toolbar, string text, string glyph, Color background, Color foreground)
    {
        var button = new ToolStripDropDownButton(text, Glyph(glyph, foreground)) { BackColor = background, ForeColor = foreground, Padding = new Padding(10, 7, 10, 7), Margin = new Padding(0, 0, 9, 0), ToolTipText = text };
        button.DropDown.Font = toolbar.Font;
        button.DropDown.Padding = new Padding(5);
        toolbar.Items.Add(button);
        return button;
    }
    internal static ToolStripMenuItem Item(ToolStripDropDownButton menu, string text, string glyph, Action action)
    {
        var item = new ToolStripMenuItem(text, Glyph(glyph, menu.ForeColor), (_, _) => action()) { Padding = new Padding(8, 8, 16, 8) };
        menu.DropDownItems.Add(item);
        return item;
    }
    private sealed class ChromeRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges false stops the base renderer from rounding the strip's own corners; button
        /// corners come from Paint instead.
        /// </summary>
        internal ChromeRenderer() : base(new ChromeColors()) => RoundedEdges = false;
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) { Paint(e); }
        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) { Paint(e); }
        private static void Paint(ToolStripItemRenderEventArgs e)
        {
            // Subtracting one keeps the right and bottom arcs inside the item. On an 80-by-36 item
            // the rect is 79 by 35, and each 14-pixel arc gives a 7-pixel corner radius.
            var rect = new Rectangle(0, 0, e.Item.Width - 1, e.Item.Height - 1);
            using var path = new GraphicsPath();
            path.AddArc(rect.Left, rect.Top, 14, 14, 180, 90);
            path.AddArc(rect.Right - 14, rect.Top, 14, 14, 270, 90);
            path.AddArc(rect.Right - 14, rect.Bottom - 14, 14, 14, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - 14, 14, 14, 90, 90);
            path.CloseFigure();
            var background = e.Item.BackColor;
            // A hovered or pressed item darkens its own back colour slightly, so each menu keeps
            // its hue.
            if (e.Item.Selected || e.Item.Pressed)
                background = ControlPaint.Dark(background, .07f);
            // The previous smoothing mode is restored because the same Graphics is shared with the
            // rest of the item's painting.
            var previous = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(background);
            e.Graphics.FillPath(brush, path);
            e.Graphics.SmoothingMode = previous;
        }
    }
    private sealed class ChromeColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Color.White;
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
        public override Color MenuItemSelected => Color.FromArgb(230, 242, 255);
        public override Color MenuItemBorder => Color.FromArgb(210, 229, 248);
        public override Color MenuBorder => Color.FromArgb(215, 225, 238);
    }
}
}
