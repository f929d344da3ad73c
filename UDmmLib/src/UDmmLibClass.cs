/*
 * Holds the state of one multimeter driver object and, at construction, builds the tables that
 * later calls read: per-range configurations, error texts, cyclic register-read requests and a
 * temperature curve. The constructor fills UdmmCfg through NewCfg. NewCfg derives each range's
 * calibration addresses and its eight 5-byte register-write requests from the range index.
 * SetSpecDeviceModes then rewrites the four current-range entries through SetSpecCalibMode_, so it
 * can only run after UdmmCfg exists. Lock objects, buffers and calibration arrays are allocated
 * here, so they are non-null from construction on. The serial port and FTDI objects are created
 * here but not opened.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using FTD2XX_NET;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Reflection;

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
        /// <summary>
        /// The serial number takes EEPROM bytes 0x1F3 to 0x1FA (8 bytes) and the calibration date
        /// takes 0x1EB to 0x1F0 (6 bytes). Both blocks end at or below EEPROM_ADDR_MAX 0x1FF and do
        /// not overlap each other.
        /// </summary>
        const ushort EEPROM_ADDR_SN = 0x1F3;
        const int EEPROM_LEN_SN = 8;
        const ushort EEPROM_ADDR_CALDATE = 0x1EB;
        const int EEPROM_LEN_CALDATE = 6;
        const byte CMD_ANSWER_OK = 0x80;
        /// <summary>
        /// NewCfg assigns 0x1E3 as the DIO kAddr and 0x1E7 as its qAddr. That is the same 4-byte
        /// spacing between k and q that it uses for ordinary ranges.
        /// </summary>
        const ushort CMD_ADDR_DIO_U = 0x1E3;
        const ushort CMD_ADDR_DIO_R = 0x1E7;
        /// <summary>
        /// VAL_OL is public, so callers can compare readings against it. VAL_NONE at 1e33 lies
        /// above it, so the two sentinel values never coincide.
        /// </summary>
        public const double VAL_OL = (1e32);
        /// <summary>
        /// The constructor copies FACTOR_OL_DEF into the FACTOR_OL field, so the factor in use can
        /// change at run time while these constants stay fixed.
        /// </summary>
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
        /// <summary>
        /// UDmmLibIniFileName and DumpIniFileName name the same file, so the library settings and
        /// the DUMP group live in one INI.
        /// </summary>
        const string UDmmLibIniFileName = "UDmmLib.ini";
        const string DumpIniFileName = "UDmmLib.ini";
        const string sIniGroup = "UDMMLIB";
        const string DumpIniGroup = "DUMP";
        const string DumpIniItemBuff = "BUFFERING";
        const string DumpIniItemLastSessionOnly = "LASTSESSIONONLY";
        const string DumpIniItemDumpPath = "DUMPPATH";
        const string DumpFilePatt = "UDmmLib_dump";

        /// <summary>
        /// Set once in the constructor: 1 when the UI culture's two-letter language is "de", 0 for
        /// any other language.
        /// </summary>
        internal int curLng;
        DateTime _startDateTime;
        /// <summary>
        /// Environment.TickCount is in milliseconds and wraps to negative after about 24.9 days of
        /// system uptime, so only differences between tick values stay meaningful.
        /// </summary>
        int _startTick;
        string ApplicationName;
        string ApplicationPath;
        /// <summary>
        /// Starts in the constructor as a copy of ApplicationPath.
        /// </summary>
        string ApplicationDataPath;
        string DLL_Path;
        string DataPath;
        string myUDmmLibIniFname;
        string DumpFileName;
        bool DumpBuffering;
        bool DumpBufferingEnabled;
        System.Collections.ArrayList DumpFileBuff;
        object DumpLocker;
        string StoreTempInfoFileName;
        string LastErrStr;
        object LastErrLock;
        ERROR_CODE_STR[] ErrCodeTable;
        string DevSerialFilter;
        string DevSerialCalData_FileName;
        string sDevSerial;
        string sDevCalDate;
        string LastUsbSerial;
        double FACTOR_OL;
        int lastMTypeValidTime_Delay;
        bool DumpLastSessionOnly;
        FormDebUSB myFormDebUSB;
        double[] DevSerialCalData_kVal;
        double[] DevSerialCalData_qVal;
        bool DevSerialCalData_OK;
        bool SpecDeviceON;

        /// <summary>
        /// Both transports are created up front; nothing in this file opens the port or the FTDI
        /// device.
        /// </summary>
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

        /// <summary>
        /// Allocated in the constructor, like TempCalibLastReadoutLock, DumpLocker and LastErrLock,
        /// so a lock statement on any of them never meets null.
        /// </summary>
        object _CyclicReadingLock;
        /// <summary>
        /// One 5-byte request per cyclic read index, the same length as _Cyclic_iBuf.
        /// </summary>
        byte[][] _Cyclic_mSeqR;
        byte[] _Cyclic_iBuf;
        double _CyclicTempValueOK;
        double _CyclicTempValuePrev;
        int _CyclicTempTimeOK;
        int _CyclicTempTimeOL;

        int LastValueEnd;

        // for temp calibration
        Thread TempCalibThread;
        bool TempCalibThreadFunStop;
        MeasurementResult TempCalibLastReadout;
        object TempCalibLastReadoutLock;
        MeasurementResult LastValueRes;
        _Cyclic_TempDioCurve_STR[] _Cyclic_TempDioCurve;
        DateTime _Cyclic_TempCalibTime;
        int _Cyclic_TempCalibDELAY;
        int _Cyclic_TempAfterCalibDelayT;
        int _Cyclic_Temp50mVCalN;
        int _Cyclic_Temp50mVCalCnt;
        int TempProbeStab_msec;
        double TempProbeStab_mV;
        int TempThResStab_msec;
        double TempThResStab_Ohm;
        int TempDIO_charge_msec;
        double _Cyclic_TempIntVolt;
        double _Cyclic_TempIntCelsius;
        double[] _Cyclic_TempIntAverage;
        double _Cyclic_TempTElemCelsius;
        double _Cyclic_TempTElemOhm;
        double _Cyclic_TempProbeVolt;
        double _Cyclic_TempProbeCelsius;

        int _Cyclic_ktb;
        int _Cyclic_ksg;
        byte _Cyclic_regINTRG;

        bool _Cyclic_cntTriggered;
        int _Cyclic_cntTriggeredTime;
        int _Cyclic_TempIntAverageN;
        bool _Cyclic_TempCalibrated;

        /// <summary>
        /// Indexed by the numeric value of UDMM_CFGinx: SetSpecCalibMode_ writes UdmmCfg[(int)inx].
        /// Each entry's position in the array must therefore equal its index value, because NewCfg
        /// uses inx only for addresses and commands, not for placement.
        /// </summary>
        UDMM_CFG[] UdmmCfg;

        /// <summary>
        /// Order matters here. UdmmCfg must be built before SetSpecDeviceModes, which writes into
        /// it, and NewCfg is an instance method called from inside the array initializer.
        /// </summary>
        public UDmmLibClass()
        {
            _startDateTime = DateTime.Now;
            _startTick = Environment.TickCount;
            curLng = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? 1 : 0;
            ApplicationName = Assembly.GetExecutingAssembly().GetName().Name;
            // TrimEnd removes every trailing slash or backslash, so a base directory ending in
            // "App\" becomes "App" with no separator at the end.
            ApplicationPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            DLL_Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ApplicationDataPath = ApplicationPath;
            DataPath = string.Empty;
            myUDmmLibIniFname = string.Empty;
            DumpFileName = string.Empty;
            DumpFileBuff = new System.Collections.ArrayList();
            DumpLocker = new object();
            StoreTempInfoFileName = string.Empty;
            LastErrStr = string.Empty;
            LastErrLock = new object();
            DevSerialFilter = string.Empty;
            DevSerialCalData_FileName = string.Empty;
            sDevSerial = string.Empty;
            sDevCalDate = string.Empty;
            LastUsbSerial = string.Empty;
            _CyclicValueStr = string.Empty;
            FACTOR_OL = FACTOR_OL_DEF;
            lastMTypeValidTime_Delay = lastMTypeValidTime_Delay_DEF;
            _CyclicReadingLock = new object();
            // Five bytes, matching the length of each request built for _Cyclic_mSeqR below.
            _Cyclic_iBuf = new byte[5];
            _Cyclic_TempIntAverage = new double[TempIntAverage_MAX];
            TempCalibLastReadout = new MeasurementResult();
            TempCalibLastReadoutLock = new object();
            LastValueRes = new MeasurementResult();
            // One k and one q slot per configuration index; UDMMinx_NUM gives the count.
            DevSerialCalData_kVal = new double[(int)UDMM_CFGinx.UDMMinx_NUM];
            DevSerialCalData_qVal = new double[(int)UDMM_CFGinx.UDMMinx_NUM];
            ftdiDevice1 = new FTDI();

            // temperature settings, replaced by UDmmLib.ini
            _Cyclic_TempAfterCalibDelayT = 5;
            TempProbeStab_msec = 10000;
            // 0.05 / 1000 gives 5e-5, that is, 0.05 mV held in volts.
            TempProbeStab_mV = 0.05 / 1000;
            _Cyclic_TempCalibDELAY = 300;
            _Cyclic_Temp50mVCalN = 10;
            TempThResStab_msec = 5000;
            TempThResStab_Ohm = 10;
            TempDIO_charge_msec = 500;
            // NTC 4.7 kOhm at 25 °C, within the 5 kOhm range's 10 kOhm reach: an open NTC reads above it
            _Cyclic_TempDioCurve = new _Cyclic_TempDioCurve_STR[] {
                new _Cyclic_TempDioCurve_STR(10, 9528),
                new _Cyclic_TempDioCurve_STR(20, 5901), new _Cyclic_TempDioCurve_STR(25, 4700),
                new _Cyclic_TempDioCurve_STR(30, 3772), new _Cyclic_TempDioCurve_STR(40, 2481),
                new _Cyclic_TempDioCurve_STR(50, 1675), new _Cyclic_TempDioCurve_STR(60, 1158),
                new _Cyclic_TempDioCurve_STR(80, 589), new _Cyclic_TempDioCurve_STR(100, 322) };

            // Pairs each ERROR_CODE with an English text, starting with ERR_OK.
            ErrCodeTable = new ERROR_CODE_STR[] {
                new ERROR_CODE_STR(ERROR_CODE.ERR_OK, "No error"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_INTERNAL, "Internal error"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_EXCEPTION, "Exception"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_GETVER, "Device busy, measurement or calibration running"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_USBNUM, "Cannot get the number of USB devices"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_USBLIST, "Cannot get the USB device list"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_USBWR, "USB write error"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_ILLCOM, "Illegal COM port number"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_OPENCOM, "Cannot open the COM port"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_MESSTART, "Cannot start the measurement"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_DEVREAD, "Device read error"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_ILLMESSEL, "Illegal measurement type or range"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_REINIT, "Communication already initialized"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_NOINIT, "Communication not initialized"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_NODEVICE, "No device found"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_STABVAL, "Measured value not stable or out of range"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_CALTEMP, "Temperature calibration error"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_CALRUN, "Temperature calibration running"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_INI, "INI file error"),
                new ERROR_CODE_STR(ERROR_CODE.ERR_ILLCALFAC, "Illegal calibration factors") };

            // Short local aliases that keep the table rows below aligned; they exist only inside
            // the constructor.
            _CyclicRead_measID DC = _CyclicRead_measID._CyclicRead_measDC, AC = _CyclicRead_measID._CyclicRead_measAC,
                AD = _CyclicRead_measID._CyclicRead_measAD, CAP = _CyclicRead_measID._CyclicRead_measCAP,
                FREQ = _CyclicRead_measID._CyclicRead_measFREQ, TEMPV = _CyclicRead_measID._CyclicRead_measTEMPV;
            // Columns follow the NewCfg parameters: index, type, range, unit, factor, isAutoPrev,
            // isAutoNext, measurement ID, gain, decimals, vNegative. Within VDC, VAC, VAD, RES and
            // CAP, the lowest range has isAutoPrev false and the highest has isAutoNext false.
            // FREQ, DIO, TEMP and VDC_0mV allow neither direction. Among current ranges, the 300mA
            // entries also have isAutoPrev false.
            UdmmCfg = new UDMM_CFG[] {
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_50mV,   UDMM_MEASUREMENTS.UDMM_VDC, 0.05,   "mV", 0.001, false, true,  DC, 0.05,   3, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_500mV,  UDMM_MEASUREMENTS.UDMM_VDC, 0.5,    "mV", 0.001, true,  true,  DC, 0.5,    2, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_5V,     UDMM_MEASUREMENTS.UDMM_VDC, 5,      "V",  1,     true,  true,  DC, 5,      4, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_50V,    UDMM_MEASUREMENTS.UDMM_VDC, 50,     "V",  1,     true,  true,  DC, 50,     3, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_500V,   UDMM_MEASUREMENTS.UDMM_VDC, 500,    "V",  1,     true,  true,  DC, 500,    2, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_1000V,  UDMM_MEASUREMENTS.UDMM_VDC, 1000,   "V",  1,     true,  false, DC, 1000,   1, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VAC_500mV,  UDMM_MEASUREMENTS.UDMM_VAC, 0.5,    "mV", 0.001, false, true,  AC, 0.5,    2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAC_5V,     UDMM_MEASUREMENTS.UDMM_VAC, 5,      "V",  1,     true,  true,  AC, 5,      4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAC_50V,    UDMM_MEASUREMENTS.UDMM_VAC, 50,     "V",  1,     true,  true,  AC, 50,     3, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAC_500V,   UDMM_MEASUREMENTS.UDMM_VAC, 500,    "V",  1,     true,  true,  AC, 500,    2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAC_1000V,  UDMM_MEASUREMENTS.UDMM_VAC, 1000,   "V",  1,     true,  false, AC, 1000,   1, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAD_500mV,  UDMM_MEASUREMENTS.UDMM_VAD, 0.5,    "mV", 0.001, false, true,  AD, 0.5,    2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAD_5V,     UDMM_MEASUREMENTS.UDMM_VAD, 5,      "V",  1,     true,  true,  AD, 5,      4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAD_50V,    UDMM_MEASUREMENTS.UDMM_VAD, 50,     "V",  1,     true,  true,  AD, 50,     3, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAD_500V,   UDMM_MEASUREMENTS.UDMM_VAD, 500,    "V",  1,     true,  true,  AD, 500,    2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_VAD_1000V,  UDMM_MEASUREMENTS.UDMM_VAD, 1000,   "V",  1,     true,  false, AD, 1000,   1, false),
                NewCfg(UDMM_CFGinx.UDMMinx_IDC_300uA,  UDMM_MEASUREMENTS.UDMM_IDC, 0.0003, "µA", 1e-6,  false, true,  DC, 0.0011, 2, true),
                NewCfg(UDMM_CFGinx.UDMMinx_IDC_300mA,  UDMM_MEASUREMENTS.UDMM_IDC, 0.3,    "mA", 0.001, false, true,  DC, 1.0784, 2, true),
                NewCfg(UDMM_CFGinx.UDMMinx_IDC_3A,     UDMM_MEASUREMENTS.UDMM_IDC, 2.0,    "A",  1,     true,  false, DC, 10.2,   4, true),
                NewCfg(UDMM_CFGinx.UDMMinx_IAD_300uA,  UDMM_MEASUREMENTS.UDMM_IAD, 0.0003, "µA", 1e-6,  false, true,  AD, 0.0011, 2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_IAD_300mA,  UDMM_MEASUREMENTS.UDMM_IAD, 0.3,    "mA", 0.001, false, true,  AD, 1.0784, 2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_IAD_3A,     UDMM_MEASUREMENTS.UDMM_IAD, 2.0,    "A",  1,     true,  false, AD, 10.2,   4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_RES_500Ohm, UDMM_MEASUREMENTS.UDMM_RES, 500,    "Ohm",  1,   false, true,  DC, 500,    2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_RES_5kOhm,  UDMM_MEASUREMENTS.UDMM_RES, 5e3,    "kOhm", 1e3, true,  true,  DC, 5e3,    4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_RES_50kOhm, UDMM_MEASUREMENTS.UDMM_RES, 5e4,    "kOhm", 1e3, true,  true,  DC, 5e4,    3, false),
                NewCfg(UDMM_CFGinx.UDMMinx_RES_500kOhm,UDMM_MEASUREMENTS.UDMM_RES, 5e5,    "kOhm", 1e3, true,  true,  DC, 5e5,    2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_RES_5MOhm,  UDMM_MEASUREMENTS.UDMM_RES, 5e6,    "MOhm", 1e6, true,  true,  DC, 5e6,    4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_RES_40MOhm, UDMM_MEASUREMENTS.UDMM_RES, 4e7,    "MOhm", 1e6, true,  false, DC, 4e7,    3, false),
                NewCfg(UDMM_CFGinx.UDMMinx_CAP_500nF,  UDMM_MEASUREMENTS.UDMM_CAP, 5e-7,   "nF", 1e-9,  false, true,  CAP, 100,   1, false),
                NewCfg(UDMM_CFGinx.UDMMinx_CAP_5uF,    UDMM_MEASUREMENTS.UDMM_CAP, 5e-6,   "µF", 1e-6,  true,  true,  CAP, 1e3,   3, false),
                NewCfg(UDMM_CFGinx.UDMMinx_CAP_50uF,   UDMM_MEASUREMENTS.UDMM_CAP, 5e-5,   "µF", 1e-6,  true,  true,  CAP, 1e4,   2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_CAP_500uF,  UDMM_MEASUREMENTS.UDMM_CAP, 5e-4,   "µF", 1e-6,  true,  false, CAP, 1e5,   1, false),
                NewCfg(UDMM_CFGinx.UDMMinx_FREQ_500Hz, UDMM_MEASUREMENTS.UDMM_FREQ, 500,   "Hz", 1,     false, false, FREQ, 24e6,  2, false),
                NewCfg(UDMM_CFGinx.UDMMinx_FREQ_5MHz,  UDMM_MEASUREMENTS.UDMM_FREQ, 5e6,   "MHz", 1e6,  false, false, FREQ, 24e6,  4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_DIO,        UDMM_MEASUREMENTS.UDMM_DIO, -2.0,   "V",  1,     false, false, DC, 2.0,    4, false),
                NewCfg(UDMM_CFGinx.UDMMinx_TEMP,       UDMM_MEASUREMENTS.UDMM_TEMP, -1000, "°C", 1,     false, false, TEMPV, 0.1,  1, true),
                NewCfg(UDMM_CFGinx.UDMMinx_VDC_0mV,    UDMM_MEASUREMENTS.UDMM_VDC_0mV, -0.05, "mV", 0.001, false, false, DC, 0.05, 3, true) };
            // The normal values written by this call equal those in the 300mA and 3A rows above.
            // Its effect is therefore to set SpecDeviceON to false and log the mode.
            SetSpecDeviceModes(false);

            // cyclic reads: TCNT, SCNT, PEEKp, PEEKn, ADCL, ADCH, ITEMP, BAT at 0x10 + 4*i, INTR at 0x03
            _Cyclic_mSeqR = new byte[(int)_CyclicRead_INX._CyclicRead_INTR + 1][];
            // The array length is INTR + 1, so the INTR request is the last element. For example,
            // i = 2 gives the address byte 0x10 + 4*2 = 0x18.
            for (int i = 0; i < _Cyclic_mSeqR.Length; i++)
                _Cyclic_mSeqR[i] = new byte[] { 0x41, (byte)(i == (int)_CyclicRead_INX._CyclicRead_INTR ? 0x03 : 0x10 + 4 * i), 0, 0, 0 };

            ResetTemperatureCalib();
            InitializeDump(false);
        }

        /// <summary>
        /// One configuration entry with its calibration addresses and its 8 register writes:
        /// 0x40 takes the index, 0x41..0x46 stay 0, 0x47 is CFGDATA with FQRST_ set.
        /// </summary>
        private UDMM_CFG NewCfg(UDMM_CFGinx inx, UDMM_MEASUREMENTS mType, double mRange, string unit, double factor, bool isAutoPrev, bool isAutoNext, _CyclicRead_measID measID, double gain, int decimals, bool vNegative)
        {
            // Example: index value 2 gives kAddr 0x10 + 16 = 0x20 and qAddr 0x24, so each range
            // owns an 8-byte block. The comparison relies on the enum's numeric order. Any index
            // above UDMMinx_FREQ_5MHz other than UDMMinx_DIO keeps kAddr at 0.
            ushort kAddr = 0;
            if (inx <= UDMM_CFGinx.UDMMinx_FREQ_5MHz)
                kAddr = (ushort)(0x10 + 8 * (int)inx);
            else if (inx == UDMM_CFGinx.UDMMinx_DIO)
                kAddr = CMD_ADDR_DIO_U;
            // qAddr is kAddr + 4 for ordinary ranges and the fixed CMD_ADDR_DIO_R for DIO. It is 0
            // when kAddr is 0, so an entry without a k address never gets a stray q address of 4.
            ushort qAddr = (ushort)(inx == UDMM_CFGinx.UDMMinx_DIO ? CMD_ADDR_DIO_R : kAddr == 0 ? 0 : kAddr + 4);
            // Eight requests, one per register 0x40 to 0x47; only the first and the last carry a
            // non-zero value byte. The index is cast to byte, so it is carried intact only while
            // the enum value is below 256.
            byte[][] cmd = new byte[8][];
            for (int i = 0; i < cmd.Length; i++)
                cmd[i] = new byte[] { 0x01, (byte)(0x40 + i), (byte)(i == 0 ? (int)inx : i == 7 ? 0x02 : 0), 0, 0 };
            return new UDMM_CFG(mType, mRange, unit, factor, isAutoPrev, isAutoNext, measID, gain, decimals, kAddr, qAddr, vNegative, cmd);
        }

        /// <summary>
        /// Writes one UdmmCfg entry in place. UdmmCfg must already be allocated, and the index must
        /// lie within it, or an exception is thrown.
        /// </summary>
        private void SetSpecCalibMode_(UDMM_CFGinx _UDMM_CFGinx, double mRange, string unit, double factor, double gain, int decimals, bool isAutoPrev, bool isAutoNext)
        {
            // Only the unit, range, factor, gain, decimals and autorange flags change. kAddr,
            // qAddr, measID, vNegative and the command bytes keep what NewCfg set.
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
                // The constructor's call takes this branch, so this message is written before the
                // constructor reaches InitializeDump.
                dumpWrite("SetSpecDeviceModes set to OFF");
            }
        }
    }
}
