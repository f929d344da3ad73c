/*
 * xUnit tests of how UDmmLibClass connects to the simulated meter and handles its calibration.
 * They cover picking the device by a serial filter, the per-unit cache file that the first
 * connection writes and later connections read, and CheckDeviceVersion with and without an open
 * connection. They also cover reading, writing, checking and bulk-resetting calibration factors.
 * Each test builds its own library through the Meter helpers and ends with CloseLib. The simulated
 * meter is a single static instance, so its memory lasts across tests; tests that change a factor
 * therefore write the nominal value back before closing.
 */
using System;
using System.IO;
using System.Linq;
using UDmmLib;
using Xunit;
using M = UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS;
using R = UDmmLib.UDmmLibClass.StartMeasurementResult;

namespace UDmm.Tests
{
    public class ConnectionTests
    {
        const string CacheName = "UDMMser_UD170042.ini";

        /// <summary>
        /// The simulated unit has USB serial A5UDMM01 and meter serial UD170042, and a matching
        /// filter yields both joined as meter#USB. Each filter here gives either that full name or
        /// an empty string.
        /// </summary>
        [Theory]
        [InlineData("#A5UDMM01|UD170042", true)]
        [InlineData("^#A5UDMM01", false)]
        [InlineData("^UD170042", false)]
        [InlineData("UD999999", false)]
        [InlineData("#XX000000", false)]
        public void SerialFilterSelectsTheDevice(string filter, bool found)
        {
            UDmmLibClass lib = Meter.NewLib();
            Assert.Equal(found ? "UD170042#A5UDMM01" : string.Empty, lib.InitializeCommunication(0, filter));
            lib.CloseLib();
        }

        /// <summary>The unit's cache with the 5 V DC range's k (KVAL03) and the date replaced.</summary>
        static void EditCache(string folder, string kVal, string calDate)
        {
            // The edited file is written through Meter.WriteWithChecksum because a file edited
            // without a matching checksum is refused, as the ResetAllCalibFactors test shows. A
            // null calDate leaves the date line unchanged.
            string file = Path.Combine(folder, CacheName);
            Meter.WriteWithChecksum(file, File.ReadAllLines(file).Select(l =>
                l.StartsWith("KVAL03=") ? "KVAL03=" + kVal : l.StartsWith("CALDATE=") && calDate != null ? "CALDATE=" + calDate : l));
        }

        [Fact]
        public void FirstConnectionWritesTheCacheThatTheNextOneReads()
        {
            Meter.Input("VDC=1");
            string folder = Meter.DataFolder();
            UDmmLibClass lib = Meter.ConnectedIn(folder);
            Assert.True(File.Exists(Path.Combine(folder, CacheName)));
            Assert.True(lib.CloseCommunication());

            // KVAL03=10 doubles the 5 V range's k of 5, so the same 1 V input reads 2.0000 V. That
            // reading proves the factor came from the cache, not from the meter.
            EditCache(folder, "10", null);
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_VDC, 5));
            Meter.ReadUntil(lib, "2.0000 V");
            Assert.True(lib.CloseCommunication());

            // a cache of another calibration date is not used
            EditCache(folder, "10", "991231");
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            Assert.Equal(R.MSTAT_OK, lib.StartMeasurement(M.UDMM_VDC, 5));
            Meter.ReadUntil(lib, "1.0000 V");
            lib.CloseLib();
        }

        /// <summary>
        /// With no connection open, CheckDeviceVersion opens a temporary one, returns the full name
        /// and leaves nothing open, so GetMesCalibFactors then fails with ERR_NOINIT. With a
        /// connection open, it returns only the meter serial.
        /// </summary>
        [Fact]
        public void CheckDeviceVersionUsesTheOpenConnectionOrATemporaryOne()
        {
            UDmmLibClass lib = Meter.NewLib();
            Assert.Equal("UD170042#A5UDMM01", lib.CheckDeviceVersion(0));
            Assert.Null(lib.GetMesCalibFactors(M.UDMM_VDC, 5));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_NOINIT, lib.GetLastErrCode());
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            Assert.Equal("UD170042", lib.CheckDeviceVersion(0));
            Assert.NotNull(lib.GetMesCalibFactors(M.UDMM_VDC, 5));
            lib.CloseLib();
        }

        [Fact]
        public void CloseCommunicationClosesTheDevice()
        {
            UDmmLibClass lib = Meter.Connected();
            Assert.True(lib.CloseCommunication());
            Assert.Null(lib.GetMesCalibFactors(M.UDMM_VDC, 5));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_NOINIT, lib.GetLastErrCode());
            lib.CloseLib();
        }

        [Fact]
        public void CalibFactorsRoundTripThroughTheMeterWithTheDate()
        {
            string folder = Meter.DataFolder();
            UDmmLibClass lib = Meter.ConnectedIn(folder);
            // The written factors must read back within five decimal places.
            Assert.True(lib.SetMesCalibFactors(M.UDMM_VAC, 50, new UDmmLibClass.MesCalibFactors(51.5, 0.25)));
            UDmmLibClass.MesCalibFactors read = lib.GetMesCalibFactors(M.UDMM_VAC, 50);
            Assert.Equal(51.5, read.kVal, 5);
            Assert.Equal(0.25, read.qVal, 5);
            // the next connection caches the date written into the meter
            Assert.True(lib.CloseCommunication());
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            // Writing factors also stores today's date, as yyMMdd, in the meter, and the reconnect
            // copies it into the cache's CALDATE line.
            Assert.Contains("CALDATE=" + DateTime.Now.ToString("yyMMdd"), File.ReadAllLines(Path.Combine(folder, CacheName)));
            // This restores the nominal k of 50 for the shared simulated meter.
            Assert.True(lib.SetMesCalibFactors(M.UDMM_VAC, 50, new UDmmLibClass.MesCalibFactors(50, 0)));
            lib.CloseLib();
        }

        [Fact]
        public void CalibFactorsAreCheckedBeforeWriting()
        {
            UDmmLibClass lib = Meter.NewLib();
            // Without a connection, the write fails with ERR_NOINIT before the factors are checked
            // at all.
            Assert.False(lib.SetMesCalibFactors(M.UDMM_VDC, 5, new UDmmLibClass.MesCalibFactors(5, 0)));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_NOINIT, lib.GetLastErrCode());
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            // The values 0.0005 and 50.1 are rejected for the 5 V range, and NaN is rejected too.
            // Each gives ERR_ILLCALFAC and leaves the meter unchanged, as the kVal check below
            // confirms.
            foreach (double k in new[] { 0.0005, 50.1, double.NaN })
            {
                Assert.False(lib.SetMesCalibFactors(M.UDMM_VDC, 5, new UDmmLibClass.MesCalibFactors(k, 0)));
                Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_ILLCALFAC, lib.GetLastErrCode());
            }
            // TEMP at 1000 and IDC at 0.0003 are not accepted as calibration selections, so both
            // the write and the read report ERR_ILLMESSEL.
            Assert.False(lib.SetMesCalibFactors(M.UDMM_TEMP, 1000, new UDmmLibClass.MesCalibFactors(0.1, 0)));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_ILLMESSEL, lib.GetLastErrCode());
            Assert.Null(lib.GetMesCalibFactors(M.UDMM_IDC, 0.0003));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_ILLMESSEL, lib.GetLastErrCode());
            Assert.Equal(5, lib.GetMesCalibFactors(M.UDMM_VDC, 5).kVal);
            lib.CloseLib();
        }

        [Fact]
        public void ResetAllCalibFactorsWritesTheNamedFileIfItsChecksumHolds()
        {
            string folder = Meter.DataFolder();
            UDmmLibClass lib = Meter.ConnectedIn(folder);
            string file = Path.Combine(Meter.DataFolder(), "UDMMser_import.ini");
            string[] lines = File.ReadAllLines(Path.Combine(folder, CacheName));
            // The file is changed but no checksum is written, so the import is refused with
            // ERR_INI and nothing is written to the meter.
            File.WriteAllLines(file, lines.Select(l => l.StartsWith("KVAL03=") ? "KVAL03=6" : l));
            Assert.False(lib.ResetAllCalibFactors(file));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_INI, lib.GetLastErrCode());

            // The same content written with its checksum is accepted, and the meter's 5 V DC k
            // becomes 6. The line after the check writes 5 back.
            Meter.WriteWithChecksum(file, lines.Select(l => l.StartsWith("KVAL03=") ? "KVAL03=6" : l));
            Assert.True(lib.ResetAllCalibFactors(file));
            Assert.Equal(6, lib.GetMesCalibFactors(M.UDMM_VDC, 5).kVal);
            Assert.True(lib.SetMesCalibFactors(M.UDMM_VDC, 5, new UDmmLibClass.MesCalibFactors(5, 0)));
            lib.CloseLib();
        }
    }
}
