/*
 * Restyles forms built from a single-column TableLayoutPanel into a navy, blue and pale paper
 * theme. Tabs builds owner-drawn tab strips. MainLayout and Dialog move existing controls out of
 * their original layout into a new shell panel with tab pages. Apply then walks the whole control
 * tree to set colors, fonts and button styling. Move takes only column 0 of a given row and skips
 * empty cells, so rows missing from the source layout are left out. Styling that must override
 * Apply, such as the title's colors, is set after it runs.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObviNix.PrintProbe;

// End-user interface theme.
internal static class SettingsTheme
{
    static readonly Color Navy = ColorTranslator.FromHtml("#101C30");
    static readonly Color Blue = ColorTranslator.FromHtml("#1769D2");
    static readonly Color Cyan = ColorTranslator.FromHtml("#18C7D9");
    static readonly Color Paper = ColorTranslator.FromHtml("#F4F7FB");
    static readonly Color Ink = ColorTranslator.FromHtml("#17253C");
    static readonly ToolTip Hints = new();

    public static TabControl Tabs(params string[] names)
    {
        var tabs = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed, ItemSize = new Size(180, 36), Padding = new Point(10, 6) };
        foreach (string name in names) tabs.TabPages.Add(new TabPage(name) { BackColor = Paper, Padding = new Padding(10) });
        // Owner drawing paints each tab: the selected one blue, the rest navy, with white centered
        // text. A 2-pixel cyan line is drawn 2 pixels above the bottom edge so it stays inside the
        // tab bounds.
        tabs.DrawItem += (_, e) =>
        {
            Rectangle r = e.Bounds;
            using var brush = new SolidBrush(e.Index == tabs.SelectedIndex ? Blue : Navy);
            e.Graphics.FillRectangle(brush, r);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using var pen = new Pen(Cyan, 2);
            e.Graphics.DrawLine(pen, r.Left, r.Bottom - 2, r.Right, r.Bottom - 2);
        };
        return tabs;
    }

    public static void MainLayout(Form form, TableLayoutPanel old)
    {
        var tabs = Tabs("01 인쇄 시험", "02 관찰 · 로그", "03 시험 안내");
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
        // Rows 0 to 3 have fixed heights of 40, 84, 62 and 88 pixels. The fifth row, holding the
        // tabs, takes all remaining height.
        foreach (int height in new[] { 40, 84, 62, 88 }) shell.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Source rows 0, 2, 3 and 4 fill shell rows 0 to 3. Source row 1 goes to the third tab
        // instead.
        Move(old, shell, 0, 0); Move(old, shell, 2, 1); Move(old, shell, 3, 2); Move(old, shell, 4, 3);
        shell.Controls.Add(tabs, 0, 4);
        // A negative height marks a fill row. Here {84, -1, 42} gives 84 pixels, then the
        // remaining space, then 42 pixels for source rows 5, 6 and 7.
        Group(old, tabs.TabPages[0], new[] { 5, 6, 7 }, new[] { 84f, -1f, 42f });
        Group(old, tabs.TabPages[1], new[] { 8, 9 }, new[] { -1f, 52f });
        Group(old, tabs.TabPages[2], new[] { 1 }, new[] { -1f });
        form.Controls.Remove(old); form.Controls.Add(shell); Apply(form);
        // The title is styled after Apply because Apply would otherwise reset its ForeColor to
        // Ink.
        if (shell.GetControlFromPosition(0, 0) is Control title)
        { title.BackColor = Navy; title.ForeColor = Color.White; title.Font = new Font(form.Font.FontFamily, 12, FontStyle.Bold); }
    }

    static void Move(TableLayoutPanel from, TableLayoutPanel to, int row, int dest)
    {
        if (from.GetControlFromPosition(0, row) is Control control) to.Controls.Add(control, 0, dest);
    }

    static void Group(TableLayoutPanel source, TabPage page, int[] rows, float[] heights)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, AutoScroll = true };
        for (int i = 0; i < rows.Length; i++)
        {
            // Percent rows use 100, so a single negative entry takes all space left after the
            // absolute rows.
            panel.RowStyles.Add(new RowStyle(heights[i] < 0 ? SizeType.Percent : SizeType.Absolute, heights[i] < 0 ? 100 : heights[i]));
            Move(source, panel, rows[i], i);
        }
        page.Controls.Add(panel);
    }

    public static void Dialog(Form form, Control body, string title, string scope)
    {
        // The body is detached first so it can be re-parented into the single tab page beneath a
        // 44-pixel navy scope label.
        form.Controls.Remove(body);
        var tabs = Tabs(title); tabs.TabPages[0].Controls.Add(body);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.Controls.Add(new Label { Text = scope, Dock = DockStyle.Fill, Padding = new Padding(12, 10, 8, 0), BackColor = Navy, ForeColor = Color.White }, 0, 0);
        shell.Controls.Add(tabs, 0, 1);
        form.Controls.Add(shell); Apply(form);
    }

    static void Apply(Control control)
    {
        // Every control first gets Ink, and a Label whose BackColor is already navy is switched
        // back to white text, which keeps the Dialog scope label readable. The type checks are
        // independent ifs, so a control may match several of them.
        control.ForeColor = Ink;
        // The form font is replaced here, so fonts built from form.Font afterwards, like the
        // MainLayout title font, use this family.
        if (control is Form form) { form.AutoScaleMode = AutoScaleMode.Dpi; form.BackColor = Paper; form.Font = new Font("맑은 고딕", 9.5f); }
        if (control is Label label && label.BackColor == Navy) label.ForeColor = Color.White;
        if (control is TabPage or TableLayoutPanel or FlowLayoutPanel) control.BackColor = Paper;
        if (control is FlowLayoutPanel flow) { flow.WrapContents = true; flow.AutoScroll = true; }
        if (control is TextBox or ComboBox or ListView) control.BackColor = Color.White;
        if (control is Button button)
        {
            button.AutoSize = true; button.MinimumSize = new Size(0, 34); button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Blue; button.ForeColor = Color.White; button.Padding = new Padding(8, 0, 8, 0);
            button.Margin = new Padding(4);
        }
        // Recursion reaches every nested control, including the tab pages and panels built above.
        foreach (Control child in control.Controls) Apply(child);
    }

    /// <summary>
    /// One shared ToolTip serves every control for the life of the process. A disposed control is
    /// taken off it, so it does not keep closed dialogs alive.
    /// </summary>
    public static void Hint(Control control, string text)
    {
        Hints.SetToolTip(control, text);
        control.Disposed += (_, _) => Hints.SetToolTip(control, null);
    }
}
