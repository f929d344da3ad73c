// Stand-in for the USB multimeter behind the FT232R: a plain simulated meter, one per process,
// that answers the library's memory and register commands. The applied signals come from the
// text file named by the environment variable UDMM_STUB_INPUT (lines KEY=value), read again at
// each conversion; the meter turns them into the raw readings that the library's formulas map
// back to the signal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FTD2XX_NET
{
    internal class SimMeter
    {
        const int CounterMax = 0xFFFFFF;
        const double TimeBaseHz = 24e6;

        // nominal gain of each configuration index (0..36), as the library's table has it
        static readonly double[] Gains = {
            0.05, 0.5, 5, 50, 500, 1000,
            0.5, 5, 50, 500, 1000,
            0.5, 5, 50, 500, 1000,
            0.0011, 1.0784, 10.2,
            0.0011, 1.0784, 10.2,
            500, 5e3, 5e4, 5e5, 5e6, 4e7,
            100, 1e3, 1e4, 1e5,
            24e6, 24e6,
            2.0, 0.1, 0.05 };

        public static readonly SimMeter Instance = new SimMeter();

        readonly object locker = new object();
        readonly byte[] memory = new byte[512];
        readonly byte[] registers = new byte[256];
        bool counterEdge;

        SimMeter()
        {
            for (int i = 0; i < memory.Length; i++)
                memory[i] = 0xFF;
            Encoding.ASCII.GetBytes("UD170042").CopyTo(memory, 499);
            Encoding.ASCII.GetBytes("250301").CopyTo(memory, 491);
            bool spec = Value(ReadInputs(), "SPEC", 0) == 1;
            for (int i = 0; i <= 33; i++)
                WriteFactors(0x10 + 8 * i, Gain(i, spec));
            WriteFactors(0x1E3, Gain(34, spec));
        }

        /// <summary>Factory factors: k at kAddr, q = 0 right after it.</summary>
        void WriteFactors(int addr, double value)
        {
            BitConverter.GetBytes((float)value).CopyTo(memory, addr);
            BitConverter.GetBytes(0f).CopyTo(memory, addr + 4);
        }

        static double Gain(int inx, bool spec)
        {
            if (spec && (inx == 17 || inx == 20))
                return 0.0107;
            if (spec && (inx == 18 || inx == 21))
                return 0.102;
            return Gains[inx];
        }

        /// <summary>
        /// Runs one 6-byte frame and returns the 6-byte answer, or null where the meter keeps
        /// silent (a bad checksum or an unknown command).
        /// </summary>
        public byte[] Execute(byte[] frame)
        {
            lock (locker)
            {
                if (Checksum(frame) != frame[5])
                    return null;
                byte[] answer = new byte[6];
                Array.Copy(frame, answer, 5);
                answer[0] = (byte)(frame[0] | 0x80);
                int addr = frame[2] | (frame[3] << 8);
                switch (frame[0])
                {
                    case 0x44:      // memory read: 4 bytes from addr
                        for (int i = 0; i < 4; i++)
                            answer[1 + i] = addr + i < memory.Length ? memory[addr + i] : (byte)0xFF;
                        break;
                    case 0x04:      // memory write: one byte
                        if (addr < memory.Length)
                            memory[addr] = frame[4];
                        break;
                    case 0x01:      // register write
                        WriteRegister(frame[1], frame[2]);
                        break;
                    case 0x41:      // register read: 4 bytes from reg
                        ReadRegister(frame[1], answer);
                        break;
                    default:
                        return null;
                }
                answer[5] = Checksum(answer);
                return answer;
            }
        }

        static byte Checksum(byte[] frame)
        {
            byte sum = 0;
            for (int i = 0; i < 5; i++)
                sum += frame[i];
            return sum;
        }

        int Config { get { return registers[0x40]; } }
        bool IsCounterConfig { get { return Config >= 28 && Config <= 33; } }

        void WriteRegister(byte reg, byte data)
        {
            // CFGDATA bit 1 (FQRST_): a 0 then 1 starts a count
            if (reg == 0x47 && (registers[0x47] & 0x02) == 0 && (data & 0x02) != 0)
                counterEdge = true;
            if (reg == 0x40)
                counterEdge = false;
            registers[reg] = data;
        }

        void ReadRegister(byte reg, byte[] answer)
        {
            if (reg == 0x03)
                Convert(ReadInputs());
            for (int i = 0; i < 4; i++)
                answer[1 + i] = registers[(reg + i) & 0xFF];
            if (reg == 0x03)
                registers[0x03] = 0;    // read clears the interrupt flags
        }

        /// <summary>
        /// One conversion of the selected configuration from the current inputs: the ADC value,
        /// or the counter pair once after a counter start, and the internal temperature.
        /// </summary>
        void Convert(Dictionary<string, double> input)
        {
            double signal = Signal(input);
            int config = Config;
            if (config >= Gains.Length)
                return;
            double gain = Gain(config, Value(input, "SPEC", 0) == 1);
            if (!IsCounterConfig)
            {
                double raw = Math.Round(signal / gain * (1 << 22));
                int adc = (int)Math.Max(-0x800000, Math.Min(0x7FFFFF, raw));
                PutCounter(0x24, adc & 0xFFFFFF);
                registers[0x03] |= 0x10;
            }
            else if (counterEdge && signal > 0)
            {
                counterEdge = false;
                // FREQ: signal counts / 24 MHz time-base counts = f / 24e6;
                // CAP: time-base counts / signal counts = C [pF] / gain
                bool freq = config >= 32;
                int num, den;
                CounterPair(freq ? signal / TimeBaseHz : signal * 1e12 / gain, out num, out den);
                PutCounter(0x10, freq ? den : num);
                PutCounter(0x14, freq ? num : den);
                registers[0x03] |= 0x80;
            }
            int itemp = (int)Math.Round(Value(input, "ITEMP", 0) * 10);
            registers[0x28] = (byte)(itemp & 0xFF);
            registers[0x29] = (byte)((itemp >> 8) & 0xFF);
        }

        /// <summary>Two counts within 24 bits whose ratio num/den is the given ratio.</summary>
        static void CounterPair(double ratio, out int num, out int den)
        {
            if (ratio >= 1)
            {
                den = (int)Math.Max(1, Math.Floor(CounterMax / ratio));
                num = (int)Math.Min(CounterMax, Math.Round(den * ratio));
            }
            else
            {
                num = (int)Math.Max(1, Math.Floor(CounterMax * ratio));
                den = (int)Math.Min(CounterMax, Math.Round(num / ratio));
            }
        }

        void PutCounter(int reg, int value)
        {
            registers[reg] = (byte)(value & 0xFF);
            registers[reg + 1] = (byte)((value >> 8) & 0xFF);
            registers[reg + 2] = (byte)((value >> 16) & 0xFF);
        }

        /// <summary>The input that the selected configuration index measures.</summary>
        double Signal(Dictionary<string, double> input)
        {
            int c = Config;
            double vdc = Value(input, "VDC", 0), vac = Value(input, "VAC", 0);
            double idc = Value(input, "IDC", 0), iac = Value(input, "IAC", 0);
            if (c <= 5) return vdc;
            if (c <= 10) return vac;
            if (c <= 15) return Math.Sqrt(vdc * vdc + vac * vac);
            if (c <= 18) return idc;
            if (c <= 21) return Math.Sqrt(idc * idc + iac * iac);
            if (c <= 27) return Value(input, "RES", double.PositiveInfinity);
            if (c <= 31) return Value(input, "CAP", 0);
            if (c <= 33) return Value(input, "FREQ", 0);
            if (c == 34) return Value(input, "DIO", double.PositiveInfinity);
            if (c == 35) return Value(input, "TC", 0);
            return 0;
        }

        static double Value(Dictionary<string, double> input, string key, double missing)
        {
            double v;
            return input.TryGetValue(key, out v) ? v : missing;
        }

        static Dictionary<string, double> ReadInputs()
        {
            var input = new Dictionary<string, double>();
            string file = Environment.GetEnvironmentVariable("UDMM_STUB_INPUT");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return input;
            try
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] kv = line.Split('=');
                    double v;
                    if (kv.Length == 2 && double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        input[kv[0].Trim().ToUpperInvariant()] = v;
                }
            }
            catch (IOException)
            {
                // the file is being rewritten: nothing connected for this conversion
            }
            return input;
        }
    }
}
