using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UDmmLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UDmm.Tests
{
    /// <summary>
    /// The simulated meter's input file, and libraries made as a caller makes them, each with a
    /// data folder of its own holding a copy of UDmmLib.ini, its data path and its dump log.
    /// </summary>
    static class Meter
    {
        static readonly string InputFile = Path.Combine(Path.GetTempPath(), "udmm_tests_input.txt");
        public static readonly string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        static Meter()
        {
            Environment.SetEnvironmentVariable("UDMM_STUB_INPUT", InputFile);
            Ui.Run(() => { });      // windows first, before the tests leave threads and garbage behind
        }

        /// <summary>Applies signals, e.g. Input("VDC=1.5", "RES=100").</summary>
        public static void Input(params string[] lines)
        {
            File.WriteAllLines(InputFile, lines);
        }

        /// <summary>A new data folder with UDmmLib.ini, its settings replaced by "KEY=value" items.</summary>
        public static string DataFolder(params string[] settings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "udmm_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<string> lines = File.ReadAllLines(Path.Combine(ProgramFolder, "UDmmLib.ini")).ToList();
            lines.InsertRange(lines.IndexOf("[DUMP]") + 1, new[] { "DATAPATH=.", "DUMPPATH=." });
            foreach (string setting in settings)
            {
                string key = setting.Split('=')[0] + "=";
                int i = lines.FindIndex(l => l.StartsWith(key));
                if (i >= 0)
                    lines[i] = setting;
                else
                    lines.Insert(lines.IndexOf("[UDMMLIB]") + 1, setting);
            }
            File.WriteAllLines(Path.Combine(folder, "UDmmLib.ini"), lines);
            return folder;
        }

        public static UDmmLibClass NewLibIn(string folder)
        {
            UDmmLibClass lib = new UDmmLibClass();
            Assert.Equal(string.Empty, lib.GetLastErrStr());
            Assert.True(lib.SetDataPath(folder));
            return lib;
        }

        public static UDmmLibClass NewLib(params string[] settings)
        {
            return NewLibIn(DataFolder(settings));
        }

        public static UDmmLibClass ConnectedIn(string folder)
        {
            UDmmLibClass lib = NewLibIn(folder);
            Assert.Equal("UD170042#A5UDMM01", lib.InitializeCommunication(0));
            return lib;
        }

        public static UDmmLibClass Connected(params string[] settings)
        {
            return ConnectedIn(DataFolder(settings));
        }

        /// <summary>Reads until a value satisfies the condition, or fails after the time given.</summary>
        public static UDmmLibClass.MeasurementResult ReadUntil(UDmmLibClass lib, Func<UDmmLibClass.MeasurementResult, bool> done, int msTimeout = 8000)
        {
            UDmmLibClass.MeasurementResult last = null;
            DateTime end = DateTime.Now.AddMilliseconds(msTimeout);
            while (DateTime.Now < end)
            {
                UDmmLibClass.MeasurementResult res = lib.GetMeasurement(300);
                if (res != null && res.valueOK && !res.IsCopied)
                {
                    last = res;
                    if (done(res))
                        return res;
                }
                Thread.Sleep(100);
            }
            Assert.Fail("no such reading, last: " + (last == null ? "none" : last.ValueString + " in " + last.RangeString));
            return null;
        }

        public static UDmmLibClass.MeasurementResult ReadUntil(UDmmLibClass lib, string valueString, int msTimeout = 8000)
        {
            return ReadUntil(lib, r => r.ValueString == valueString, msTimeout);
        }

        /// <summary>
        /// Writes a UDMMser ini with its checksum line as the library checks it: the sum of the
        /// hash codes of all lines before it, each the string hash of the 64-bit .NET Framework,
        /// whatever runtime writes or reads the file.
        /// </summary>
        public static void WriteWithChecksum(string file, IEnumerable<string> lines)
        {
            List<string> body = lines.Where(l => l != string.Empty && !l.StartsWith("#C=")).ToList();
            int hash = 0;
            foreach (string line in body)
            {
                int hash1 = 5381, hash2 = 5381;
                for (int i = 0; i < line.Length; i++)
                    if (i % 2 == 0)
                        hash1 = ((hash1 << 5) + hash1) ^ line[i];
                    else
                        hash2 = ((hash2 << 5) + hash2) ^ line[i];
                hash += hash1 + hash2 * 1566083941;
            }
            body.Add("#C=" + hash);
            File.WriteAllLines(file, body);
        }
    }

    /// <summary>
    /// The one thread with a message loop that all windows of the tests live on, started before
    /// the first test that needs it.
    /// </summary>
    static class Ui
    {
        static readonly Control invoker;

        static Ui()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Control control = null;
            Thread ui = new Thread(() => { control = new Control(); control.CreateControl(); ready.Set(); Application.Run(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            invoker = control;
        }

        public static T Run<T>(Func<T> work)
        {
            return (T)invoker.Invoke(work);
        }

        public static void Run(Action work)
        {
            invoker.Invoke(work);
        }
    }
}
