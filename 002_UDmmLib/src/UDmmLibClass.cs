using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using FTD2XX_NET;
using System.Windows.Forms;
using System.Threading;

namespace UDmmLib
{
    [Guid("566F22BC-6499-3F4F-AEA2-5C551FFE9292")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class UDmmLibClass
    {
        const int DumpFileBuffMax   = 1000;
        const string DumpIniItemDataPath = "DATAPATH";
        const string DumpIniPathAdmin = "USEADMINCONF";
        const string AdminConfFileName = @"admin.conf";
        const string DevSerialCalData_FileNamePattern = @"UDMMser_{0}.ini";
        const string DevSerialCalData_group = "DevSerialCalData";
        const string DevSerialCalData_serial = "serial";
        const string DevSerialCalData_caldate = "caldate";
        const string DevSerialCalData_kValStr = "kVal";
        const string DevSerialCalData_qValStr = "qVal";
        const int UDMM_BAUD_RATE = 19200;
        const int lastMTypeValidTime_Delay_DEF = 2000;
        const byte CMD_GET_DEVICE_INFO = 0x45;
        const byte CMD_GET_DEVICE_MEM = 0x44;
        const byte CMD_WR_DEVICE_MEM = 0x04;
        const ushort EEPROM_ADDR_MAX = 0x1FF;
        const ushort EEPROM_ADDR_SN = 0x1F3;
        const int EEPROM_LEN_SN = 8;
        const ushort EEPROM_ADDR_CALDATE = 0x1EB;
        const int EEPROM_LEN_CALDATE = 6;
        const byte CMD_ANSWER_OK = 0x80;
        const ushort CMD_ADDR_DIO_U = 0x1E3;
        const ushort CMD_ADDR_DIO_R = 0x1E7;
        public const double VAL_OL = (1e32);
        const double FACTOR_OL_DEF = 1.2;
        const double FACTOR_OL_EXT = 2.0;
        const double FACTOR_MIN    = 0.8;
        const double FACTOR_OL_DIO  = 1.02;
        const int GetStabilizedValue_STABTIME = 4000;
        const int GetStabilizedValue_STABTIME_OL = 1500;
        const int GetStabilizedValue_AVRTIME  = 1500;
        const double Calibrate0mV_STABDIFF = 0.00001;
        const double _CyclicTempValueMaxDiff = 0.5;
        const double VAL_NONE = (1e33);
        const int _CyclicTempv_delayMax = 3000;
        const int _CyclicTempv_delayOL = 1500;
        const int _CyclicTime_autorange = 500;
        const int _Cyclic_cntTriggeredTimeout = 1500;
        const int TempIntAverage_MAX = 10;

        internal int curLng;
        bool DumpLastSessionOnly;
        FormDebUSB myFormDebUSB;
        double[] DevSerialCalData_kVal;
        double[] DevSerialCalData_qVal;
        bool DevSerialCalData_OK;
        bool SpecDeviceON;

        SerialPort serialPort1 = new SerialPort();
        FTDI ftdiDevice1;
        UDMM_MEASUREMENTS lastMType = (UDMM_MEASUREMENTS) 0;
        double lastMRange = 0;
        int lastMTypeValidTime = 0;
        bool okUDmmLibIniFname = false;
        ERROR_CODE LastErrCode = 0;
        int StoreTempInfoTick0 = 0;
        bool CallBusy = false;
        bool inInitializeCommunication = false;

        // cyclic measurements parameters:
        Thread _CyclicReading;
        string _CyclicValueStr;
        double _CyclicValueVal;
        UDMM_CFG _CyclicCFG;
        int _CyclicCFGinx;
        bool _CyclicAutorange;
        int _CyclicTimeValOL;
        int _CyclicTimeValMIN;

        int _CyclicTempTimeOK;
        int _CyclicTempTimeOL;

        int LastValueEnd;

        // for temp calibration
        Thread TempCalibThread;
        bool TempCalibThreadFunStop;

        int _Cyclic_ktb;
        int _Cyclic_ksg;
        byte _Cyclic_regINTRG;

        bool _Cyclic_cntTriggered;
        int _Cyclic_cntTriggeredTime;
        int _Cyclic_TempIntAverageN;
        bool _Cyclic_TempCalibrated;

        UDMM_CFG[] UdmmCfg;

        /// <summary>
        /// Writes one UdmmCfg entry in place. UdmmCfg must already be allocated, and the index must
        /// lie within it, or an exception is thrown.
        /// </summary>
        private void SetSpecCalibMode_(UDMM_CFGinx _UDMM_CFGinx, double mRange, string unit, double factor, double gain, int decimals, bool isAutoPrev, bool isAutoNext)
        {
            UdmmCfg[(int)_UDMM_CFGinx].cfg_unit = unit;
            UdmmCfg[(int)_UDMM_CFGinx].cfg_mRange = mRange;
            UdmmCfg[(int)_UDMM_CFGinx].cfg_factor = factor;
            UdmmCfg[(int)_UDMM_CFGinx].cfg_gain = gain;
            UdmmCfg[(int)_UDMM_CFGinx].cfg_decimals = decimals;
            UdmmCfg[(int)_UDMM_CFGinx].cfg_isAutoPrev = isAutoPrev;
            UdmmCfg[(int)_UDMM_CFGinx].cfg_isAutoNext = isAutoNext;
        }

        /// <summary>
        /// Switches both current slots, DC and IAD, between normal ranges and a low-current
        /// calibration set. Each call overwrites all four entries, so the last call decides the
        /// state, whatever earlier calls set.
        /// </summary>
        private void SetSpecDeviceModes(bool specON)
        {
            // Set before the table is rewritten, so the flag and the config always change together
            // within this method.
            SpecDeviceON = specON;

            if ( specON)
            {
                // In spec mode the 300mA slot covers 0.003 (3 mA) instead of 0.3, and its gain
                // drops by about the same factor of 100: 1.0784 / 0.0107 ≈ 100.8. Unit, range,
                // gain and decimals must be changed as a set or readings get scaled wrongly.
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IDC_300mA, 0.003, "mA", 0.001, 0.0107, 4, true, true);
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IAD_300mA, 0.003, "mA", 0.001, 0.0107, 4, true, true);
                // The 3A slot becomes a 0.03 range shown in mA. The gain goes from 10.2 to 0.102,
                // exactly 100 times smaller, and the factor changes from 1.0 to 0.001 to match the
                // mA unit.
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IDC_3A, 0.03, "mA", 0.001, 0.102, 3, true, false);
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IAD_3A, 0.03, "mA", 0.001, 0.102, 3, true, false);
                dumpWrite("SetSpecDeviceModes set to ON");
            }
            else
            {
                // Normal values for the 300mA slot. Autorange may only step up from here
                // (isAutoPrev false, isAutoNext true), unlike spec mode, where both directions are
                // open.
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IDC_300mA, 0.3, "mA", 0.001, 1.0784, 2, false, true);
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IAD_300mA, 0.3, "mA", 0.001, 1.0784, 2, false, true);
                // The 3A slot is the top of the normal chain, so it allows stepping back only.
                // This holds in both modes.
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IDC_3A, 2.0, "A", 1.0, 10.2, 4, true, false);
                SetSpecCalibMode_(UDMM_CFGinx.UDMMinx_IAD_3A, 2.0, "A", 1.0, 10.2, 4, true, false);
                dumpWrite("SetSpecDeviceModes set to OFF");
            }
        }
    }
}
