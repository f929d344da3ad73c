// UDmmLib example: measures what the command line names and prints a few readings.
// Usage: UDmmLibExample.exe TYPE RANGE   e.g.  VDC 0   (range 0 = autorange)
using System;
using System.Threading;
using UDmmLib;

class Program
{
    /// <summary>
    /// Prints the failed call with the library's last error text, closes the library and returns
    /// exit code 1. Every failure after the arguments are parsed ends here.
    /// </summary>
    static int Fail(UDmmLibClass udmm, string call)
    {
        Console.WriteLine(call + " failed: " + udmm.GetLastErrStr());
        udmm.CloseLib();
        return 1;
    }

    static int Main(string[] args)
    {
        DllPathInit.Init();
        UDmmLibClass udmm = new UDmmLibClass();
        UDmmLibClass.UDMM_MEASUREMENTS type;
        double range;
        // TYPE is prefixed with UDMM_ and matched without regard to case, so "vdc" selects
        // UDMM_VDC. RANGE is parsed with the invariant culture, so a dot is the decimal separator.
        // Any bad argument gives exit code 2.
        if (args.Length != 2 || !Enum.TryParse("UDMM_" + args[0], true, out type)
            || !double.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out range))
        {
            Console.WriteLine("usage: UDmmLibExample TYPE RANGE  (TYPE: VDC VAC VAD IDC IAD RES CAP FREQ DIO TEMP)");
            return 2;
        }

        string device = udmm.InitializeCommunication(0);
        // An empty device string means no meter was opened.
        if (string.IsNullOrEmpty(device))
            return Fail(udmm, "InitializeCommunication");
        Console.WriteLine("device: " + device);

        UDmmLibClass.StartMeasurementResult started = udmm.StartMeasurement(type, range);
        if (started != UDmmLibClass.StartMeasurementResult.MSTAT_OK)
            return Fail(udmm, "StartMeasurement (" + started + ")");
        UDmmLibClass.MeasurementResult res = null;
        // Takes five readings 600 ms apart. Only the last one decides success below, so earlier
        // failed readings are skipped without a message.
        for (int i = 0; i < 5; i++)
        {
            Thread.Sleep(600);
            res = udmm.GetMeasurement(3000);
            if (res != null && res.valueOK)
                Console.WriteLine("{0,-14} range {1}", res.ValueString, res.RangeString);
        }
        if (res == null || !res.valueOK)
            return Fail(udmm, "GetMeasurement");

        udmm.StopMeasurement();
        // Uses the range of the last reading. Under autorange (0), this is the range the meter
        // picked, not the 0 that was given.
        UDmmLibClass.MesCalibFactors factors = udmm.GetMesCalibFactors(type, res.Range);
        if (factors != null)
            Console.WriteLine("calibration of that range: k={0:G6} q={1:G6}", factors.kVal, factors.qVal);
        else
            Console.WriteLine("calibration of that range: " + udmm.GetLastErrStr());
        udmm.CloseCommunication();
        udmm.CloseLib();
        return 0;
    }
}
