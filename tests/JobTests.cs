/*
 * The tests build the three windows through Overlay, drive them through their own handlers by
 * reflection, and check what Controller leaves behind: bounds, visibility, toolbar position and
 * expansion, drawing mode, the shapes list and painted pixels. Behaviour that hangs on timers,
 * such as following the screen, noticing another program in the foreground, the show signal and
 * the session probe, is checked by pumping the message loop for a set time with Overlay.Pump or
 * polling with PumpUntil. Each test disposes its Overlay in a using block, so no timer or window
 * outlives it. The watch-mode tests build Overlay(true) and either set ShowSignal or start script
 * processes for the session probe to find.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TellaVik.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, through the windows as Controller joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Back colours of the toolbar icon in pass-through and in drawing mode, as
        /// ModeButtonFlipsBetweenDrawingAndMouse asserts them.
        /// </summary>
        private static readonly Color MouseColor = Color.FromArgb(240, 120, 30);
        private static readonly Color DrawColor = Color.FromArgb(200, 30, 30);

        /// <summary>
        /// Reads the window's extended style; the tests take a set WS_EX_TRANSPARENT bit to mean
        /// that mouse clicks pass through the window.
        /// </summary>
        private static bool ClickThrough(Form form)
        {
            return (Native.GetWindowLong(form.Handle, Native.GWL_EXSTYLE) & Native.WS_EX_TRANSPARENT) != 0;
        }

        [Fact]
        public void PlainStartCoversTheScreenWithTheCollapsedToolbarAtItsSpot()
        {
            using (Overlay o = new Overlay(false))
            {
                Rectangle screen = Native.VirtualScreen();
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                // Ties the test to a virtual screen of 1280 by 800; on any other display this
                // assertion fails.
                Assert.Equal(new Size(1280, 800), screen.Size);
                Assert.Equal(screen, o.Canvas.Bounds);
                Assert.Equal(screen, o.Input.Bounds);
                Assert.True(o.Canvas.Visible && o.Input.Visible && o.Toolbar.Visible);
                Assert.False(o.Toolbar.Expanded);
                // Starts 120 px left of the working area's right edge and 80 px below its top; a
                // working area 1280 wide from the origin puts it at (1160, 80).
                Assert.Equal(new Point(work.Right - 120, work.Top + 80), o.Toolbar.Location);
                Assert.False(o.Input.Drawing);
                // A fresh overlay is in pass-through mode: not drawing, and the input window lets
                // clicks through.
                Assert.True(ClickThrough(o.Input));
            }
        }

        [Fact]
        public void IconClickTogglesTheRowAndIconDragMovesTheToolbar()
        {
            using (Overlay o = new Overlay(false))
            {
                // Icon moves the real cursor before calling each handler, so the handlers see the
                // cursor in screen coordinates; a press and release at one point is a click and
                // expands the row.
                o.Icon("IconMouseDown", new Point(600, 400));
                o.Icon("IconMouseUp", new Point(600, 400));
                Assert.True(o.Toolbar.Expanded);
                // The wide row would reach past the right edge; expanding pulls it back.
                Assert.Equal(Native.VirtualScreen().Right, o.Toolbar.Right);

                // A move under 5 px on both axes is still a click.
                Point start = o.Toolbar.Location;
                o.Icon("IconMouseDown", new Point(600, 400));
                o.Icon("IconMouseMove", new Point(604, 396));
                o.Icon("IconMouseUp", new Point(604, 396));
                // The toolbar stays where the expansion pulled it: collapsing does not move it
                // back.
                Assert.Equal(start, o.Toolbar.Location);
                Assert.False(o.Toolbar.Expanded);

                o.Icon("IconMouseDown", new Point(600, 400));
                o.Icon("IconMouseMove", new Point(595, 400));
                // A 5 px move on one axis starts a drag, and the toolbar follows the cursor's
                // delta of (-5, 0).
                Assert.Equal(new Point(start.X - 5, start.Y), o.Toolbar.Location);
                o.Icon("IconMouseMove", new Point(0, 0));
                o.Icon("IconMouseUp", new Point(0, 0));
                // Ending the drag at the origin leaves the toolbar there, and a release that ends
                // a drag is not taken as a click, so the row stays collapsed.
                Assert.Equal(Point.Empty, o.Toolbar.Location);
                Assert.False(o.Toolbar.Expanded);

                Rectangle screen = Native.VirtualScreen();
                o.Toolbar.Location = new Point(5000, 5000);
                o.Toolbar.KeepOnScreen();
                // KeepOnScreen clamps a location past the screen so the right and bottom edges
                // meet the virtual screen's.
                Assert.Equal(new Point(screen.Right - o.Toolbar.Width, screen.Bottom - o.Toolbar.Height),
                    o.Toolbar.Location);
            }
        }

        [Fact]
        public void ModeButtonFlipsBetweenDrawingAndMouse()
        {
            using (Overlay o = new Overlay(false))
            {
                // Read by reflection because the colour asserted below is on this private control.
                Control icon = (Control)Overlay.Get(o.Toolbar, "iconButton");
                // Button.PerformClick does nothing on a control that cannot be selected, so the
                // row is expanded first to make its buttons visible.
                o.Toolbar.SetExpanded(true);
                // The mode button's text names the current mode, so after this click it reads
                // "Рисую" and the next line finds it by that text.
                o.Button("Мышь").PerformClick();
                Assert.True(o.Input.Drawing);
                Assert.Equal(DrawColor, icon.BackColor);
                o.Button("Рисую").PerformClick();
                Assert.False(o.Input.Drawing);
                Assert.Equal(MouseColor, icon.BackColor);
                Assert.Equal("Мышь", ((Control)Overlay.Get(o.Toolbar, "modeButton")).Text);
            }
        }

        [Fact]
        public void ToolButtonsPickTheToolTurnDrawingOnAndHighlightIt()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Toolbar.SetExpanded(true);
                string[] names = { "Стрелка", "Рамка", "Номер", "Перо" };
                // Parallel to names: the button at index i must pick tools[i].
                Tool[] tools = { Tool.Arrow, Tool.Frame, Tool.Number, Tool.Pen };
                for (int i = 0; i < names.Length; i++)
                {
                    // Drawing is turned off first so each pass proves that the click itself turns
                    // it on.
                    o.Input.SetDrawing(false);
                    o.Button(names[i]).PerformClick();
                    Assert.Equal(tools[i], o.Input.CurrentTool);
                    Assert.True(o.Input.Drawing);
                    foreach (string name in names)
                    {
                        // Only the picked tool's button is highlighted; the other three fall back
                        // to SystemColors.Control.
                        Assert.Equal(name == names[i] ? Color.LightSkyBlue : SystemColors.Control,
                            o.Button(name).BackColor);
                    }
                }
                // Each update reuses the one bold font rather than leaving new ones behind.
                Font bold = o.Button("Перо").Font;
                o.Toolbar.UpdateLabels();
                Assert.True(bold.Bold);
                // Assert.Same checks that it is the same Font instance, not merely an equal style.
                Assert.Same(bold, o.Button("Перо").Font);
            }
        }

        [Fact]
        public void ColourButtonsSetTheNextShapesColourAndTurnDrawingOn()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Toolbar.SetExpanded(true);
                foreach (Color color in new Color[] { Color.Gold, Color.LimeGreen, Color.DodgerBlue, Color.Red })
                {
                    o.Input.SetDrawing(false);
                    // ColorButton finds the button with empty text and this back colour, so each
                    // swatch is found by its colour.
                    o.ColorButton(color).PerformClick();
                    Assert.True(o.Input.Drawing);
                    o.Drag(new Point(10, 10), new Point(60, 60));
                    // Count - 1 indexes the newest shape, the one the drag just made.
                    Assert.Equal(color, o.Canvas.Shapes[o.Canvas.Shapes.Count - 1].Color);
                }
            }
        }

        [Fact]
        public void GesturesDrawPenArrowFrameAndNumberedMarkers()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Input.SetDrawing(true);
                o.Input.CurrentTool = Tool.Pen;
                o.Drag(new Point(10, 10));
                // The repeated (30, 25) is dropped, so the pen keeps three points, not four.
                o.Drag(new Point(20, 20), new Point(30, 25), new Point(30, 25), new Point(40, 20));
                o.Input.CurrentTool = Tool.Arrow;
                // The arrow keeps only its first and last point; the middle point (150, 120) is
                // dropped.
                o.Drag(new Point(100, 100), new Point(150, 120), new Point(200, 100));
                o.Input.CurrentTool = Tool.Frame;
                // The frame keeps its corners in drag order even when dragged up and to the left.
                o.Drag(new Point(400, 400), new Point(300, 350));
                o.Input.CurrentTool = Tool.Number;
                o.Input.PenColor = Color.DodgerBlue;
                // Markers are numbered 1 and 2 in the order they are placed; the two fills test
                // the digit contrast below.
                o.Drag(new Point(500, 100));
                o.Input.PenColor = Color.Red;
                o.Drag(new Point(600, 100));

                Assert.Equal(6, o.Canvas.Shapes.Count);
                Assert.Equal(new[] { new Point(10, 10) }, o.Canvas.Shapes[0].Points);
                Assert.Equal(new[] { new Point(20, 20), new Point(30, 25), new Point(40, 20) }, o.Canvas.Shapes[1].Points);
                Assert.Equal(new[] { new Point(100, 100), new Point(200, 100) }, o.Canvas.Shapes[2].Points);
                Assert.Equal(new[] { new Point(400, 400), new Point(300, 350) }, o.Canvas.Shapes[3].Points);
                Assert.Equal(1, o.Canvas.Shapes[4].Number);
                Assert.Equal(2, o.Canvas.Shapes[5].Number);

                // Painting.Paint starts from a black background, so any red pixel comes from a
                // shape; with no colour set, the first four shapes paint red.
                using (Bitmap bitmap = Painting.Paint(o.Canvas))
                {
                    // These points lie on the shapes: the pen dot, a pen vertex, the arrow's
                    // midpoint between (100, 100) and (200, 100), and the frame's left edge at x
                    // 300 and bottom edge at y 400.
                    Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(10, 10).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(30, 25).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(150, 100).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(300, 375).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(350, 400).ToArgb());
                    // Digits are dark on the light blue fill and light on the red one.
                    Assert.True(Painting.Count(bitmap, new Rectangle(490, 90, 20, 20), Color.Black) > 5);
                    // Each 20 by 20 square is centred on a marker, at (500, 100) and (600, 100).
                    Assert.Equal(0, Painting.Count(bitmap, new Rectangle(490, 90, 20, 20), Color.White));
                    Assert.True(Painting.Count(bitmap, new Rectangle(590, 90, 20, 20), Color.White) > 5);
                    Assert.Equal(0, Painting.Count(bitmap, new Rectangle(590, 90, 20, 20), Color.Black));
                }
            }
        }

        [Fact]
        public void UndoButtonAndRightClickRemoveTheNewestShape()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Toolbar.SetExpanded(true);
                o.Button("Отменить").PerformClick();
                // Undo on an empty canvas leaves it empty.
                Assert.Empty(o.Canvas.Shapes);
                o.Input.SetDrawing(true);
                o.Input.CurrentTool = Tool.Number;
                o.Drag(new Point(100, 100));
                o.Drag(new Point(200, 100));
                o.Drag(new Point(300, 100));
                o.Button("Отменить").PerformClick();
                o.Mouse("OnMouseDown", MouseButtons.Right, new Point(5, 5));
                // The button and a right-click on the input window each remove the newest marker,
                // leaving one of three.
                Assert.Single(o.Canvas.Shapes);
                o.Drag(new Point(400, 100));
                // The new marker is numbered 2, so numbering follows the markers still on the
                // canvas, not every marker ever placed.
                Assert.Equal(2, o.Canvas.Shapes[1].Number);
            }
        }

        [Fact]
        public void ClearEmptiesTheCanvas()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Toolbar.SetExpanded(true);
                o.Input.SetDrawing(true);
                o.Drag(new Point(10, 10), new Point(100, 100));
                o.Drag(new Point(200, 10), new Point(300, 100));
                // Both shapes are drawn with the current tool; one click removes them all.
                o.Button("Очистить").PerformClick();
                Assert.Empty(o.Canvas.Shapes);
            }
        }

        [Fact]
        public void EscapeOnTheInputWindowLeavesDrawingMode()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Toolbar.SetExpanded(true);
                o.Button("Перо").PerformClick();
                // Escape goes straight to the input window's own OnKeyDown, and the mode button
                // reads "Мышь" again.
                Overlay.Call(o.Input, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.False(o.Input.Drawing);
                Assert.Equal("Мышь", ((Control)Overlay.Get(o.Toolbar, "modeButton")).Text);
            }
        }

        [Fact]
        public void AnotherProgramInTheForegroundEndsDrawingMode()
        {
            // Starts an outside X client with a known instance name so that the focus command
            // below can find its window.
            using (Overlay o = new Overlay(false))
            using (Process clock = Process.Start("xclock", "-name TellaVikForeign"))
            {
                try
                {
                    o.Input.SetDrawing(true);
                    o.Toolbar.UpdateLabels();
                    Overlay.Pump(700);
                    // Drawing must survive 700 ms of timer ticks while no other program has been
                    // focused.
                    Assert.True(o.Input.Drawing);
                    using (Process focus = Process.Start("xdotool", "search --sync --classname TellaVikForeign windowfocus --sync"))
                    {
                        // The command waits for the window to appear and then for the focus to
                        // move, and the test waits for it to exit before pumping again.
                        focus.WaitForExit();
                    }
                    Overlay.Pump(700);
                    Assert.False(o.Input.Drawing);
                    Assert.Equal("Мышь", ((Control)Overlay.Get(o.Toolbar, "modeButton")).Text);
                }
                finally
                {
                    // Killed and reaped in finally, so a failed assertion does not leave the
                    // client running.
                    clock.Kill();
                    clock.WaitForExit();
                }
            }
        }

        [Fact]
        public void PassThroughModeLetsClicksFallThroughAndDrawingModeTakesThem()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Toolbar.SetExpanded(true);
                Assert.True(ClickThrough(o.Input));
                o.Button("Мышь").PerformClick();
                // Drawing mode takes clicks; pass-through mode lets them through again.
                Assert.False(ClickThrough(o.Input));
                o.Button("Рисую").PerformClick();
                Assert.True(ClickThrough(o.Input));
            }
        }

        [Fact]
        public void HideWithoutWatchEndsTheMessageLoop()
        {
            using (Overlay o = new Overlay(false))
            {
                // Starts true; the 3 s deadline clears it and ends the loop only when the hide
                // click has not ended it first.
                bool ended = true;
                System.Windows.Forms.Timer deadline = new System.Windows.Forms.Timer();
                deadline.Interval = 3000;
                deadline.Tick += delegate { ended = false; Application.ExitThread(); };
                deadline.Start();
                o.Toolbar.SetExpanded(true);
                // BeginInvoke queues the click, so it runs inside the loop started below rather
                // than before it.
                o.Toolbar.BeginInvoke((MethodInvoker)delegate { o.Button("Скрыть").PerformClick(); });
                // Program.Main runs the loop without a main form, so only Application.Exit ends it.
                Application.Run();
                // The deadline is disposed so that it cannot tick into later tests.
                deadline.Dispose();
                Assert.True(ended);
            }
        }

        [Fact]
        public void HideInWatchModeHidesTheWindowsAndDropsTheShapes()
        {
            using (Overlay o = new Overlay(true))
            {
                // Watch mode starts hidden; the signal and the pump bring the windows up so that
                // hide has something to hide.
                o.ShowSignal.Set();
                Overlay.Pump(700);
                o.Toolbar.SetExpanded(true);
                o.Input.SetDrawing(true);
                o.Drag(new Point(10, 10), new Point(100, 100));
                o.Button("Скрыть").PerformClick();
                Assert.False(o.Canvas.Visible || o.Input.Visible || o.Toolbar.Visible);
                Assert.Empty(o.Canvas.Shapes);
                // In watch mode, hide hides all three windows, drops the shapes and leaves drawing
                // mode.
                Assert.False(o.Input.Drawing);
            }
        }

        /// <summary>
        /// Starts a shell script named as the process in ProbeSession's query; it runs until its
        /// standard input is closed.
        /// </summary>
        private static Process StartSession(string folder, string arguments)
        {
            string script = Path.Combine(folder, "rustdesk.exe");
            // The script blocks on read until its standard input is closed, so closing it ends the
            // process.
            File.WriteAllText(script, "#!/bin/sh\nread line\n");
            // Waited on so the script is executable before it is started.
            Process.Start("chmod", "+x " + script).WaitForExit();
            ProcessStartInfo info = new ProcessStartInfo(script, arguments);
            // Redirecting standard input requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            return Process.Start(info);
        }

        private static bool PumpUntil(Func<bool> condition)
        {
            // Polls every 100 ms for up to 5 s; the final check is returned, so a condition that
            // turns true at the deadline still passes.
            for (int waited = 0; waited < 5000 && !condition(); waited += 100)
            {
                Overlay.Pump(100);
            }
            return condition();
        }

        [Fact]
        public void WatchModeShowsTheOverlayWhileAFlaggedSessionProcessRuns()
        {
            // A fresh folder for each run, named by a new GUID and deleted in finally.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            using (Overlay o = new Overlay(true))
            using (Process unflagged = StartSession(folder, "--other"))
            {
                Process flagged = null;
                try
                {
                    Overlay.Pump(4000);
                    // After 4 s with only the unflagged process running, the overlay stays hidden,
                    // so the name alone does not show it.
                    Assert.False(o.Toolbar.Visible);
                    flagged = StartSession(folder, "--CM 1");
                    Assert.True(PumpUntil(delegate { return o.Toolbar.Visible; }));
                    Assert.True(o.Canvas.Visible && o.Input.Visible);
                    o.Toolbar.SetExpanded(true);
                    // The hide button is not shown while a session keeps the overlay up.
                    Assert.False(((Control)Overlay.Get(o.Toolbar, "hideButton")).Visible);
                    o.Input.SetDrawing(true);
                    o.Drag(new Point(10, 10), new Point(100, 100));
                    // Closing standard input ends the script's read, so the process exits and
                    // later probes no longer find a flagged session.
                    flagged.StandardInput.Close();
                    Assert.True(PumpUntil(delegate { return !o.Toolbar.Visible; }));
                    Assert.False(o.Canvas.Visible || o.Input.Visible);
                    // When the session ends, the windows hide and the shapes are dropped.
                    Assert.Empty(o.Canvas.Shapes);
                }
                finally
                {
                    // Either process may still run if an assertion failed; each one still alive is
                    // killed.
                    foreach (Process process in new Process[] { unflagged, flagged })
                    {
                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    if (flagged != null)
                    {
                        // Disposed here because, unlike unflagged, it is not held in a using
                        // block.
                        flagged.Dispose();
                    }
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void ShowSignalBringsUpTheHiddenWatchModeWindows()
        {
            using (Overlay o = new Overlay(true))
            {
                // Watch mode starts with all three windows hidden.
                Assert.False(o.Canvas.Visible || o.Input.Visible || o.Toolbar.Visible);
                o.ShowSignal.Set();
                Overlay.Pump(700);
                Assert.True(o.Canvas.Visible && o.Input.Visible && o.Toolbar.Visible);
            }
        }

        [Fact]
        public void OverlayWindowsFollowTheScreenEveryHalfSecond()
        {
            using (Overlay o = new Overlay(false))
            {
                o.Input.Bounds = new Rectangle(0, 0, 300, 200);
                o.Canvas.Bounds = new Rectangle(10, 10, 300, 200);
                // 700 ms is longer than the half second in the test's name, so the windows must be
                // back on the virtual screen by then.
                Overlay.Pump(700);
                Assert.Equal(Native.VirtualScreen(), o.Input.Bounds);
                Assert.Equal(Native.VirtualScreen(), o.Canvas.Bounds);
            }
        }

        [Fact]
        public void UserCloseOfAnyWindowIsRefused()
        {
            using (Overlay o = new Overlay(false))
            {
                foreach (Form form in new Form[] { o.Canvas, o.Input, o.Toolbar })
                {
                    // Each window must refuse Close: after 50 ms of pumping it is still visible
                    // and not disposed.
                    form.Close();
                    Overlay.Pump(50);
                    Assert.True(form.Visible);
                    Assert.False(form.IsDisposed);
                }
            }
        }
    }
}
