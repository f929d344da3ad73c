/*
 * xUnit tests that drive the library against the simulated meter. Each test writes the signal
 * lines with Meter.Input and takes a library connected in a data folder of its own from
 * Meter.Connected. It then starts a measurement and polls with Meter.ReadUntil until a fresh
 * reading shows the expected value string, checks that reading's range, precision or value, and
 * closes the library. Some tests rewrite the input while a measurement runs, and the later
 * readings are awaited by their new value strings.
 */
using System.Threading;
using UDmmLib;
using Xunit;
using M = UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS;
using R = UDmmLib.UDmmLibClass.StartMeasurementResult;

namespace UDmm.Tests
{
    public class MeasurementTests
    {
        [Fact]
        public void AutorangeReadsVoltsInTheFiveVoltRange()
        {
            Meter.Input("VDC=1.2345");
            UDmmLibClass lib = Meter.Connected();
            Assert.False(lib.GetMeasurement(0).valueOK);     // no value before a measurement
            // A range of 0 leaves the range choice to the library: 1.2345 V lands in the 5 V
            // range. A fixed range is passed as a number, as with 5 below.
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_VDC, 0));
            // ReadUntil ignores readings that are not valid or are marked as copied, and fails
            // after its default 8 s.
            UDmmLibClass.MeasurementResult res = Meter.ReadUntil(lib, "1.2345 V");
            Assert.Equal("5 V", res.RangeString);
            // Four decimals, matching the "1.2345 V" string.
            Assert.Equal(4, res.Precision);
            Assert.Equal(1.2345, res.Value, 4);
            lib.CloseLib();
        }

        [Fact]
        public void AutorangeStepsDownWhenTheInputDrops()
        {
            Meter.Input("VDC=-1.2345");
            UDmmLibClass lib = Meter.Connected();
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_VDC, 0));
            Meter.ReadUntil(lib, "-1.2345 V");
            Meter.Input("VDC=0.0123");
            // The same measurement keeps running; 0.0123 V makes the library leave the 5 V range
            // for 50 mV, where it shows three decimals.
            Assert.Equal("50 mV", Meter.ReadUntil(lib, "12.300 mV").RangeString);
            lib.CloseLib();
        }

        [Fact]
        public void FixedRangeShowsOverloadBothWays()
        {
            Meter.Input("VDC=7");
            UDmmLibClass lib = Meter.Connected();
            // The range 5 fixes the 5 V range, so 7 V is beyond it.
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_VDC, 5));
            // An overload is reported both as the VAL_OL value and as "OL" in the string.
            Assert.Equal(UDmmLibClass.VAL_OL, Meter.ReadUntil(lib, "OL V").Value);
            Meter.Input("VDC=-7");
            Assert.Equal(-UDmmLibClass.VAL_OL, Meter.ReadUntil(lib, "-OL V").Value);
            // the converter's negative full scale is an overload, not zero
            Meter.Input("VDC=-20");
            Meter.ReadUntil(lib, "-OL V");
            lib.CloseLib();
        }

        [Fact]
        public void HighInputVoltageRefusesResistanceUnlessIgnored()
        {
            Meter.Input("VDC=12", "RES=100");
            UDmmLibClass lib = Meter.Connected();
            // With 12 V on the input, a resistance measurement is refused with MSTAT_INPHV.
            Assert.Equal(R.MSTAT_INPHV, lib.StartMeasurement(M.UDMM_RES, 0));
            // Here 500 fixes the 500 Ohm range, which the next line confirms.
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurementIgnoreHV(M.UDMM_RES, 500));
            Assert.Equal("500 Ohm", Meter.ReadUntil(lib, "100.00 Ohm").RangeString);
            lib.CloseLib();
        }

        [Fact]
        public void FrequencyAndCapacitanceComeFromTheCounters()
        {
            Meter.Input("FREQ=321.5", "CAP=1e-7");
            UDmmLibClass lib = Meter.Connected();
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_FREQ, 500));
            Meter.ReadUntil(lib, "321.50 Hz");
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_CAP, 0));
            // 1e-7 F is 100 nF, which autoranging puts in the 500 nF range.
            Assert.Equal("500 nF", Meter.ReadUntil(lib, "100.0 nF").RangeString);
            lib.CloseLib();
        }

        [Fact]
        public void NoCountGivesZeroHertzAndCapacitanceOverload()
        {
            // No lines at all: neither counter sees a signal.
            Meter.Input();
            UDmmLibClass lib = Meter.Connected();
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_FREQ, 500));
            Meter.ReadUntil(lib, "0.00 Hz");
            // The range is given in farads: 500e-6 selects 500 µF.
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_CAP, 500e-6));
            Meter.ReadUntil(lib, "OL µF");
            lib.CloseLib();
        }

        [Fact]
        public void MicroampRangesNeedTheSpecialDevice()
        {
            Meter.Input("IDC=0.0001");
            UDmmLibClass lib = Meter.Connected();
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_IDC, 0));
            // 0.0001 A reads 0.10 mA, and autoranging stops at 300 mA while the special device is
            // off.
            Assert.Equal("300 mA", Meter.ReadUntil(lib, "0.10 mA").RangeString);
            // The data path string "_SpecDevice_ON_" enables the special device in this running
            // library, after which the same input reaches the 300 µA range.
            Assert.True(lib.SetDataPath("_SpecDevice_ON_"));
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_IDC, 0));
            Assert.Equal("300 µA", Meter.ReadUntil(lib, "100.00 µA").RangeString);
            Assert.True(lib.SetDataPath("_SpecDevice_OFF_"));
            // With the device switched off again, the 300 µA range has no calibration factors.
            Assert.Null(lib.GetMesCalibFactors(M.UDMM_IDC, 0.0003));
            lib.CloseLib();

            // DataFolder replaces the SpecDevice key in the ini, or inserts it under [UDMMLIB].
            // With it ON from the start, the factors exist.
            lib = Meter.Connected("SpecDevice=ON");
            Assert.NotNull(lib.GetMesCalibFactors(M.UDMM_IDC, 0.0003));
            lib.CloseLib();
        }

        [Fact]
        public void StopEndsTheReadings()
        {
            Meter.Input("VDC=1");
            UDmmLibClass lib = Meter.Connected();
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_VDC, 5));
            Meter.ReadUntil(lib, "1.0000 V");
            Assert.True(lib.StopMeasurement());
            // Gives the stopped measurement time to finish before the read.
            Thread.Sleep(600);
            Assert.False(lib.GetMeasurement(300).valueOK);
            lib.CloseLib();
        }
    }
}
