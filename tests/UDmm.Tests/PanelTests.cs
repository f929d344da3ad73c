/*
 * Panel creates the FormPanel on the shared UI thread and shows it. It reads the form's private
 * fields by reflection to see what the display holds, and drives the form by calling Control's
 * protected mouse handlers with synthetic left-button events. The form updates those fields on its
 * own, so every check polls with WaitFor rather than reading once. The tests click and drag at
 * fixed pixel positions of the form's picture.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using UDmmLib;
using UDmmPanel;
using Xunit;

namespace UDmm.Tests
{
    /// <summary>
    /// The panel as Program.Main makes it, shown on the tests' UI thread and driven by its own
    /// mouse events.
    /// </summary>
    sealed class Panel : IDisposable
    {
        public FormPanel Form;

        public Panel()
        {
            Ui.Run(() => { Form = new FormPanel(); Form.Show(); });
            // The form counts as loaded once its private threadDevReading field holds a thread;
            // clicks before that could be lost.
            WaitFor(() => Get<Thread>("threadDevReading") != null, "window loaded");
        }

        public T Get<T>(string field)
        {
            // Fields are looked up by name on FormPanel and read from the test thread. A renamed
            // field makes GetField return null, and this line then throws.
            return (T)typeof(FormPanel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        void Mouse(string handler, int x, int y)
        {
            // The handlers are looked up on Control, but invoking them on the form dispatches
            // virtually to FormPanel's overrides.
            MethodInfo m = typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            // Runs on the UI thread, with one click and no wheel delta.
            Ui.Run(() => m.Invoke(Form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }));
        }

        public void Click(Point p)
        {
            Mouse("OnMouseDown", p.X, p.Y);
            Mouse("OnMouseUp", p.X, p.Y);
        }

        public void Drag(Point from, Point to)
        {
            // A drag has a single move event, straight to the end point.
            Mouse("OnMouseDown", from.X, from.Y);
            Mouse("OnMouseMove", to.X, to.Y);
            Mouse("OnMouseUp", to.X, to.Y);
        }

        public void WaitFor(Func<bool> condition, string what, int msTimeout = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(msTimeout);
            // The condition is checked before any wait, so one that is already true returns at
            // once. It fails only after the deadline.
            while (!condition())
            {
                if (DateTime.Now > end)
                    Assert.Fail("panel: no " + what);
                Thread.Sleep(100);
            }
        }

        public void WaitForValue(string text)
        {
            // The failure message also shows what the display holds at that moment.
            WaitFor(() => Get<string>("dispValueText") == text, "value " + text + " (shows " + Get<string>("dispValueText") + ")");
        }

        public void Dispose()
        {
            // Invoke blocks until the form has closed on the UI thread.
            Ui.Run(() => Form.Close());
        }
    }

    public class PanelTests
    {
        // centres of the dial's segments and of the buttons
        static readonly Point DialVDC = new Point(502, 293), DialSHO = new Point(531, 161);
        /// <summary>
        /// Points of the range buttons above and below.
        /// </summary>
        static readonly Point RangeUp = new Point(343, 239), RangeDown = new Point(343, 284);

        [Fact]
        public void YellowLedFollowsTheMetersPresence()
        {
            using (Panel panel = new Panel())
                panel.WaitFor(() => panel.Get<object>("dispLedY").ToString() == "ON", "yellow LED");
        }

        [Fact]
        public void DialSelectsDcVoltsAndShowsTheValue()
        {
            Meter.Input("VDC=1.2345");
            using (Panel panel = new Panel())
            {
                panel.Click(DialVDC);
                // The range text changes on the click itself, so it is checked without waiting.
                Assert.Equal("AUTO", panel.Get<string>("dispRangeText"));
                panel.WaitForValue("1.2345 V");
            }
        }

        [Fact]
        public void ContinuityShowsTheShortSignUpToTwentyOhm()
        {
            Meter.Input("RES=5");
            using (Panel panel = new Panel())
            {
                panel.Click(DialSHO);
                Assert.Equal("500 Ohm", panel.Get<string>("dispRangeText"));
                panel.WaitForValue("5.00 Ohm");
                // 5 Ohm turns the short sign on, and 25 Ohm below turns it off again.
                panel.WaitFor(() => panel.Get<bool>("dispShort"), "short sign");
                Meter.Input("RES=25");
                panel.WaitForValue("25.00 Ohm");
                panel.WaitFor(() => !panel.Get<bool>("dispShort"), "short sign off");
            }
        }

        [Fact]
        public void RangeButtonsStepThroughTheRanges()
        {
            Meter.Input("VDC=1.2345");
            using (Panel panel = new Panel())
            {
                panel.Click(DialVDC);
                panel.WaitForValue("1.2345 V");
                // From AUTO, one step up fixes 50 mV, so 1.2345 V overloads. One step down returns
                // to AUTO.
                panel.Click(RangeUp);
                Assert.Equal("50 mV", panel.Get<string>("dispRangeText"));
                panel.WaitForValue("OL mV");
                panel.Click(RangeDown);
                Assert.Equal("AUTO", panel.Get<string>("dispRangeText"));
                panel.WaitForValue("1.2345 V");
            }
        }

        [Fact]
        public void DraggingTheTopStripMovesTheWindow()
        {
            using (Panel panel = new Panel())
            {
                // the window system places the window asynchronously: wait until it stays put
                Point start = Point.Empty;
                // Each pass compares the position with the one read 300 ms earlier, on the UI
                // thread. The first pass compares against Point.Empty and so usually loops again.
                panel.WaitFor(() => { Point p = start; Thread.Sleep(300); start = Ui.Run(() => panel.Form.Location); return p == start; }, "steady window");
                panel.Drag(new Point(100, 10), new Point(140, 25));
                // The drag moved 40 right and 15 down, so the window must move by the same offset.
                panel.WaitFor(() => panel.Form.Location == new Point(start.X + 40, start.Y + 15), "move");
            }
        }

        [Fact]
        public void ClosingTheWindowStopsAndClosesTheMeter()
        {
            Meter.Input("VDC=1");
            // Not in a using block, because its library is inspected after closing.
            Panel panel = new Panel();
            panel.Click(DialVDC);
            panel.WaitForValue("1.0000 V");
            panel.Dispose();
            UDmmLibClass lib = panel.Get<UDmmLibClass>("MyUDmm");
            // A null result and ERR_NOINIT show that closing the window closed the library too.
            Assert.Null(lib.GetMesCalibFactors(UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC, 5));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_NOINIT, lib.GetLastErrCode());
        }
    }
}
