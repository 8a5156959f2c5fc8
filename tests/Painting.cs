/*
 * Paints a CanvasForm's shapes into an off-screen bitmap by calling the form's own protected
 * OnPaint through Overlay.Call, and counts the pixels of one exact colour in a rectangle, so tests
 * can check the painted output without showing a window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TellaVik.Tests
{
    /// <summary>
    /// Paints the canvas through its own OnPaint into a bitmap of the screen's size.
    /// </summary>
    static class Painting
    {
        public static Bitmap Paint(CanvasForm canvas)
        {
            Bitmap bitmap = new Bitmap(canvas.Width, canvas.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // A black background means any other colour came from OnPaint.
                g.Clear(Color.Black);
                Rectangle all = new Rectangle(Point.Empty, bitmap.Size);
                Overlay.Call(canvas, "OnPaint", new PaintEventArgs(g, all));
            }
            return bitmap;
        }

        public static int Count(Bitmap bitmap, Rectangle area, Color color)
        {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
            {
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    // Compares ARGB values, because Color equality also compares names, and a read
                    // pixel never equals a named colour such as Color.Red.
                    if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }
}
