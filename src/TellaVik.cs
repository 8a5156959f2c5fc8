/*
 * Draws annotations over the whole virtual desktop with three top-most windows that share one list
 * of shapes. A click-through, colour-keyed CanvasForm paints the shapes. A nearly invisible
 * InputForm with the same bounds captures the mouse only while drawing is on; it adds Shape
 * records to the canvas list and repaints only the area it touched. A small ToolbarForm switches
 * tool, colour and mode, and passes undo, clear and hide on. Controller owns all three windows,
 * polls a background process probe and a show signal, and shows or hides them together, while
 * Program allows only one instance per session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TellaVik
{
    /// <summary>
    /// Win32 imports and helpers for window styles, DPI awareness, screen metrics and the
    /// foreground window.
    /// </summary>
    static class Native
    {
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended style that lets mouse input fall through to the windows below; InputForm
        /// toggles it at runtime to turn drawing on and off.
        /// </summary>
        public const int WS_EX_TRANSPARENT = 0x00000020;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_LAYERED = 0x00080000;

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Returns the bounding box of all monitors. Left and Top are negative when a monitor sits
        /// left of or above the primary one, and values are in physical pixels because Program
        /// calls SetProcessDPIAware first.
        /// </summary>
        public static Rectangle VirtualScreen()
        {
            // SM_XVIRTUALSCREEN=76, SM_YVIRTUALSCREEN=77, SM_CXVIRTUALSCREEN=78, SM_CYVIRTUALSCREEN=79
            return new Rectangle(
                GetSystemMetrics(76),
                GetSystemMetrics(77),
                GetSystemMetrics(78),
                GetSystemMetrics(79));
        }

        /// <summary>
        /// Returns true only when a window of another process is in the foreground. With no
        /// foreground window, or one of this program's forms, it returns false, so Controller
        /// leaves drawing mode only after the user has switched away.
        /// </summary>
        public static bool ForegroundIsForeign()
        {
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero)
            {
                return false;
            }
            uint pid;
            // The returned thread id is ignored; only the process id is compared.
            GetWindowThreadProcessId(fg, out pid);
            return pid != (uint)Process.GetCurrentProcess().Id;
        }
    }

    /// <summary>
    /// Pen keeps every mouse position, Arrow and Frame keep exactly two points (anchor and moving
    /// end), and Number keeps one.
    /// </summary>
    enum Tool { Pen, Arrow, Frame, Number }

    /// <summary>
    /// One annotation, created at mouse-down by InputForm and painted by CanvasForm; after creation
    /// only Points changes, during a drag.
    /// </summary>
    sealed class Shape
    {
        public Tool Kind;
        public readonly List<Point> Points = new List<Point>();
        public Color Color;
        public float Width;
        /// <summary>
        /// Sequence label, used only for Number shapes and left at zero for the others.
        /// </summary>
        public int Number;

        /// <summary>
        /// First and Last throw on an empty list; OnPaint skips empty shapes, and InputForm adds a
        /// point before it stores any shape.
        /// </summary>
        public Point First { get { return Points[0]; } }
        public Point Last { get { return Points[Points.Count - 1]; } }
    }

    sealed class CanvasForm : Form
    {
        /// <summary>
        /// Marker radius in pixels; InputForm also uses it to size the repaint area after placing a
        /// marker.
        /// </summary>
        public const int NumberRadius = 18;

        /// <summary>
        /// Painted in list order, so later shapes cover earlier ones. Only InputForm changes the
        /// list, and it must invalidate the canvas after every change.
        /// </summary>
        public readonly List<Shape> Shapes = new List<Shape>();
        private readonly Font numberFont = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        /// <summary>
        /// Background colour that TransparencyKey turns fully see-through; any shape pixel of
        /// exactly this colour would also vanish.
        /// </summary>
        private static readonly Color KeyColor = Color.FromArgb(1, 2, 3);

        public CanvasForm(Rectangle bounds)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = KeyColor;
            TransparencyKey = KeyColor;
            DoubleBuffered = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Transparent together with layered passes every click to the windows below, so
                // the canvas never takes input; the tool-window style keeps it out of Alt+Tab and
                // the taskbar.
                cp.ExStyle |= Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_LAYERED;
                return cp;
            }
        }

        /// <summary>
        /// Showing the overlay must not take focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Refuses only a close made by the user, such as Alt+F4; Application.Exit and system
            // shutdown still close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Aliased edges and text keep blended pixels from forming a fringe against the key
            // colour.
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            foreach (Shape shape in Shapes)
            {
                if (shape.Points.Count == 0)
                {
                    continue;
                }
                switch (shape.Kind)
                {
                    case Tool.Pen:
                        DrawPen(g, shape);
                        break;
                    case Tool.Arrow:
                        DrawArrow(g, shape);
                        break;
                    case Tool.Frame:
                        DrawFrame(g, shape);
                        break;
                    case Tool.Number:
                        DrawNumber(g, shape);
                        break;
                }
            }
        }

        private static void DrawPen(Graphics g, Shape shape)
        {
            // A click without movement leaves one point, and DrawLines needs at least two, so a
            // dot as wide as the pen is filled instead.
            if (shape.Points.Count == 1)
            {
                using (SolidBrush brush = new SolidBrush(shape.Color))
                {
                    float r = shape.Width / 2f;
                    g.FillEllipse(brush, shape.First.X - r, shape.First.Y - r, shape.Width, shape.Width);
                }
                return;
            }
            using (Pen pen = new Pen(shape.Color, shape.Width))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Round caps and joins make the polyline read as one stroke even at sharp turns.
                g.DrawLines(pen, shape.Points.ToArray());
            }
        }

        private static void DrawArrow(Graphics g, Shape shape)
        {
            PointF from = shape.First;
            PointF to = shape.Last;
            float dx = to.X - from.X, dy = to.Y - from.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            // Arrows under 4 px are skipped. This covers the zero length right after mouse-down
            // and keeps the division below away from zero.
            if (length < 4f)
            {
                return;
            }
            float ux = dx / length, uy = dy / length;
            // The head is 60% of the arrow's length, capped at 28 px: a 30 px arrow gets an 18 px
            // head and a 100 px arrow gets 28 px.
            float head = Math.Min(28f, length * 0.6f);
            float half = head * 0.5f;
            // The shaft stops at the base of the head, not at the tip, so the wide round-capped
            // pen does not poke past the point.
            PointF basePoint = new PointF(to.X - ux * head, to.Y - uy * head);
            using (Pen pen = new Pen(shape.Color, shape.Width + 1f))
            {
                pen.StartCap = LineCap.Round;
                g.DrawLine(pen, from, basePoint);
            }
            // (-uy, ux) is perpendicular to the arrow, and the two base corners sit half a head
            // length on each side of basePoint, so the head is as wide as it is long. For a
            // rightward arrow with head 28, the corners are basePoint ±14 vertically.
            PointF[] triangle = {
                to,
                new PointF(basePoint.X - uy * half, basePoint.Y + ux * half),
                new PointF(basePoint.X + uy * half, basePoint.Y - ux * half)
            };
            using (SolidBrush brush = new SolidBrush(shape.Color))
            {
                g.FillPolygon(brush, triangle);
            }
        }

        private static void DrawFrame(Graphics g, Shape shape)
        {
            // Normalises the two corners, so dragging in any direction gives a rectangle of
            // positive size.
            Rectangle rect = Rectangle.FromLTRB(
                Math.Min(shape.First.X, shape.Last.X), Math.Min(shape.First.Y, shape.Last.Y),
                Math.Max(shape.First.X, shape.Last.X), Math.Max(shape.First.Y, shape.Last.Y));
            // Skipped while narrower than 2 px either way, for example right after mouse-down,
            // when both points coincide.
            if (rect.Width < 2 || rect.Height < 2)
            {
                return;
            }
            using (Pen pen = new Pen(shape.Color, shape.Width))
            {
                g.DrawRectangle(pen, rect);
            }
        }

        private void DrawNumber(Graphics g, Shape shape)
        {
            // A 36 px circle centred on the click point; the number is centred in the same
            // rectangle.
            Rectangle circle = new Rectangle(shape.First.X - NumberRadius, shape.First.Y - NumberRadius,
                NumberRadius * 2, NumberRadius * 2);
            using (SolidBrush fill = new SolidBrush(shape.Color))
            {
                g.FillEllipse(fill, circle);
            }
            // Fills whose HSL brightness is above 0.55 get black digits and the rest get white. Of
            // the toolbar colours, only DodgerBlue (about 0.56) passes; red, gold and LimeGreen
            // are all exactly 0.5.
            bool dark = shape.Color.GetBrightness() > 0.55f;
            using (SolidBrush text = new SolidBrush(dark ? Color.Black : Color.White))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(shape.Number.ToString(), numberFont, text, circle, sf);
            }
        }
    }

    /// <summary>
    /// A full-screen window that turns mouse gestures into shapes on the canvas. It stays
    /// click-through until SetDrawing(true).
    /// </summary>
    sealed class InputForm : Form
    {
        /// <summary>
        /// Settings given to the next shape; changing them never alters shapes already drawn.
        /// </summary>
        public Tool CurrentTool = Tool.Arrow;
        public Color PenColor = Color.Red;
        public float PenWidth = 5f;
        /// <summary>
        /// Set by Controller and invoked on Esc; KeyPreview lets the form see the key before any
        /// child control.
        /// </summary>
        public Action EscapePressed;

        private readonly CanvasForm canvas;
        /// <summary>
        /// The shape being dragged. It is null between gestures, for Number markers and after
        /// SetDrawing.
        /// </summary>
        private Shape current;
        private bool drawing;

        public InputForm(Rectangle bounds, CanvasForm canvasForm)
        {
            canvas = canvasForm;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            // Opacity below 1 makes the form layered and almost invisible, while it can still take
            // clicks once the transparent style is removed.
            Opacity = 0.01;
            Cursor = Cursors.Cross;
            KeyPreview = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Starts click-through. WS_EX_LAYERED is not added here because setting Opacity
                // already makes the window layered.
                cp.ExStyle |= Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        public bool Drawing
        {
            get { return drawing; }
        }

        /// <summary>
        /// CreateParams applies only when the handle is created, so the mode is changed by editing
        /// the live extended style. Any gesture in progress is dropped, but its shape stays on the
        /// canvas.
        /// </summary>
        public void SetDrawing(bool enabled)
        {
            drawing = enabled;
            current = null;
            int ex = Native.GetWindowLong(Handle, Native.GWL_EXSTYLE);
            if (enabled)
            {
                ex &= ~Native.WS_EX_TRANSPARENT;
            }
            else
            {
                ex |= Native.WS_EX_TRANSPARENT;
            }
            Native.SetWindowLong(Handle, Native.GWL_EXSTYLE, ex);
        }

        /// <summary>
        /// Removes the newest shape of any kind and does nothing on an empty list; removing a
        /// marker also lowers the number the next marker gets.
        /// </summary>
        public void Undo()
        {
            if (canvas.Shapes.Count > 0)
            {
                canvas.Shapes.RemoveAt(canvas.Shapes.Count - 1);
                canvas.Invalidate();
            }
        }

        /// <summary>
        /// Empties the list and repaints the whole canvas.
        /// </summary>
        public void ClearAll()
        {
            canvas.Shapes.Clear();
            canvas.Invalidate();
        }

        /// <summary>
        /// Counts the markers still present and adds one. Undo only ever removes the newest shape,
        /// so the remaining markers are always 1..n, and after markers 1 to 3 the next one is 4.
        /// </summary>
        private int NextNumber()
        {
            int count = 0;
            foreach (Shape shape in canvas.Shapes)
            {
                if (shape.Kind == Tool.Number)
                {
                    count++;
                }
            }
            return count + 1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!drawing)
            {
                return;
            }
            // A right click undoes instead of drawing.
            if (e.Button == MouseButtons.Right)
            {
                Undo();
                return;
            }
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Shape shape = new Shape();
            shape.Kind = CurrentTool;
            shape.Color = PenColor;
            shape.Width = PenWidth;
            shape.Points.Add(e.Location);
            // A marker is finished with one click. It is stored without becoming current, so mouse
            // moves leave it alone, and the repaint area is its radius plus 4 px.
            if (CurrentTool == Tool.Number)
            {
                shape.Number = NextNumber();
                canvas.Shapes.Add(shape);
                InvalidateBox(e.Location, e.Location, CanvasForm.NumberRadius + 4);
                return;
            }
            // Arrow and Frame get a second point equal to the first; OnMouseMove then overwrites
            // Points[1] as the moving end.
            if (CurrentTool != Tool.Pen)
            {
                shape.Points.Add(e.Location);
            }
            current = shape;
            // The shape is added at once so it shows while it is being dragged.
            canvas.Shapes.Add(shape);
            // The 12 px pad covers the single-point dot for pens up to about 24 px wide.
            InvalidateBox(e.Location, e.Location, 12);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only left-button drags extend the current shape.
            if (current == null || e.Button != MouseButtons.Left)
            {
                return;
            }
            Point previous = current.Last;
            // Unchanged positions add no duplicate point and cause no repaint.
            if (previous == e.Location)
            {
                return;
            }
            if (current.Kind == Tool.Pen)
            {
                current.Points.Add(e.Location);
                // Repaints only the new segment's box, padded by the pen width plus 4 px, not the
                // whole screen.
                InvalidateBox(previous, e.Location, (int)PenWidth + 4);
            }
            else
            {
                // Both the old extent and the new one are invalidated, so the previous arrow or
                // frame is erased where it no longer lies. The 40 px pad covers an arrowhead
                // reaching up to 14 px beside the shaft, plus the pen width.
                Point from = current.First;
                current.Points[1] = e.Location;
                InvalidateBox(from, previous, 40);
                InvalidateBox(from, e.Location, 40);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ends the gesture; the shape stays in the list as drawn.
            current = null;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape && EscapePressed != null)
            {
                EscapePressed();
            }
        }

        /// <summary>
        /// Invalidates the box spanned by two points, grown by pad on every side. Both forms share
        /// the same bounds, so input coordinates are canvas coordinates; for example a=(100,50),
        /// b=(80,70) and pad 10 give LTRB 70,40,110,80.
        /// </summary>
        private void InvalidateBox(Point a, Point b, int pad)
        {
            Rectangle rect = Rectangle.FromLTRB(
                Math.Min(a.X, b.X) - pad, Math.Min(a.Y, b.Y) - pad,
                Math.Max(a.X, b.X) + pad, Math.Max(a.Y, b.Y) + pad);
            canvas.Invalidate(rect);
        }
    }

    /// <summary>
    /// A floating toolbar whose coloured icon toggles the tool row when clicked and moves the
    /// toolbar when dragged. Every tool and colour button also turns drawing on.
    /// </summary>
    sealed class ToolbarForm : Form
    {
        private readonly InputForm input;
        private readonly Button iconButton;
        private readonly FlowLayoutPanel tools;
        private readonly Button modeButton;
        private readonly Button hideButton;
        /// <summary>
        /// Parallel lists: toolKinds[i] is the tool of toolButtons[i], which UpdateLabels uses to
        /// highlight the active tool.
        /// </summary>
        private readonly List<Button> toolButtons = new List<Button>();
        private readonly List<Tool> toolKinds = new List<Tool>();

        /// <summary>
        /// Screen positions of the cursor and the form at icon mouse-down, which the drag offsets
        /// are measured from.
        /// </summary>
        private Point dragStartCursor;
        private Point dragStartLocation;
        private bool dragging;
        /// <summary>
        /// Made once, so that UpdateLabels does not leave a new font behind on every call.
        /// </summary>
        private readonly Font boldFont;
        public Action HideRequested;

        public ToolbarForm(InputForm inputForm)
        {
            input = inputForm;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            Padding = new Padding(1);
            Font = new Font("Segoe UI", 9f);
            boldFont = new Font(Font, FontStyle.Bold);

            // A horizontal row holding the icon and then the tool panel; with AutoSize the form
            // shrinks to the icon alone when collapsed.
            FlowLayoutPanel root = new FlowLayoutPanel();
            root.AutoSize = true;
            root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            root.WrapContents = false;
            root.Margin = new Padding(0);
            Controls.Add(root);

            iconButton = new Button();
            iconButton.Width = 40;
            iconButton.Height = 40;
            iconButton.Margin = new Padding(2);
            iconButton.FlatStyle = FlatStyle.Flat;
            iconButton.FlatAppearance.BorderSize = 0;
            iconButton.BackColor = MouseColor;
            iconButton.ForeColor = Color.White;
            iconButton.Font = new Font("Segoe UI Symbol", 15f, FontStyle.Bold);
            iconButton.Text = "✎";
            iconButton.Cursor = Cursors.SizeAll;
            iconButton.MouseDown += IconMouseDown;
            iconButton.MouseMove += IconMouseMove;
            iconButton.MouseUp += IconMouseUp;
            root.Controls.Add(iconButton);

            tools = new FlowLayoutPanel();
            tools.AutoSize = true;
            tools.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tools.WrapContents = false;
            tools.Margin = new Padding(0, 5, 2, 0);
            tools.Visible = false;
            root.Controls.Add(tools);

            modeButton = MakeButton("Мышь");
            // Flips between drawing and pass-through mode.
            modeButton.Click += delegate { input.SetDrawing(!input.Drawing); UpdateLabels(); };
            tools.Controls.Add(modeButton);

            tools.Controls.Add(MakeToolButton("Стрелка", Tool.Arrow));
            tools.Controls.Add(MakeToolButton("Рамка", Tool.Frame));
            tools.Controls.Add(MakeToolButton("Номер", Tool.Number));
            tools.Controls.Add(MakeToolButton("Перо", Tool.Pen));
            tools.Controls.Add(MakeColorButton(Color.Red));
            tools.Controls.Add(MakeColorButton(Color.Gold));
            tools.Controls.Add(MakeColorButton(Color.LimeGreen));
            tools.Controls.Add(MakeColorButton(Color.DodgerBlue));

            Button undoButton = MakeButton("Отменить");
            undoButton.Click += delegate { input.Undo(); };
            tools.Controls.Add(undoButton);
            Button clearButton = MakeButton("Очистить");
            clearButton.Click += delegate { input.ClearAll(); };
            tools.Controls.Add(clearButton);
            hideButton = MakeButton("Скрыть");
            hideButton.Click += delegate { if (HideRequested != null) HideRequested(); };
            tools.Controls.Add(hideButton);

            UpdateLabels();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Only a tool window, not click-through, because the toolbar must take clicks.
                cp.ExStyle |= Native.WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Color.Gray))
            {
                // Draws a one-pixel grey border, and Padding(1) keeps the child controls inside
                // it.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        public bool Expanded
        {
            get { return tools.Visible; }
        }

        public void SetExpanded(bool expanded)
        {
            tools.Visible = expanded;
            // Expanding widens the form, so it is pulled back onto the screen afterwards.
            KeepOnScreen();
            Invalidate();
        }

        public void SetHideAllowed(bool allowed)
        {
            // Controller hides this button while a session runs, because visibility is forced
            // then.
            hideButton.Visible = allowed;
        }

        private static Button MakeButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 2, 6, 2),
                Margin = new Padding(3)
            };
        }

        private Button MakeToolButton(string text, Tool tool)
        {
            Button button = MakeButton(text);
            button.Click += delegate
            {
                input.CurrentTool = tool;
                input.SetDrawing(true);
                UpdateLabels();
            };
            toolButtons.Add(button);
            toolKinds.Add(tool);
            return button;
        }

        private Button MakeColorButton(Color color)
        {
            Button button = new Button();
            button.Width = 28;
            button.Height = 28;
            button.Margin = new Padding(3);
            button.BackColor = color;
            button.FlatStyle = FlatStyle.Flat;
            button.Click += delegate
            {
                input.PenColor = color;
                input.SetDrawing(true);
                UpdateLabels();
            };
            return button;
        }

        /// <summary>
        /// Labels are not bound to InputForm, so this must run after every change of mode or tool.
        /// While not drawing, no tool button is highlighted.
        /// </summary>
        public void UpdateLabels()
        {
            iconButton.BackColor = input.Drawing ? DrawColor : MouseColor;
            modeButton.Text = input.Drawing ? "Рисую" : "Мышь";
            modeButton.Font = boldFont;
            for (int i = 0; i < toolButtons.Count; i++)
            {
                bool active = input.Drawing && toolKinds[i] == input.CurrentTool;
                toolButtons[i].Font = active ? boldFont : Font;
                toolButtons[i].BackColor = active ? Color.LightSkyBlue : SystemColors.Control;
            }
        }

        private void IconMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            // Screen coordinates are used because the button moves with the form during a drag,
            // which would shift its client coordinates.
            dragStartCursor = Cursor.Position;
            dragStartLocation = Location;
            dragging = false;
        }

        private void IconMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Point now = Cursor.Position;
            int dx = now.X - dragStartCursor.X, dy = now.Y - dragStartCursor.Y;
            // A movement under 5 px on both axes still counts as a click: dx=3, dy=-4 stays a
            // click, while dx=6 starts a drag.
            if (!dragging && Math.Abs(dx) < 5 && Math.Abs(dy) < 5)
            {
                return;
            }
            dragging = true;
            Location = new Point(dragStartLocation.X + dx, dragStartLocation.Y + dy);
        }

        private void IconMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            // A release after dragging settles the position, and a release without dragging
            // toggles the tool row.
            if (dragging)
            {
                dragging = false;
                KeepOnScreen();
            }
            else
            {
                SetExpanded(!Expanded);
            }
        }

        /// <summary>
        /// Clamps the toolbar inside the virtual-screen rectangle. On a 0..1920 px wide screen, a
        /// 300 px toolbar at Left 1800 moves to x=1620.
        /// </summary>
        public void KeepOnScreen()
        {
            Rectangle vs = Native.VirtualScreen();
            int x = Math.Max(vs.Left, Math.Min(Left, vs.Right - Width));
            int y = Math.Max(vs.Top, Math.Min(Top, vs.Bottom - Height));
            Location = new Point(x, y);
        }

        /// <summary>
        /// Icon background in pass-through mode and in drawing mode.
        /// </summary>
        private static readonly Color MouseColor = Color.FromArgb(240, 120, 30);
        private static readonly Color DrawColor = Color.FromArgb(200, 30, 30);
    }

    /// <summary>
    /// Shows the three windows while a session is detected or a manual request is pending, and
    /// hides them otherwise. All window work runs on the UI thread through uiTimer.
    /// </summary>
    sealed class Controller
    {
        private readonly bool watchMode;
        private readonly CanvasForm canvas;
        private readonly InputForm input;
        private readonly ToolbarForm toolbar;
        private readonly System.Windows.Forms.Timer uiTimer;
        private readonly System.Threading.Timer probeTimer;
        private readonly EventWaitHandle showEvent;

        /// <summary>
        /// Written by the probe timer on a thread-pool thread and read on the UI thread, hence
        /// volatile.
        /// </summary>
        private volatile bool sessionActive;
        /// <summary>
        /// Starts true without watch mode, so a plain launch shows the toolbar at once; only a hide
        /// request clears it.
        /// </summary>
        private bool manualShown;
        private bool visible;
        /// <summary>
        /// The toolbar gets its default position only on the first show; later shows keep where the
        /// user left it.
        /// </summary>
        private bool placed;

        public Controller(bool watch, EventWaitHandle showSignal)
        {
            watchMode = watch;
            showEvent = showSignal;
            manualShown = !watch;

            Rectangle bounds = Native.VirtualScreen();
            canvas = new CanvasForm(bounds);
            input = new InputForm(bounds, canvas);
            toolbar = new ToolbarForm(input);
            input.EscapePressed = OnEscape;
            toolbar.HideRequested = OnHideRequested;

            // Force handle creation.
            IntPtr warm = input.Handle;
            warm = canvas.Handle;
            warm = toolbar.Handle;

            // The probe runs immediately and then every 3 s off the UI thread, and only its
            // boolean result crosses to the UI.
            probeTimer = new System.Threading.Timer(delegate { sessionActive = ProbeSession(); },
                null, 0, 3000);
            // Applies probe results and show signals every 500 ms, so showing can lag a session
            // start by up to about 3.5 s.
            uiTimer = new System.Windows.Forms.Timer();
            uiTimer.Interval = 500;
            uiTimer.Tick += delegate { Refresh(); };
            uiTimer.Start();

            Refresh();
        }

        /// <summary>
        /// Returns true if a process of the queried name, running in this Windows session, has the
        /// queried flag in its command line. Entries in other sessions, or without a command line,
        /// are ignored, and any failure yields false.
        /// </summary>
        private static bool ProbeSession()
        {
            try
            {
                int mine = Process.GetCurrentProcess().SessionId;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT CommandLine, SessionId FROM Win32_Process WHERE Name='rustdesk.exe'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                    {
                        // Each result object is disposed as soon as it has been read.
                        using (result)
                        {
                            object commandLine = result["CommandLine"];
                            object sessionId = result["SessionId"];
                            if (commandLine == null || sessionId == null)
                            {
                                continue;
                            }
                            if (Convert.ToInt32(sessionId) != mine)
                            {
                                continue;
                            }
                            if (commandLine.ToString().IndexOf("--cm", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Follows monitor changes by resizing both overlay windows to the current virtual screen
        /// and skipping a zero-size reading. Only the canvas is repainted, as the input form shows
        /// nothing.
        /// </summary>
        private void FitToScreen()
        {
            Rectangle vs = Native.VirtualScreen();
            if (vs.Width <= 0 || vs.Height <= 0)
            {
                return;
            }
            if (input.Bounds != vs)
            {
                input.Bounds = vs;
            }
            if (canvas.Bounds != vs)
            {
                canvas.Bounds = vs;
                canvas.Invalidate();
            }
        }

        /// <summary>
        /// Runs every 500 ms and after a hide request. WaitOne(0) polls without blocking, and the
        /// auto-reset event consumes each Set only once.
        /// </summary>
        private void Refresh()
        {
            if (showEvent.WaitOne(0))
            {
                manualShown = true;
            }
            if (visible)
            {
                FitToScreen();
                if (input.Drawing && Native.ForegroundIsForeign())
                {
                    // Finish the current drawing and switch back to mouse mode,
                    // so the user can control the other window right away.
                    input.SetDrawing(false);
                    toolbar.UpdateLabels();
                }
            }
            bool active = sessionActive;
            bool wanted = active || manualShown;
            // Hiding is allowed only when no session forces the overlay.
            toolbar.SetHideAllowed(!active);
            if (wanted && !visible)
            {
                ShowAll();
            }
            else if (!wanted && visible)
            {
                HideAll();
            }
        }

        /// <summary>
        /// Input is shown first so that it can own the other two, and owned windows stay above
        /// their owner. Every show starts in pass-through mode with the toolbar collapsed.
        /// </summary>
        private void ShowAll()
        {
            visible = true;
            FitToScreen();
            input.Show();
            canvas.Show(input);
            toolbar.Show(input);
            input.SetDrawing(false);
            toolbar.SetExpanded(false);
            toolbar.UpdateLabels();
            if (!placed)
            {
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                // The default spot is 120 px left of the primary monitor's right edge and 80 px
                // below its top.
                toolbar.Location = new Point(work.Right - 120, work.Top + 80);
                placed = true;
            }
            toolbar.KeepOnScreen();
        }

        /// <summary>
        /// Drawing mode is switched off and all shapes are discarded, so the next show starts
        /// blank.
        /// </summary>
        private void HideAll()
        {
            visible = false;
            input.SetDrawing(false);
            input.ClearAll();
            toolbar.Hide();
            canvas.Hide();
            input.Hide();
        }

        private void OnEscape()
        {
            input.SetDrawing(false);
            toolbar.UpdateLabels();
        }

        /// <summary>
        /// Ignored while a session runs. Without watch mode the process exits; in watch mode only
        /// the manual flag is cleared, and Refresh hides the windows while the watcher keeps
        /// running.
        /// </summary>
        private void OnHideRequested()
        {
            if (sessionActive)
            {
                return;
            }
            manualShown = false;
            if (!watchMode)
            {
                Application.Exit();
                return;
            }
            Refresh();
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // /watch may appear anywhere among the arguments and in any letter case.
            bool watch = false;
            foreach (string arg in args)
            {
                if (string.Equals(arg, "/watch", StringComparison.OrdinalIgnoreCase))
                {
                    watch = true;
                }
            }
            bool createdNew;
            // Names with the Local prefix are per logon session, so each session gets its own
            // instance. The event is opened before the mutex so a second launch can signal the
            // first.
            using (EventWaitHandle showSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
                @"Local\TellaVik_Show", out createdNew))
            using (Mutex mutex = new Mutex(true, @"Local\TellaVik_Single", out createdNew))
            {
                // createdNew now holds the mutex result, because the second constructor overwrote
                // the event's value.
                if (!createdNew)
                {
                    // Another instance is already running: just ask it to show, no second toolbar.
                    if (!watch)
                    {
                        // A repeated watch launch stays silent, so restarting the watcher never
                        // brings up the toolbar.
                        showSignal.Set();
                    }
                    return;
                }
                // Must run before any window is created, so screen metrics and form bounds use
                // physical pixels.
                Native.SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Controller controller = new Controller(watch, showSignal);
                // Runs without a main form, so the loop ends only through Application.Exit, which
                // the hide button calls outside watch mode.
                Application.Run();
                // Keeps the controller and its timers reachable until the message loop ends.
                GC.KeepAlive(controller);
            }
        }
    }
}
