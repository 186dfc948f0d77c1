/*
 * Draws the tray icon at run time: a blue anti-aliased filled circle with a bold white letter
 * centred on it, returned as an Icon made from the bitmap's icon handle.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelveTec;

/// <summary>Ikona zasobnika rysowana w kodzie: niebieskie koło z literą P.</summary>
public static class IconFactory
{
    public static Icon Create(int size)
    {
        using var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, size * 0.6f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (var brush = new SolidBrush(Color.FromArgb(0, 90, 170)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 0, 0, size - 1, size - 1);
            g.DrawString("P", font, Brushes.White, new RectangleF(0, 0, size, size), format);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
