/*
 * Holds one fixed light palette of static colours and a set of helpers that stamp it onto WinForms
 * controls. Callers pass a grid, input, button or tool strip to the matching Apply method, which
 * overwrites colours, borders and fonts in place. Tool strips get a PaletteRenderer, which hands a
 * PaletteColors table to the base professional renderer so backgrounds and gradients come from the
 * same palette. The renderer's own overrides draw borders, separators, item text and arrows. No
 * state is kept between calls, so a helper can be run again on a control and simply reassigns the
 * same values.
 */
namespace BelriFen;

// Application-wide colour palette and styling helpers. Forms call ApplyGrid /
// ApplyInput / ApplyButton / ApplyStrip on their controls so the whole app shares
// one flat, light look. Tool-strip, menu and status-strip rendering goes through
// PaletteRenderer, driven by the PaletteColors table below.
// ---------------------------------------------------------------------------
internal static class Theme {
    // ----- Palette (softened greyscale + ochre)
    public static readonly Color Bg        = Color.FromArgb(244, 245, 247);
    /// <summary>
    /// Background for grid cells, inputs, secondary buttons and drop-down menus.
    /// </summary>
    public static readonly Color Surface   = Color.FromArgb(255, 255, 255);
    public static readonly Color Panel     = Color.FromArgb(233, 235, 238);
    public static readonly Color AltRow    = Color.FromArgb(246, 247, 249);
    public static readonly Color Grid      = Color.FromArgb(211, 214, 219);
    public static readonly Color Line      = Color.FromArgb(180, 185, 194);
    public static readonly Color Hover     = Color.FromArgb(221, 224, 229);
    /// <summary>
    /// Pale ochre used for grid selection, pressed and checked strip buttons, and the mouse-down
    /// state of secondary buttons.
    /// </summary>
    public static readonly Color Selection = Color.FromArgb(253, 232, 191);
    public static readonly Color Text      = Color.FromArgb(31, 35, 40);
    public static readonly Color Muted     = Color.FromArgb(107, 114, 128);
    public static readonly Color Disabled  = Color.FromArgb(163, 168, 176);
    /// <summary>
    /// Fill of primary buttons and the border of selected, pressed and checked strip buttons.
    /// </summary>
    public static readonly Color Accent    = Color.FromArgb(217, 119, 6);
    public static readonly Color Good      = Color.FromArgb(21, 128, 61);
    public static readonly Color Warn      = Color.FromArgb(180, 83, 9);
    public static readonly Color Bad       = Color.FromArgb(185, 28, 28);

    // DataGridView: header/cell backgrounds, grid lines, selection, headers.
    public static void ApplyGrid(DataGridView g) {
        // Must be false for ColumnHeadersDefaultCellStyle colours to show; with header visual
        // styles on, the headers are drawn by the system theme instead.
        g.EnableHeadersVisualStyles  = false;
        g.BackgroundColor            = Surface;
        g.GridColor                  = Line;
        g.BorderStyle                = BorderStyle.FixedSingle;
        g.CellBorderStyle            = DataGridViewCellBorderStyle.Single;
        g.ColumnHeadersBorderStyle   = DataGridViewHeaderBorderStyle.Single;
        g.RowHeadersVisible          = false;
        // Selection colours match the normal ones so headers keep one look when selected, and the
        // 8px left padding matches the cell padding so header text lines up with cell text.
        g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
            BackColor = Panel, ForeColor = Muted, SelectionBackColor = Panel, SelectionForeColor = Muted,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0)
        };
        // Each call builds new Font objects and replaces the grid's existing styles. Selected
        // cells keep the dark Text colour because Selection is pale enough to stay readable.
        g.DefaultCellStyle = new DataGridViewCellStyle {
            BackColor = Surface, ForeColor = Text, SelectionBackColor = Selection, SelectionForeColor = Text,
            Font = new Font("Segoe UI", 9.5f), Padding = new Padding(8, 0, 0, 0)
        };
        // Only colours are set here; font and padding for odd rows are taken from
        // DefaultCellStyle.
        g.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle {
            BackColor = AltRow, ForeColor = Text, SelectionBackColor = Selection, SelectionForeColor = Text
        };
    }

    // TextBox / ComboBox: colours + solid borders (the white-on-white fix).
    public static void ApplyInput(Control c) {
        // Takes any Control so text boxes and combo boxes share one call; other control types get
        // only the colours, as neither type check matches.
        c.ForeColor = Text;
        c.BackColor = Surface;
        if (c is TextBox tb) tb.BorderStyle = BorderStyle.FixedSingle;
        if (c is ComboBox cb) cb.FlatStyle = FlatStyle.Flat;
    }

    // Button: primary (accent fill) or secondary (bordered surface), hand cursor.
    public static void ApplyButton(Button b, bool primary) {
        // Must be false or the button paints its themed background and ignores BackColor.
        b.UseVisualStyleBackColor = false;
        b.FlatStyle               = FlatStyle.Flat;
        b.Cursor                  = Cursors.Hand;
        b.Font                    = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular);
        if (primary) {
            b.BackColor = Accent; b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize        = 0;
            // Hover is a lighter orange than Accent and mouse-down darkens to Warn, so both states
            // stand out from the resting fill.
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(234, 138, 16);
            b.FlatAppearance.MouseDownBackColor = Warn;
        } else {
            b.BackColor = Surface; b.ForeColor = Text;
            // A secondary button's fill equals Surface, so this 1px Grid border is what separates
            // it from the form.
            b.FlatAppearance.BorderSize         = 1;
            b.FlatAppearance.BorderColor        = Grid;
            b.FlatAppearance.MouseOverBackColor = Hover;
            b.FlatAppearance.MouseDownBackColor = Selection;
        }
    }

    // ToolStrip / MenuStrip: a custom renderer that uses the palette above
    // instead of the system menu colours.
    public static void ApplyStrip(ToolStrip strip) {
        // Each strip gets its own renderer instance; assigning Renderer switches the strip to
        // custom rendering mode.
        strip.Renderer  = new PaletteRenderer();
        strip.BackColor = Panel;
        strip.ForeColor = Text;
    }

    /// <summary>
    /// Colour table read by ToolStripProfessionalRenderer. Every Begin/Middle/End gradient trio
    /// returns one colour, so the gradients paint as flat fills: strip backgrounds Panel, hover
    /// Hover, pressed and checked Selection, outlines Grid or Accent.
    /// </summary>
    sealed class PaletteColors : ProfessionalColorTable {
        /// <summary>
        /// Outline drawn around a highlighted menu item, a grey between Grid and Line.
        /// </summary>
        static readonly Color MenuHoverBorder = Color.FromArgb(184, 188, 196);

        // Use custom colours rather than the native Windows menu/selection
        // colours, so the app looks the same on every machine.
        public PaletteColors() { UseSystemColors = false; }

        /// <summary>
        /// Drop-down menus are white while the strips that open them are Panel.
        /// </summary>
        public override Color ToolStripDropDownBackground => Surface;
        public override Color MenuBorder           => Grid;
        public override Color MenuItemBorder       => MenuHoverBorder;
        public override Color MenuItemSelected     => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd   => Hover;
        public override Color MenuItemPressedGradientBegin  => Selection;
        public override Color MenuItemPressedGradientMiddle => Selection;
        public override Color MenuItemPressedGradientEnd    => Selection;
        public override Color MenuStripGradientBegin       => Panel;
        public override Color MenuStripGradientEnd         => Panel;
        public override Color ImageMarginGradientBegin    => Panel;
        public override Color ImageMarginGradientMiddle   => Panel;
        public override Color ImageMarginGradientEnd      => Panel;
        public override Color SeparatorDark               => Grid;
        public override Color SeparatorLight              => Grid;
        public override Color ToolStripGradientBegin      => Panel;
        public override Color ToolStripGradientMiddle     => Panel;
        public override Color ToolStripGradientEnd        => Panel;
        public override Color ToolStripBorder              => Grid;
        public override Color ToolStripContentPanelGradientBegin => Panel;
        public override Color ToolStripContentPanelGradientEnd   => Panel;
        public override Color ToolStripPanelGradientBegin => Panel;
        public override Color ToolStripPanelGradientEnd   => Panel;
        public override Color OverflowButtonGradientBegin => Panel;
        public override Color OverflowButtonGradientMiddle=> Panel;
        public override Color OverflowButtonGradientEnd   => Panel;
        public override Color GripDark => Grid;
        public override Color GripLight => Grid;
        public override Color ButtonSelectedHighlight => Hover;
        public override Color ButtonSelectedGradientBegin => Hover;
        public override Color ButtonSelectedGradientMiddle=> Hover;
        public override Color ButtonSelectedGradientEnd  => Hover;
        public override Color ButtonSelectedBorder       => Accent;
        public override Color ButtonPressedHighlight     => Selection;
        public override Color ButtonPressedGradientBegin => Selection;
        public override Color ButtonPressedGradientMiddle=> Selection;
        public override Color ButtonPressedGradientEnd    => Selection;
        public override Color ButtonPressedBorder        => Accent;
        public override Color ButtonCheckedHighlight      => Selection;
        public override Color ButtonCheckedHighlightBorder=> Accent;
        public override Color ButtonCheckedGradientBegin  => Selection;
        public override Color ButtonCheckedGradientMiddle=> Selection;
        public override Color ButtonCheckedGradientEnd   => Selection;
        /// <summary>
        /// Background behind check marks and images of checked menu items.
        /// </summary>
        public override Color CheckBackground             => Selection;
        public override Color CheckSelectedBackground     => Selection;
        public override Color CheckPressedBackground      => Selection;
        public override Color StatusStripGradientBegin    => Panel;
        public override Color StatusStripGradientEnd      => Panel;
    }

    sealed class PaletteRenderer : ToolStripProfessionalRenderer {
        /// <summary>
        /// RoundedEdges off gives the strips square corners.
        /// </summary>
        public PaletteRenderer() : base(new PaletteColors()) { RoundedEdges = false; }

        // Draw the strip borders explicitly: a full 1px outline for drop-downs,
        // a top edge for the status bar and a bottom edge for other strips.
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            using Pen pen = new(Grid);
            Graphics g = e.Graphics;
            // DrawRectangle with a 1px pen spans width + 1 pixels, hence the -1; a 200x100
            // drop-down is outlined from (0,0) to (199,99), keeping the right and bottom edges
            // inside the control.
            if (e.ToolStrip is ToolStripDropDown) {
                g.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            } else if (e.ToolStrip is StatusStrip) {
                // Status bar: only a top edge separating it from content.
                g.DrawLine(pen, 0, 0, e.ToolStrip.Width, 0);
            } else {
                // Plain menu strip: only the bottom edge (no sides).
                int y = e.ToolStrip.Height - 1;
                // y is the last pixel row; for a strip 24 pixels high the line runs along y = 23.
                g.DrawLine(pen, 0, y, e.ToolStrip.Width, y);
            }
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            using Pen pen = new(Grid);
            ToolStripItem item = e.Item;
            if (e.Vertical) {
                // Vertical separator is centred horizontally, e.g. an item 6 wide draws at x = 3,
                // and is inset 4 pixels from top and bottom.
                int v = item.Width / 2;
                e.Graphics.DrawLine(pen, v, 4, v, item.Height - 4);
            } else {
                // Horizontal separator sits at mid-height and is inset 4 pixels from each side.
                int h = item.Height / 2;
                e.Graphics.DrawLine(pen, 4, h, item.Width - 4, h);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            // Menu items use the palette text colour, or the disabled colour
            // when the item is disabled.
            if (e.Item is ToolStripMenuItem) {
                // Non-menu items keep the text colour they were given. TextColor has to be set
                // before the base call, which does the actual drawing.
                e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Disabled;
            }
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
            // Colours submenu and drop-down arrows; set before the base call draws them.
            e.ArrowColor = Theme.Muted;
            base.OnRenderArrow(e);
        }
    }
}
