/*
 * Tests of the temperature measurement, with ini settings short enough that the probe calibration
 * ends within seconds. A started temperature measurement first reads "CAL °C", with
 * IsTempCalibrated false, until the calibration is done. After that, the value is the NTC
 * reference temperature plus the thermocouple contribution. The library also logs readings to
 * UDmmLib_temperature.txt in its data folder.
 */
using System;
using System.IO;
using UDmmLib;
using Xunit;
using M = UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS;
using R = UDmmLib.UDmmLibClass.StartMeasurementResult;

namespace UDmm.Tests
{
    public class TemperatureTests
    {
        // short settings keep a probe calibration within seconds
        static readonly string[] ShortCalibration = { "T_DioTemp_sec=1", "T_TSTAB_sec=1", "T_CALIB_sec=10",
            "T_DIOCAL_n=1", "T_RSTAB_sec=1", "T_DIO_charge_msec=100" };

        [Fact]
        public void ProbeIsCalibratedThenReadsReferencePlusThermocouple()
        {
            // NTC between the curve's 20 °C (5901 Ohm) and 25 °C (4700 Ohm) points: 22.5 °C
            Meter.Input("RES=5300.5", "TC=0.001", "ITEMP=23.4");
            string folder = Meter.DataFolder(ShortCalibration);
            // An empty log file is created in the data folder before the run; the library's header
            // and reading rows are counted below.
            File.WriteAllText(Path.Combine(folder, "UDmmLib_temperature.txt"), string.Empty);
            UDmmLibClass lib = Meter.ConnectedIn(folder);
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_TEMP, 0));
            Assert.Equal("CAL °C", lib.GetMeasurement(0).ValueString);
            Assert.False(lib.IsTempCalibrated());

            // Skips the calibration readings, in either letter case, and allows 20 s.
            UDmmLibClass.MeasurementResult res = Meter.ReadUntil(lib, r => !r.ValueString.StartsWith("CAL") && !r.ValueString.StartsWith("cal"), 20000);
            Assert.True(lib.IsTempCalibrated());
            Assert.Equal(22.5, res.TempTElemCelsius, 1);
            // TC=0.001 adds about 25 °C to the 22.5 °C reference.
            Assert.InRange(res.Value, 22.5 + 24.8, 22.5 + 25.2);
            Assert.EndsWith(" °C", res.ValueString);
            Assert.Equal(23.4, res.TempIntCelsius, 1);
            // Waits for one more fresh reading, so at least two rows follow the header.
            Meter.ReadUntil(lib, r => true);
            // a header and a row per reading
            Assert.True(File.ReadAllLines(Path.Combine(folder, "UDmmLib_temperature.txt")).Length >= 3);
            lib.CloseLib();
        }

        [Fact]
        public void OpenNtcReadsOverload()
        {
            // No RES line, so the NTC reads as open.
            Meter.Input("TC=0.001");
            UDmmLibClass lib = Meter.Connected(ShortCalibration);
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_TEMP, 0));
            // the calibration is repeated while the NTC stays open
            Meter.ReadUntil(lib, r => r.Value == UDmmLibClass.VAL_OL && r.ValueString.EndsWith("OL °C"), 20000);
            // Counts as calibrated even though the NTC stays open.
            Assert.True(lib.IsTempCalibrated());
            lib.CloseLib();
        }
    }
}
