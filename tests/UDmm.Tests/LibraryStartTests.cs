/*
 * Tests the library's start-up and settings: the INI file read at construction, and the last-error
 * code and text, each cleared once read. They also cover GetIniValue, SetDataPath, MTypeValidTime
 * and the daily dump log. The log is written at once when BUFFERING=0; otherwise it is held until
 * CloseLib.
 */
using System;
using System.IO;
using System.Linq;
using UDmmLib;
using Xunit;

namespace UDmm.Tests
{
    public class LibraryStartTests
    {
        /// <summary>
        /// Builds the path of today's dump file in a folder; there is one file per day, named by
        /// the current date.
        /// </summary>
        static string DumpFile(string folder)
        {
            return Path.Combine(folder, string.Format("UDmmLib_dump_{0:yyyy-MM-dd}.txt", DateTime.Now));
        }

        [Fact]
        public void StartReadsTheIniBesideTheProgramAndConnects()
        {
            // A library built with no data path set starts with an empty error text and can
            // connect straight away.
            UDmmLibClass lib = new UDmmLibClass();
            Assert.Equal(string.Empty, lib.GetLastErrStr());
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            lib.CloseLib();
        }

        [Fact]
        public void LastErrorIsGivenOnceThenCleared()
        {
            UDmmLibClass lib = Meter.Connected();
            // frequency has no autorange: range 0 is an illegal selection
            Assert.Equal(UDmmLibClass.StartMeasurementResult.MSTAT_ERR, lib.StartMeasurement(UDmmLibClass.UDMM_MEASUREMENTS.UDMM_FREQ, 0));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_ILLMESSEL, lib.GetLastErrCode());
            // Reading the code clears only the code, so the second read gives ERR_OK while
            // GetLastErrStr still returns the message. The text is then cleared by its own read.
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_OK, lib.GetLastErrCode());
            Assert.Equal("Illegal measurement type or range", lib.GetLastErrStr());
            Assert.Equal(string.Empty, lib.GetLastErrStr());
            lib.CloseLib();
        }

        [Fact]
        public void GetIniValueReadsTheLibraryGroup()
        {
            UDmmLibClass lib = Meter.NewLib("T_InfoWnd=1");
            Assert.Equal("1", lib.GetIniValue("T_InfoWnd"));
            // Token names are matched without regard to case.
            Assert.Equal("10", lib.GetIniValue("t_diocal_n"));
            // Only tokens of the library's own group are found. BUFFERING belongs to another
            // group, so it gives an empty string, just like an unknown token.
            Assert.Equal(string.Empty, lib.GetIniValue("BUFFERING"));    // another group
            Assert.Equal(string.Empty, lib.GetIniValue("NoSuchToken"));
            lib.CloseLib();
        }

        [Fact]
        public void SetDataPathRefusesEmptyAndMissingFoldersAndResolvesRelativeOnes()
        {
            UDmmLibClass lib = new UDmmLibClass();
            // A path of only blanks is refused, and so is a folder that does not exist.
            Assert.False(lib.SetDataPath("  "));
            Assert.False(lib.SetDataPath(Path.Combine(Path.GetTempPath(), "udmm_no_such_folder")));
            string name = "udmm_rel_" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Meter.ProgramFolder, name);
            Directory.Move(Meter.DataFolder(), folder);
            // A relative path is resolved against the program folder, and a trailing backslash is
            // accepted.
            Assert.True(lib.SetDataPath(".\\" + name + "\\"));
            // the dump log of the INI found there goes to that folder
            Assert.True(File.Exists(DumpFile(folder)));
            lib.CloseLib();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MTypeValidTimeTakesMillisecondsAndMinusOneAndDefaultsOtherNegatives()
        {
            UDmmLibClass lib = new UDmmLibClass();
            // The default is 2000 ms.
            Assert.Equal(2000, lib.MTypeValidTime);
            lib.MTypeValidTime = 300;
            Assert.Equal(300, lib.MTypeValidTime);
            lib.MTypeValidTime = -1;
            Assert.Equal(-1, lib.MTypeValidTime);
            // Any negative value other than -1 falls back to the default of 2000. The check after
            // it shows that a previously set 0 is not kept either.
            lib.MTypeValidTime = -2;
            Assert.Equal(2000, lib.MTypeValidTime);
            lib.MTypeValidTime = 0;
            lib.MTypeValidTime = -7;
            Assert.Equal(2000, lib.MTypeValidTime);
            lib.CloseLib();

            // -1: the input voltage is checked at every start, also within the same group
            Meter.Input("RES=100");
            lib = Meter.Connected();
            lib.MTypeValidTime = -1;
            Assert.Equal(UDmmLibClass.StartMeasurementResult.MSTAT_OK, lib.StartMeasurement(UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES, 500));
            Meter.Input("VDC=12", "RES=100");
            // With 12 V DC on the input, the second resistance start reports MSTAT_INPHV. This
            // happens even though the measurement type has not changed.
            Assert.Equal(UDmmLibClass.StartMeasurementResult.MSTAT_INPHV, lib.StartMeasurement(UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES, 500));
            lib.CloseLib();
        }

        [Fact]
        public void UnbufferedDumpWritesAtOnceAndKeepsTheLastTenFiles()
        {
            string folder = Meter.DataFolder("BUFFERING=0");
            // The test creates twelve older dump files, and the library adds today's, making 13.
            // The cleanup keeps 10, the oldest being the fourth old file, so the three oldest are
            // deleted.
            for (int day = 1; day <= 12; day++)
                File.WriteAllText(Path.Combine(folder, string.Format("UDmmLib_dump_2020-01-{0:D2}.txt", day)), "old");
            UDmmLibClass lib = Meter.NewLibIn(folder);
            // With buffering off, the line is already in the file before CloseLib.
            lib.dumpWrite("unbuffered line");
            Assert.Contains("unbuffered line", File.ReadAllText(DumpFile(folder)));
            string[] kept = Directory.GetFiles(folder, "UDmmLib_dump_*.txt").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(10, kept.Length);
            Assert.Equal("UDmmLib_dump_2020-01-04.txt", kept[0]);
            lib.CloseLib();
        }

        [Fact]
        public void CloseLibStopsClosesAndFlushesTheBufferedDump()
        {
            Meter.Input("VDC=1");
            string folder = Meter.DataFolder();
            UDmmLibClass lib = Meter.ConnectedIn(folder);
            Assert.Equal(UDmmLibClass.StartMeasurementResult.MSTAT_OK, lib.StartMeasurement(UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC, 5));
            lib.dumpWrite("buffered line");
            // CloseLib stops the running measurement, closes the communication and flushes the
            // buffered line to the dump file.
            lib.CloseLib();
            Assert.Contains("buffered line", File.ReadAllText(DumpFile(folder)));
            Assert.Null(lib.GetMesCalibFactors(UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC, 5));
            Assert.Equal(UDmmLibClass.ERROR_CODE.ERR_NOINIT, lib.GetLastErrCode());
        }
    }
}
