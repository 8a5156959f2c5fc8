using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace TellaVik.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: minimum shape sizes, marker numbering, the drag threshold
    /// and keeping the toolbar on screen.
    /// </summary>
    public class RuleTests
    {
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
            Assert.Equal(0, RedPixels(Tool.Arrow, new Point(20, 20), new Point(23, 20)));
            Assert.True(RedPixels(Tool.Arrow, new Point(20, 20), new Point(24, 20)) > 0);
            Assert.Equal(0, RedPixels(Tool.Frame, new Point(20, 20), new Point(40, 21)));
            Assert.Equal(0, RedPixels(Tool.Frame, new Point(20, 20), new Point(21, 40)));
            Assert.True(RedPixels(Tool.Frame, new Point(22, 22), new Point(20, 20)) > 0);
        }

        [Fact]
        public void MarkersCountOnlyTheMarkersLeftAndPassThroughModeDrawsNothing()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Mouse("OnMouseDown", MouseButtons.Left, new Point(10, 10));
                o.Input.SetDrawing(true);
                o.Input.CurrentTool = Tool.Number;
                o.Drag(new Point(100, 100));
                o.Input.CurrentTool = Tool.Arrow;
                o.Drag(new Point(10, 10), new Point(90, 90));
                o.Input.CurrentTool = Tool.Number;
                o.Drag(new Point(200, 100), new Point(250, 150));
                Assert.Equal(new[] { new Point(200, 100) }, o.Canvas.Shapes[2].Points);
                Assert.Equal(2, o.Canvas.Shapes[2].Number);
                o.Input.Undo();
                o.Input.Undo();
                o.Drag(new Point(300, 100));
                Assert.Equal(2, o.Canvas.Shapes[1].Number);
                o.Input.SetDrawing(false);
                o.Mouse("OnMouseDown", MouseButtons.Right, new Point(10, 10));
                Assert.Equal(2, o.Canvas.Shapes.Count);
            }
        }

        [Fact]
        public void IconMovesUnderFivePixelsAreClicksAndDragsEndOnScreen()
        {
            using (Overlay o = new Overlay(false))
            {
                Control icon = (Control)Overlay.Get(o.Toolbar, "iconButton");
                MouseEventArgs left = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
                o.Toolbar.SetExpanded(true);
                Point start = o.Toolbar.Location;
                Cursor.Position = new Point(600, 400);
                Overlay.Call(o.Toolbar, "IconMouseDown", icon, left);
                Cursor.Position = new Point(604, 396);
                Overlay.Call(o.Toolbar, "IconMouseMove", icon, left);
                Overlay.Call(o.Toolbar, "IconMouseUp", icon, left);
                Assert.Equal(start, o.Toolbar.Location);
                Assert.False(o.Toolbar.Expanded);

                Cursor.Position = new Point(600, 400);
                Overlay.Call(o.Toolbar, "IconMouseDown", icon, left);
                Cursor.Position = new Point(595, 400);
                Overlay.Call(o.Toolbar, "IconMouseMove", icon, left);
                Assert.Equal(new Point(start.X - 5, start.Y), o.Toolbar.Location);
                Cursor.Position = new Point(0, 0);
                Overlay.Call(o.Toolbar, "IconMouseMove", icon, left);
                Overlay.Call(o.Toolbar, "IconMouseUp", icon, left);
                Assert.Equal(Point.Empty, o.Toolbar.Location);
                Assert.False(o.Toolbar.Expanded);

                Rectangle screen = Native.VirtualScreen();
                o.Toolbar.Location = new Point(5000, 5000);
                o.Toolbar.KeepOnScreen();
                Assert.Equal(new Point(screen.Right - o.Toolbar.Width, screen.Bottom - o.Toolbar.Height),
                    o.Toolbar.Location);
            }
        }
    }
}
