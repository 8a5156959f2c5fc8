/*
 * Checks two rules directly. RedPixels paints one two-point red shape on its own 60 by 60 canvas
 * and counts the red pixels, so a count of zero means the shape was skipped. The second test
 * drives a full Overlay to check that marker numbers follow the markers left and that pass-through
 * mode draws and removes nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace TellaVik.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: minimum shape sizes and marker numbering.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The canvas holds only this one shape, so every red pixel counted belongs to it.
        /// </summary>
        private static int RedPixels(Tool kind, Point from, Point to)
        {
            using (CanvasForm canvas = new CanvasForm(new Rectangle(0, 0, 60, 60)))
            {
                Shape shape = new Shape();
                shape.Kind = kind;
                shape.Color = Color.Red;
                shape.Width = 5f;
                shape.Points.Add(from);
                shape.Points.Add(to);
                canvas.Shapes.Add(shape);
                using (Bitmap bitmap = Painting.Paint(canvas))
                {
                    return Painting.Count(bitmap, new Rectangle(0, 0, 60, 60), Color.Red);
                }
            }
        }

        [Fact]
        public void ArrowsUnderFourAndFramesUnderTwoPixelsAreSkipped()
        {
            // An arrow 3 px long is skipped and one 4 px long is drawn.
            Assert.Equal(0, RedPixels(Tool.Arrow, new Point(20, 20), new Point(23, 20)));
            Assert.True(RedPixels(Tool.Arrow, new Point(20, 20), new Point(24, 20)) > 0);
            // Frames 1 px tall or 1 px wide are skipped; a 2 by 2 frame is drawn even when its
            // points run up and to the left.
            Assert.Equal(0, RedPixels(Tool.Frame, new Point(20, 20), new Point(40, 21)));
            Assert.Equal(0, RedPixels(Tool.Frame, new Point(20, 20), new Point(21, 40)));
            Assert.True(RedPixels(Tool.Frame, new Point(22, 22), new Point(20, 20)) > 0);
        }

        [Fact]
        public void MarkersCountOnlyTheMarkersLeftAndPassThroughModeDrawsNothing()
        {
            using (Overlay o = new Overlay(false))
            {
                // A left press in pass-through mode adds no shape, which is why the third marker
                // below sits at index 2.
                o.Mouse("OnMouseDown", MouseButtons.Left, new Point(10, 10));
                o.Input.SetDrawing(true);
                o.Input.CurrentTool = Tool.Number;
                o.Drag(new Point(100, 100));
                o.Input.CurrentTool = Tool.Arrow;
                o.Drag(new Point(10, 10), new Point(90, 90));
                o.Input.CurrentTool = Tool.Number;
                o.Drag(new Point(200, 100), new Point(250, 150));
                // A drag with the Number tool keeps only the press point.
                Assert.Equal(new[] { new Point(200, 100) }, o.Canvas.Shapes[2].Points);
                // Numbered 2, not 3, because the arrow between the markers is not counted.
                Assert.Equal(2, o.Canvas.Shapes[2].Number);
                o.Input.Undo();
                // The two undos remove the second marker and the arrow, leaving marker 1, so the
                // new marker at index 1 is numbered 2.
                o.Input.Undo();
                o.Drag(new Point(300, 100));
                Assert.Equal(2, o.Canvas.Shapes[1].Number);
                o.Input.SetDrawing(false);
                o.Mouse("OnMouseDown", MouseButtons.Right, new Point(10, 10));
                // A right-click in pass-through mode leaves both shapes in place.
                Assert.Equal(2, o.Canvas.Shapes.Count);
            }
        }
    }
}
