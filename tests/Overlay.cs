using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace TellaVik.Tests
{
    /// <summary>
    /// The three windows as Controller creates and joins them, reached through its private fields,
    /// with helpers that run the forms' own handlers and pump the message loop.
    /// </summary>
    sealed class Overlay : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public readonly EventWaitHandle ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset);
        public readonly Controller Controller;
        public readonly CanvasForm Canvas;
        public readonly InputForm Input;
        public readonly ToolbarForm Toolbar;

        public Overlay(bool watch)
        {
            Controller = new Controller(watch, ShowSignal);
            Canvas = (CanvasForm)Get(Controller, "canvas");
            Input = (InputForm)Get(Controller, "input");
            Toolbar = (ToolbarForm)Get(Controller, "toolbar");
            Pump(100);
        }

        public static object Get(object target, string field)
        {
            return target.GetType().GetField(field, Members).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, Members).Invoke(target, args);
        }

        /// <summary>
        /// Runs the message loop, and so the Windows Forms timers, for the given time.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            while (watch.ElapsedMilliseconds < milliseconds);
        }

        public Button Button(string text)
        {
            return Find(text, Color.Empty);
        }

        public Button ColorButton(Color color)
        {
            return Find("", color);
        }

        private Button Find(string text, Color color)
        {
            foreach (Control control in ((Control)Get(Toolbar, "tools")).Controls)
            {
                if (control.Text == text && (color.IsEmpty || control.BackColor == color))
                {
                    return (Button)control;
                }
            }
            throw new ArgumentException(text + color.Name);
        }

        /// <summary>
        /// Presses, moves and releases the left button on the input window, through its own
        /// handlers.
        /// </summary>
        public void Drag(params Point[] points)
        {
            Mouse("OnMouseDown", MouseButtons.Left, points[0]);
            for (int i = 1; i < points.Length; i++)
            {
                Mouse("OnMouseMove", MouseButtons.Left, points[i]);
            }
            Mouse("OnMouseUp", MouseButtons.Left, points[points.Length - 1]);
        }

        /// <summary>
        /// Puts the cursor at a screen point and runs one of the toolbar's icon mouse handlers.
        /// </summary>
        public void Icon(string handler, Point cursor)
        {
            Cursor.Position = cursor;
            Call(Toolbar, handler, Get(Toolbar, "iconButton"), new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }

        public void Mouse(string handler, MouseButtons button, Point at)
        {
            Call(Input, handler, new MouseEventArgs(button, 1, at.X, at.Y, 0));
        }

        public void Dispose()
        {
            ((System.Windows.Forms.Timer)Get(Controller, "uiTimer")).Dispose();
            ((System.Threading.Timer)Get(Controller, "probeTimer")).Dispose();
            Toolbar.Dispose();
            Canvas.Dispose();
            Input.Dispose();
            ShowSignal.Dispose();
            Application.DoEvents();
        }
    }
}
