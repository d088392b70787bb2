/*
 * Saves screenshots of a form at 100, 125 and 150 percent scale. It writes one PNG per tab page of
 * the first TabControl found, named from path with the scale and tab number appended.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObviNix.PrintProbe;

internal static class UiReview
{
    private static IEnumerable<Control> Walk(Control c)
    {
        yield return c;
        foreach (Control child in c.Controls)
            foreach (Control nested in Walk(child))
                yield return nested;
    }

    public static void Capture(Form form, string path)
    {
        // Automatic scaling is turned off so the explicit Scale calls below are the only scaling
        // applied.
        form.AutoScaleMode = AutoScaleMode.None;
        var original = form.Size;
        foreach (int scale in new[] { 100, 125, 150 })
        {
            if (scale > 100)
            {
                // Control scaling accumulates, so the step from 125 to 150 uses 1.2, since 1.25 ×
                // 1.2 = 1.5. The form size, by contrast, is computed from the original size each
                // time.
                float factor = scale == 125 ? 1.25f : 1.2f;
                form.Scale(new SizeF(factor, factor));
                form.Size = new Size(
                    (int)(original.Width * scale / 100f),
                    (int)(original.Height * scale / 100f));
            }
            // DoEvents lets layout and painting finish before the tab lookup and each capture.
            Application.DoEvents();
            var tabs = Walk(form).OfType<TabControl>().First();
            for (int i = 0; i < tabs.TabPages.Count; i++)
            {
                tabs.SelectedIndex = i; Application.DoEvents();
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(Path.GetDirectoryName(path)!,
                    Path.GetFileNameWithoutExtension(path) + $"-{scale}-tab{i + 1}.png"));
            }
        }
    }
}
