/*
 * Tests the USB debug window that InitializeCommunication(-1) opens. The window shows the device
 * information and one line per library call. Closing it ends the communication, so a later call
 * fails with ERR_NOINIT.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using UDmmLib;
using Xunit;
using M = UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS;

namespace UDmm.Tests
{
    public class DebugWindowTests
    {
        static T Field<T>(object o, string name)
        {
            // This reads a private instance field by reflection. GetField gives null for a name
            // that does not exist, and GetValue then throws.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void UsbOnlyConnectionShowsTheCallsAndClosingTheWindowCloses()
        {
            Meter.Input("VDC=1");
            UDmmLibClass lib = Meter.NewLib();
            // a caller with a message loop opens it; the calls come from another thread
            Assert.Equal("UD170042#A5UDMM01", Ui.Run(() => lib.InitializeCommunication(-1)));
            FormDebUSB window = Field<FormDebUSB>(lib, "myFormDebUSB");
            Assert.True(window.Visible);
            Assert.Contains("A5UDMM01", Ui.Run(() => window.Controls.OfType<TextBox>().Single().Text));

            lib.StartMeasurement(M.UDMM_VDC, 5);
            ListBox calls = window.Controls.OfType<ListBox>().Single();
            Assert.Contains(">>> StartMeasurement(mType=UDMM_VDC, mRange=5)", Ui.Run(() => calls.Items.Cast<string>().ToList()));

            // FormDebUSB's FormClosed handler calls DebUSB_CloseHandle, and the ERR_NOINIT below
            // checks the effect of that call.
            Ui.Run(() => window.Close());
            Assert.Null(lib.GetMesCalibFactors(M.UDMM_VDC, 5));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_NOINIT, lib.GetLastErrCode());
            lib.CloseLib();
        }
    }
}
