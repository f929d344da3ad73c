using System;
using System.Linq;
using System.IO;
using System.Threading;			// Thread
using System.IO.Ports;
using System.Diagnostics;       // Stopwatch
using FTD2XX_NET;
using System.Windows.Forms;     // MessageBox

#pragma warning disable 1591

namespace UDmmLib
{
    public partial class UDmmLibClass
    {
        private void ParseIniFile(string iniFname)
        {
            string token = string.Empty;
            string sValueString = string.Empty;
            const string tok_TempAfterCalibDelayT = "T_DioTemp_sec";
            const string tok_Res = "T_DIO_RV_";
            const string tok_TempProbeStab = "T_TSTAB_sec";
            const string tok_mVal = "T_TSTAB_mV";
            const string tok_TempCalibDELAY = "T_CALIB_sec";
            const string tok_50mCalibN = "T_DIOCAL_n";
            const string tok_TempThResStab = "T_RSTAB_sec";
            const string tok_TempThResStabOhm = "T_RSTAB_Ohm";
            const string tok_TempDIO_charge = "T_DIO_charge_msec";
            const string tok_SpecDevice = "SpecDevice";
            const string tok_SpecDeviceVal_ON = "ON";

            IniFile ini = new IniFile(iniFname, false, false);

            double tempVal;
            double resVal;
            int n;

            // loop over all single value tokens
            for (n = 0; n <= 7; n++)
            {
                if (n == 0)
                    token = tok_TempAfterCalibDelayT;
                else if (n == 1)
                    token = tok_TempProbeStab;
                else if (n == 2)
                    token = tok_mVal;
                else if (n == 3)
                    token = tok_TempCalibDELAY;
                else if (n == 4)
                    token = tok_50mCalibN;
                else if (n == 5)
                    token = tok_TempThResStab;
                else if (n == 6)
                    token = tok_TempThResStabOhm;
                else if (n == 7)
                    token = tok_TempDIO_charge;

                sValueString = ini[sIniGroup, token];
                if (sValueString == string.Empty)       // empty value for token is ok - nothing to do...
                    continue;

                try
                {
                    tempVal = Convert.ToDouble(ini[sIniGroup, token], System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    tempVal = -1.0;
                }

                // Range check per token; out-of-range or unparsable values only produce a warning.
                // The value is still stored below, and a parse failure stores -1 in the setting.
                if ((n == 0 && (tempVal < 1 || tempVal > 30)) ||     // tok_TempAfterCalibDelayT
                    (n == 1 && (tempVal < 1 || tempVal > 30)) ||     // tok_TempProbeStab - from 1...30sec
                    (n == 2 && (tempVal < 0.01 || tempVal > 0.1)) ||     // tok_mVal - from 0.01...0.1mV
                    (n == 3 && (tempVal < 10 || tempVal > 3600)) ||   // tok_TempCalibDELAY - from 10s...1hour
                    (n == 4 && (tempVal != 0 && (tempVal < 1 || tempVal > 100.1))) ||   // tok_50mCalibN - from 1...100 (measurements ... 0=no measured calibration)
                    (n == 5 && (tempVal < 1 || tempVal > 30)) ||     // tok_TempThResStab
                    (n == 6 && (tempVal < 1 || tempVal > 500)) ||     // tok_TempThResStabOhm - from 1...500Ohm
                    (n == 7 && (tempVal < 100 || tempVal > 5000)))      // tok_TempDIO_charge
                {
                    string sStr = (curLng == 0 ? "INI file error:" : "Inkorrekte INI Datei:") + " " + token + " = " + sValueString;
                    MessageBox.Show(sStr, ApplicationName);
                    dumpWrite(sStr);
                }

                if (n == 0)
                    _Cyclic_TempAfterCalibDelayT = (int)(tempVal+0.1);
                else if (n == 1)
                    TempProbeStab_msec = (int)(tempVal * 1000);
                else if (n == 2)
                    TempProbeStab_mV = tempVal / 1000;
                else if (n == 3)
                    _Cyclic_TempCalibDELAY = (int)(tempVal + 0.1);
                else if (n == 4)
                    _Cyclic_Temp50mVCalN = (int)(tempVal + 0.1);
                else if (n == 5)
                    TempThResStab_msec = (int)(tempVal*1000);
                else if (n == 6)
                    TempThResStab_Ohm = tempVal;
                else if (n == 7)
                    TempDIO_charge_msec = (int)(tempVal + 0.1);

                if (n == 0)
                    dumpWrite(string.Format("{0} = {1:F0}s", token, tempVal));
                else if ((n == 1) || (n == 3) || (n == 5))
                    dumpWrite(string.Format("{0} = {1:F0}s", token, tempVal));
                else if (n == 4)
                    dumpWrite(string.Format("{0} = {1:F0}x", token, tempVal));
                else if (n == 2)
                    dumpWrite(string.Format("{0} = {1:F3}mV", token, tempVal));
                else if (n == 6)
                    dumpWrite(string.Format("{0} = {1:F0}Ohm", token, tempVal));
                else if (n == 7)
                    dumpWrite(string.Format("{0} = {1:F0}msec", token, tempVal));
            } // loop n

            // count entries of tok_Res type
            int resEntries;
            // Counts consecutive T_DIO_RV_1..20 keys and stops at the first empty one. Keys after
            // a gap are ignored, and 20 is the maximum.
            for (resEntries = 0; resEntries < 20; resEntries++)
            {
                token = tok_Res + string.Format("{0}", resEntries + 1);
                sValueString = ini[sIniGroup, token];
                if (sValueString == string.Empty)      // empty value is nothing to do...
                    break;
            }

            // One point cannot form an interpolation segment, so at least two are required.
            if (resEntries > 0 && resEntries < 2)   // 1 entry found - incorrect INI file
            {
                string sStr = curLng == 0 ? "INI file error (" + tok_Res + ")" : "Inkorrekte INI Datei (" + tok_Res + ")";
                MessageBox.Show(sStr, ApplicationName);
                dumpWrite(sStr);
            }

            if (resEntries >= 2)
            {
                _Cyclic_TempDioCurve_STR[] newArr = new _Cyclic_TempDioCurve_STR[resEntries];

                for (n = 0; n < resEntries; n++)
                {
                    token = tok_Res + string.Format("{0}", n + 1);
                    sValueString = ini[sIniGroup, token];
                    if (sValueString == null)
                        break;

                    string[] parsed = sValueString.Split(',');
                    if (parsed.Length != 2)
                        break;

                    try
                    {
                        tempVal = Convert.ToDouble(parsed[0], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        tempVal = -1.0;
                    }

                    // Temperatures must be in 0..100 and strictly rising, and resistances below
                    // must be 100..100000 and strictly falling. FindThermoresistorTemp relies on
                    // this order.
                    if (tempVal < 0.0 || tempVal > 100.0 || (n > 0 && tempVal <= newArr[n - 1].vTemp))
                        break;

                    try
                    {
                        resVal = Convert.ToDouble(parsed[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        resVal = -1.0;
                    }

                    if (resVal < 100.0 || resVal > 100000.0 || (n > 0 && resVal >= newArr[n - 1].vRes))
                        break;

                    newArr[n].vTemp = tempVal;
                    newArr[n].vRes = resVal;
                }

                // Any invalid entry rejects the whole new curve and keeps the previous
                // _Cyclic_TempDioCurve. token and sValueString still hold the failing entry for
                // the message.
                if (n < resEntries)     // incorrect INI file found...
                {
                    string sStr = (curLng == 0 ? "INI file error:" : "Inkorrekte INI Datei:") + " " + token + " = " + sValueString;
                    MessageBox.Show(sStr, ApplicationName);
                    dumpWrite(sStr);
                }
                else
                {
                    // The array is swapped in only after full validation, so readers never see a
                    // half-filled curve.
                    _Cyclic_TempDioCurve = newArr;

                    for (n = 0; n < resEntries; n++)
                        dumpWrite(string.Format("{0}{1}: {2:F1} °C = {3:F0} Ohm", tok_Res, n + 1, _Cyclic_TempDioCurve[n].vTemp, _Cyclic_TempDioCurve[n].vRes));
                }
            }


            // Only the exact value "ON" turns special modes on. Any other value leaves the current
            // mode unchanged rather than turning it off.
            if (ini[sIniGroup, tok_SpecDevice] != string.Empty &&
                ini[sIniGroup, tok_SpecDevice] == tok_SpecDeviceVal_ON)
            {
                SetSpecDeviceModes(true);
            }

        } // ParseIniFile()


        public void CloseLib()
        {
             dumpWrite(">>> CloseLib()");
            // Each shutdown step is guarded on its own, so an exception in stopping measurement
            // does not prevent closing the port or stopping the dump buffering.
            try
            {
                MeasureStop();
            }
            catch { }

            try
            {
                CloseCommunicationFun(true); 
            }
            catch { }

            lock (DumpLocker)
            {
                dumpStopBuffering();
            }

            dumpWrite("<<< CloseLib()");
       }



        // iniPath = 
        //      relative path to the USB Device and support files folder - xxx\yyyzzz\
        //      or "_SpecDevice_ON_" to activate special device handling modes.... - see also UDmmLib.ini entrty SpecDevice
        //      or "_SpecDevice_OFF_" to deactivate special device modes 
        public bool SetDataPath(string iniPath)	// to specify alternative data path
        {
            dumpWrite(">>SetDataPath " +  iniPath);
            // The magic strings switch special modes instead of setting a path, and they return
            // true without validating anything.
            if (iniPath == "_SpecDevice_ON_")
                SetSpecDeviceModes(true);
            else if (iniPath == "_SpecDevice_OFF_")
                SetSpecDeviceModes(false);
            else
            {
                iniPath = iniPath.Trim();

                // remove '\' at the end
                if (iniPath.Length > 1 && iniPath[iniPath.Length - 1] == '\\')
                {
                    iniPath = iniPath.Substring(0, iniPath.Length - 1);
                    iniPath = iniPath.Trim();
                }

                if (iniPath == string.Empty)    // invalid/empty path
                {
                    dumpWrite("SetDataPath err iniPath Empty");
                    return false;
                }

                // A relative path is resolved against the application folder before the existence
                // check.
                iniPath = GetSpecPath(ApplicationPath, iniPath);

                if (!Directory.Exists(iniPath)) // does not exist
                {
                    dumpWrite("SetDataPath err iniPath !Exists");
                    return false;
                }

                this.ApplicationDataPath = iniPath;
                if (!InitializeDump(true))
                {
                    dumpWrite("SetDataPath err InitializeDump");
                    return false;
                }
            }

            dumpWrite("SetDataPath OK, " + iniPath);
            return true;
        }

         ~UDmmLibClass()
        {
            dumpWrite(">>> ~UDMMLibClass()");
            // The finalizer runs CloseLib on the finalizer thread, so it has to tolerate partly
            // torn down state. That is why CloseLib swallows exceptions.
            CloseLib();
            dumpWrite("<<< ~UDMMLibClass()");
        }


        /// <summary>
        /// Function reads out token value from device information ini-file
        /// </summary>
        public string GetIniValue(string sToken)
        {
            try
            {
                IniFile ini = new IniFile(myUDmmLibIniFname, false, false);
                return ini[sIniGroup, sToken];
            }
            catch (Exception ex)
            {
                SetLastErr(ERROR_CODE.ERR_INI);
                dumpWrite("Error in INI file: " + myUDmmLibIniFname + "\r\n token = <" + sToken + ">\r\n" + ex.Message + "\r\n");
                return string.Empty;
            }
        }


        /// <summary>
        /// Function get last communication description text; reset LastErrStr
        /// </summary>
        public string GetLastErrStr()
        {
            string sRvStr;

            // Reading clears the text under the same lock, so each error string is reported once.
            // GetLastErrCode clears the code separately.
            lock (LastErrLock)
            {
                sRvStr = LastErrStr;
                LastErrStr = string.Empty;
            }

            return sRvStr;
        }

        /// <summary>
        /// Function get last communication error code; reset LastErrCode
        /// </summary>
        public ERROR_CODE GetLastErrCode()
        {
            ERROR_CODE iRvErrCode;

            lock (LastErrLock)
            {
                iRvErrCode = LastErrCode;
                LastErrCode = ERROR_CODE.ERR_OK;
            }

            return iRvErrCode;
        }

        void ClearLastErr()
        {
            lock (LastErrLock)
            {
                LastErrCode = ERROR_CODE.ERR_OK;
                LastErrStr = string.Empty;
            }
        }

        /// <summary>
        /// Function set LastErrStr with information from Exception object, return LastErrStr
        /// </summary>
        string SetLastErr(Exception ex)
        {
            bool bIgnore;
            string sRvStr;

            // allow? -> LastErrStr - depending on error code and text
            lock (LastErrLock)
            {
                // allow, if empty or last error code is not reported
                bIgnore = (LastErrCode != ERROR_CODE.ERR_OK && LastErrStr != string.Empty);	// ignore if filled with some error already
            }

            // allow exceptions not being overwritten
            if (ex.GetType() != typeof(InvalidOperationException) || !bIgnore)
                return SetLastErr(ERROR_CODE.ERR_EXCEPTION, " : " + ex.Message);

            lock (LastErrLock)
            {
                sRvStr = LastErrStr;
            }
            return sRvStr;
        }

        /// <summary>
        /// Function sets LastErrCode & LastErrStr
        /// </summary>
        string SetLastErr(ERROR_CODE _errCode)
        {
            return SetLastErr(_errCode, string.Empty);
        }

        /// <summary>
        /// Function sets LastErrCode & LastErrStr with additional text
        /// </summary>
        string SetLastErr(ERROR_CODE _errCode, string addTxt)
        {
            string errStr;

            lock (LastErrLock)
            {
                LastErrCode = _errCode;
                LastErrStr = "Internal Error";
                // Codes missing from ErrCodeTable keep the "Internal Error" text, and the code
                // itself is still stored.
                foreach (ERROR_CODE_STR str in ErrCodeTable)
                {
                    if (str.err_code == _errCode)
                    {
                        LastErrStr = str.err_description;
                        break;
                    }
                }
                if (addTxt != string.Empty)
                    LastErrStr += addTxt;
                errStr = LastErrStr;
            }

            // to dump 
            dumpWrite("ERR: " + errStr);
            if (myFormDebUSB != null)
                myFormDebUSB.AddFunInfo("ERR: " + errStr);

            return errStr;
        }

        /// <summary>
        /// Function check if temperature probe has been calibrated
        /// </summary>
        public bool IsTempCalibrated()
        {
            return _Cyclic_TempCalibrated;
        }

        void dumpDebFun(string sDeb) // to dump & measurement hw debug form
        {
            dumpWrite(sDeb);
            if (myFormDebUSB != null)
                myFormDebUSB.AddFunInfo(sDeb);
        }

        /// <summary>
        /// Function try to initialize device communication on indicated communication port, return device information string
        /// </summary>
        public string InitializeCommunication(int portNumber) // number of announced COM port to get communication started; 0-USB; -1-USB only
        {
            return InitializeCommunication(portNumber, string.Empty);
        }

        public string InitializeCommunication(int portNumber, string devSerial)  // 0, if USB is used;  return version/serial parameters string, null if error 
        {
            dumpDebFun(">>> InitializeCommunication (portNumber=" + portNumber + ", devSerial=" + devSerial + ")");
            DevSerialFilter = devSerial;
            ClearLastErr();
            // Every public entry must pair CallLockCheck(true) with CallLockCheck(false) on each
            // return path, including error paths. Otherwise later calls are refused.
            if (!CallLockCheck(true))
                return null;                    // to many actives USBlib calls
            if (!this.okUDmmLibIniFname)
            {
                dumpDebFun(">>> InitializeCommunication (portNumber=" + portNumber + ", devSerial=" + devSerial + ")");
                SetLastErr(ERROR_CODE.ERR_INI, "UDmmLib.INI not present or corrupted");
                CallLockCheck(false);
                return null;
            }

            try
            {
                string devVer = _InitializeCommunication(portNumber, false);

                CallLockCheck(false);
                dumpDebFun("<<< InitializeCommunication() = " + devVer + ")");
                return devVer;
            }
            catch (Exception ex)
            {
                SetLastErr(ex);
                CallLockCheck(false);
                return null;
            }
        }


        string _InitializeCommunication(int portNumber, bool getVerOnly)
        {
            if (this.serialPort1 == null || this.ftdiDevice1 == null)
            {
                SetLastErr(ERROR_CODE.ERR_INTERNAL);
                string errText;
                lock (LastErrLock)
                {
                    errText = LastErrStr;
                }
                throw new InvalidOperationException(errText);
            }
            if (this.serialPort1.IsOpen || this.ftdiDevice1.IsOpen)
            {
                SetLastErr(ERROR_CODE.ERR_REINIT);
                string errText;
                lock (LastErrLock)
                {
                    errText = LastErrStr;
                }
                throw new InvalidOperationException(errText);
            }
            // The measurement-type validity delay goes back to its default on every new
            // connection, dropping any value set through MTypeValidTime.
            lastMTypeValidTime_Delay = lastMTypeValidTime_Delay_DEF;

            // Port 0 and -1 both use USB; -1 is passed on as the USB-only flag. Positive numbers
            // are COM ports.
            return portNumber == 0 || portNumber == -1
                ? InitializeCommunicationUSB(getVerOnly, false, portNumber == -1)
                : InitializeCommunicationCOM(portNumber, getVerOnly);
        }


        public int MTypeValidTime // time [mseconds] to estimate last measurement type is valid; -2 restores the default, other negative values except -1 set the default
        {
            get
            {
                return lastMTypeValidTime_Delay;
            }
            set
            {
                // -2 and other negatives below -1 restore the default. -1 is stored as it is and
                // means check every time. Values of 0 and above are milliseconds.
                if (value == -2)
                    lastMTypeValidTime_Delay = lastMTypeValidTime_Delay_DEF;
                else if (value == -1)       // check always...
                    lastMTypeValidTime_Delay = value;
                else if (value >= 0)
                    lastMTypeValidTime_Delay = value;
                else
                    lastMTypeValidTime_Delay = lastMTypeValidTime_Delay_DEF;
            }
        }





        /// <summary>
        /// Function get device version info string (applies to device connected over USB or COM communication channel).
        /// Function will not work, if a measurement or temperature calibration thread is active currently.
        /// </summary>
        /// <param name="portNumber"> COM port number; 0 for USB, -1 for USB only.</param>
        public string CheckDeviceVersion(int portNumber)
        {
		    dumpDebFun(">>> CheckDeviceVersion (portNumber=" + portNumber + ")" );
            ClearLastErr();

            if (!CallLockCheck(true))
                return null;                    // to many actives USBlib calls

            // A version query would disturb the device during background measurement or
            // calibration, so it is refused while either thread exists.
            if (_CyclicReading != null || TempCalibThread != null)
            {
                SetLastErr(ERROR_CODE.ERR_GETVER);
                CallLockCheck(false);
                return null;            // cyclic-temp-calib or meas threads are active...
            }

            // if communication has been initialized already
            // try getting info string
            try
            {
                // With an open connection the version comes from the live device. Otherwise a
                // temporary connection is opened and closed below.
                if (serialPort1.IsOpen || ftdiDevice1.IsOpen)
                {
                    string retVal2 = startDev(true);
                    CallLockCheck(false);
                    dumpDebFun(string.Format ("<<< CheckDeviceVersion() = {0}", retVal2 ));
                    return retVal2;
                }
            }
            catch (Exception ex)
            {
                SetLastErr(ex);
                CallLockCheck(false);
                return null;
            }

            // ------------------------------------------------  device initial version check  -----------------

            // get DeviceVersion...
            string devVersion = string.Empty;

            try
            {
                devVersion = _InitializeCommunication(portNumber, true);
            }
            catch (Exception ex)
            {
                SetLastErr(ex);
                CallLockCheck(false);
                return null;
            }

            // The temporary connection is always closed. A version is returned only if the close
            // succeeds.
            bool ok = CloseCommunicationFun(true);
            CallLockCheck(false);
            if (ok)
                return devVersion;
            return null;
        }





        /// <summary>
        /// Function gets the temperature of the external probe from its resistance; look-up temp from curve interpolation
        /// returns true if OK
        /// </summary>
        bool FindThermoresistorTemp(double rtRes)
        {
            int arrLen = _Cyclic_TempDioCurve.Length;
            double retVal;

            // The curve must have at least two points and fall in resistance. Index 0 is the
            // highest resistance and the last index is the lowest, so values outside them cannot
            // be interpolated.
            if (rtRes > _Cyclic_TempDioCurve[0].vRes ||
                rtRes < _Cyclic_TempDioCurve[arrLen - 1].vRes)
            {
                SetLastErr(ERROR_CODE.ERR_STABVAL); // retVal is out of temp sensor spec
                dumpWrite(string.Format("FindThermoresistorTemp ERR: wrong value rtRes = {0:F0}Ohm", rtRes));
                return false;
            }

            int n;
            // The curve holds falling resistance at rising temperature. The scan stops at the
            // first point whose resistance is at or below rtRes. If nothing matches, n stops at
            // the last index, and the range check above makes that the right segment.
            for (n = 0; n < arrLen - 1; n++)
            {
                if (_Cyclic_TempDioCurve[n].vRes <= rtRes)
                    break;
            }

            // Only an exact match on the first point lands here, because the range check rules out
            // anything above it.
            if (n == 0)      // == first entry
                retVal = _Cyclic_TempDioCurve[n].vTemp;
            else
            {
                double diffRes = _Cyclic_TempDioCurve[n].vRes - _Cyclic_TempDioCurve[n - 1].vRes;
                double diffTemp = _Cyclic_TempDioCurve[n].vTemp - _Cyclic_TempDioCurve[n - 1].vTemp;
                double diffVal = rtRes - _Cyclic_TempDioCurve[n - 1].vRes;

                // Linear interpolation between the two curve points that bracket rtRes. Example:
                // points (20°C, 2000 Ohm) and (30°C, 1000 Ohm), rtRes = 1500 gives diffRes =
                // -1000, diffTemp = 10, diffVal = -500, so 20 + (-500/-1000)*10 = 25°C. Both diffs
                // are negative, so the ratio stays positive.
                retVal = _Cyclic_TempDioCurve[n - 1].vTemp + diffVal / diffRes * diffTemp;
            }

            _Cyclic_TempTElemOhm = rtRes;
            _Cyclic_TempTElemCelsius = retVal;
            _Cyclic_TempCalibrated = true;

            dumpWrite(string.Format("FindThermoresistorTemp OK: rtTemp={0:F2}°C", retVal));
            return true;
        }


        /// <summary>
        /// Function wait until a given measurement is stabilized - less variation than a given value
        /// </summary>
        bool GetStabilizedValue(UDMM_MEASUREMENTS mType, double mRange, double maxDiff, ref double retVal)
		{
            return GetStabilizedValue(mType, mRange, maxDiff, ref retVal, GetStabilizedValue_STABTIME);
        }

        bool GetStabilizedValue(UDMM_MEASUREMENTS mType, double mRange, double maxDiff, ref double retVal, int stabTime)
        {
            dumpWrite(string.Format("GetStabilizedValue: mType={0} mRange={1} maxDiff={2} stabTime={3}",
                                    mType, mRange, maxDiff, stabTime));

            StartMeasurementResult rv = _StartMeasurement_(mType, mRange, true, true);
            if (rv != StartMeasurementResult.MSTAT_OK)
            {

                SetLastErr(ERROR_CODE.ERR_MESSTART);
                return false;
            }

            int ticksNow = GetTickCountNZ();
            int ticksNow_OpenLoop = ticksNow + GetStabilizedValue_STABTIME_OL;
            int ticksNow_Start = ticksNow + stabTime;
            int ticksNow_End = ticksNow_Start + GetStabilizedValue_AVRTIME;    // keep measuring 1.5s after stability given 

            double val_1 = 0.0;
            double val_2 = 0.0;
            int fBit = 0; // 0->waiting for first value; 1->waiting for a second value; 2->verifying stability (close to stability time); 3->done 

            MeasurementResult res = new MeasurementResult();

            // Tick differences are compared against zero rather than compared directly, so the
            // deadline check still works when the tick counter wraps around.
            while (ticksNow_End - (ticksNow = GetTickCountNZ()) > 0)
            {
                res = GetMeasurementFun(0, false);
                if (res.valueOK)
                {
                    if (ticksNow_Start - ticksNow > 0 && fBit < 3)   // wait stabilization time...
                    {
                        if (fBit < 2)
                            fBit++;		// skip 2 first measurements...

                        val_1 = val_2;
                        val_2 = res.Value;
                        dumpWrite("GetStabilizedValue: " + res.ValueString);    // show each measurement

                        // Stability means two consecutive valid readings differ by no more than
                        // maxDiff. Neither of them may be an overrange (VAL_OL) reading.
                        if (fBit == 2 && Math.Abs(val_2 - val_1) <= maxDiff && val_1 != VAL_OL && val_2 != VAL_OL)   // >= 2nd measurement
                        {
                            dumpWrite("GetStabilizedValue: stabilized OK");
                            fBit = 3;
                            // Once stable, the end time moves to 1.5s from now. The loop keeps
                            // reading and summing samples for the average until then.
                            ticksNow_End = ticksNow + GetStabilizedValue_AVRTIME;   // continue averaging for 1.5s...
                        }
                        else if (ticksNow - ticksNow_OpenLoop >= 0 && val_1 == VAL_OL && val_2 == VAL_OL)
                        {
                            break;      // with OL
                        }
                    }
                    else
                    {
                        if (ticksNow_End - ticksNow > 0)
                        {
                            // The stabilization window ran out without two close readings, so the
                            // loop gives up early instead of waiting out the last 1.5s.
                            if (fBit < 3)
                                break;  // exit if no stabilized value was found...
                            else
                            {   // use average from...
                                val_2 += res.Value;
                                fBit++;
                                // Running average: the sum is divided by the number of samples
                                // collected so far, which is fBit - 2.
                                dumpWrite(string.Format("GetStabilizedValue: aver val={0}", val_2 / (fBit - 2)));
                            }
                        }
                    }
                }
                else    // here if error - cannot reach stable value - return failed...
                {
                    string err;
                    lock (LastErrLock)
                    {
                        err = LastErrStr;
                    }
                    // A failed reading with no error text is only skipped and the loop keeps
                    // polling. A reading with error text stops the measurement and aborts.
                    if (err != string.Empty)
                    {
                        dumpWrite("GetStabilizedValue ERR: LastErrStr");
                        StopMeasurement_();
                        return false;
                    }
                }

                Thread.Sleep(200);
            }

            StopMeasurement_();

            // The OL result is checked before the stability counters, so an open probe returns
            // VAL_OL and true instead of an error.
            if (val_1 == VAL_OL && val_2 == VAL_OL)
            {
                dumpWrite("GetStabilizedValue OK: measured OL");
                retVal = VAL_OL;
            }
            else
            {
                if (fBit < 2)
                {
                    SetLastErr(ERROR_CODE.ERR_STABVAL);      // not enough measurement data
                    dumpWrite("GetStabilizedValue ERR: not enough val");
                    return false;
                }
                if (fBit < 3)
                {
                    SetLastErr(ERROR_CODE.ERR_STABVAL);      // not enough stabilization data
                    dumpWrite("GetStabilizedValue ERR: value not stabilized");
                    return false;
                }

                // val_2 has collected the stabilizing value plus each averaging sample, and fBit
                // has grown by one per added sample from 3. So fBit - 2 is the sample count.
                // Example: stable at 100.0, then 101.0 and 99.0 gives fBit = 5 and 300 / 3 =
                // 100.0.
                retVal = val_2 / (fBit - 2);      // return averaged value
                dumpWrite(string.Format("GetStabilizedValue OK: measured {0}", retVal));
            }

            return true;
        }


        /// <summary>
        /// DC Voltage calibration (Max Error check)
        /// On request of CalibrateTempRes()
        /// </summary>
        bool CalibrateTempDiode_0mV()
        {

            // DC Voltage calibration (Max Error check)
            double retVal = 0.0;

            dumpWrite("CalibrateTempDiode_0mV measure 0mV");   // measure 0mV
            if (!GetStabilizedValue(UDMM_MEASUREMENTS.UDMM_VDC_0mV, 0.05, Calibrate0mV_STABDIFF, ref retVal))
                return false;

            // The zero-input reading must be within ±0.020. A larger offset counts as a fault and
            // is not used as a correction.
            if (retVal < -0.020 || retVal > 0.020)
            {
                SetLastErr(ERROR_CODE.ERR_STABVAL);      // measured value out of range
                dumpWrite("CalibrateTempDiode_0mV mV ERR: wrong value measured");
                return false;
            }

            dumpWrite(string.Format("CalibrateTempDiode_0mV mV qVal changed from {0} to {1}", UdmmCfg[(int)UDMM_CFGinx.UDMMinx_VDC_50mV].cfg_qVal, -retVal));
            // The offset is applied negated to the 50 mV DC and the temperature entries, so later
            // readings subtract it.
            UdmmCfg[(int)UDMM_CFGinx.UDMMinx_VDC_50mV].cfg_qVal = -retVal;
            UdmmCfg[(int)UDMM_CFGinx.UDMMinx_TEMP].cfg_qVal = -retVal;
            return true;
        }



        /// <summary>
        /// Digital Temperature measurement calibration
        /// </summary>
        ERROR_CODE CalibrateTempRes()
        {
            dumpWrite("CalibrateTempRes()");
            ClearLastErr();
            _Cyclic_TempCalibrated = false;

            double highestRes = _Cyclic_TempDioCurve[_Cyclic_TempDioCurve.Length - 1].vRes;        // probe resistance for highest temperature
            double lowestRes = _Cyclic_TempDioCurve[0].vRes;            // probe resistance for lowest temperature
            double retVal = 0.0;

            // if cycle thread is running as a background thread => returning from here is not delaying unload/terminating application
            if (TempCalibThreadFunStop)
                return ERROR_CODE.ERR_CALTEMP;

            // DC Voltage calibration (Max Error check)
            if (_Cyclic_Temp50mVCalN > 0)         // check only if value is >0
            {
                // -1 means the check is pending. It is set to N so the check runs at once. After a
                // run the counter restarts at 0 and the check repeats every N calls.
                if (_Cyclic_Temp50mVCalCnt == -1)
                    _Cyclic_Temp50mVCalCnt = _Cyclic_Temp50mVCalN;
                else
                    _Cyclic_Temp50mVCalCnt++;

                if (_Cyclic_Temp50mVCalCnt == _Cyclic_Temp50mVCalN)
                {
                    if (!CalibrateTempDiode_0mV())
                    {
                        // After a failure the next call retries immediately instead of waiting
                        // another N cycles.
                        _Cyclic_Temp50mVCalCnt = -1;        // try new in next function cycle 
                        return ERROR_CODE.ERR_CALTEMP;
                    }
                    _Cyclic_Temp50mVCalCnt = 0;	// restart counting after measurement exec; 
                }
            }

            if (TempCalibThreadFunStop)
                return ERROR_CODE.ERR_CALTEMP;

            dumpWrite("CalibrateTempRes: DIO to charge MOS cap");
            if (_StartMeasurement_(UDMM_MEASUREMENTS.UDMM_DIO, 0, true, true) != StartMeasurementResult.MSTAT_OK)
                return ERROR_CODE.ERR_MESSTART;

            // The wait time comes from T_DIO_charge_msec, 100..5000 ms.
            Thread.Sleep(TempDIO_charge_msec);    // wait some milliseconds for LM334Z MOS capacitors to be charged

            if (TempCalibThreadFunStop)
                return ERROR_CODE.ERR_CALTEMP;
            dumpWrite("CalibrateTempRes: Measure NTC");
            int n = GetTickCountNZ();
            // The OL factor is widened only for this resistance measurement and always restored
            // before any return that depends on rc.
            FACTOR_OL = FACTOR_OL_EXT;      // avoid OL measurements 

            bool rc = GetStabilizedValue(UDMM_MEASUREMENTS.UDMM_RES, 5000, TempThResStab_Ohm, ref retVal, TempThResStab_msec);

            FACTOR_OL = FACTOR_OL_DEF;      // restore default OL...

            if (!rc)
                return ERROR_CODE.ERR_CALTEMP;

            dumpWrite(string.Format("CalibrateTempRes: NTC measuring finished after {0}ms", GetTickCountNZ() - n));

            // Above the hottest point's resistance range means below its lowest resistance, which
            // is treated as a probe error.
            if (retVal < highestRes)
            {
                dumpWrite("CalibrateTempRes mV ERR: incorrect NTC - val too low");
                return ERROR_CODE.ERR_CALTEMP;
            }

            // A resistance above the cold end is taken as no probe attached. It is reported as OL
            // but still marked calibrated and returns OK.
            if (retVal > lowestRes)
            {
                dumpWrite("CalibrateTempRes mV ERR: incorrect NTC - val too high");
                _Cyclic_TempTElemOhm = VAL_OL;
                _Cyclic_TempTElemCelsius = VAL_OL;
                _Cyclic_TempCalibrated = true;
                return ERROR_CODE.ERR_OK;
            }
            dumpWrite(string.Format("CalibrateTempRes: rtRes={0:F0}Ohm", retVal));

            if (!FindThermoresistorTemp(retVal))
                return ERROR_CODE.ERR_CALTEMP;

            return ERROR_CODE.ERR_OK;
        } // CalibrateTempRes()




        /// <summary>
        /// Function closes device communication and stops active threads in background
        /// </summary>
        public bool CloseCommunication()
        {
		    dumpDebFun(">>> CloseCommunication()");
            ClearLastErr();
            if (!CallLockCheck(true))
                return false;                   // to many actives USBlib calls
            bool retVal = CloseCommunicationFun(false);
            CallLockCheck(false);
		    dumpDebFun( string.Format("<<< CloseCommunication() = {0}", retVal ));
            return retVal;
        }


        // common communication closing routing, need to close also with exceptions...
        bool CloseCommunicationFun(bool addDumpTitle)
        {
            if (addDumpTitle)
                dumpWrite("CloseCommunicationFun");

            try
            {
                // The debug form is closed before the port so that nothing is logged to it after
                // communication ends.
                if (myFormDebUSB != null)
                {
                    myFormDebUSB.Close();
                    myFormDebUSB = null;
                }
                _CloseCommunication();
                return true;
            }
            catch (Exception ex)
            {
                SetLastErr(ex);
                return false;
            }
        }



        /// <summary>
        /// Function closes communication over the active channel
        /// </summary>
        void _CloseCommunication()
        {
            // Order matters: background calibration and measurement stop before the port closes,
            // so they do not read a closed port.
            TempCalibRun_Stop();     // stop temperature-cycle-thread if it is running (going to finish in background)
            MeasureStop(true);       // stop measurement if it is running & clear buffers; 

            if (this.serialPort1 != null && this.serialPort1.IsOpen)
            {
                // close port
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
                serialPort1.Close();
            }
            if (this.ftdiDevice1 != null && this.ftdiDevice1.IsOpen)
            {
                ftdiDevice1.Close();
            }
        }
  

        /// <summary>
        /// Function passes "calibration" factors for a given measurement.
        /// Function returns true, if value is not out of max. range, otherwise false.
        /// </summary>
        public bool SetMesCalibFactors(UDMM_MEASUREMENTS mType, double mRange, MesCalibFactors mCalFac)
        {
            dumpDebFun(">>> SetMeasurementFactor");

            ClearLastErr();
            if (!CallLockCheck(true))
                return false;                   // to many actives USBlib calls
            bool retVal = false;

            try
            {
                retVal = _SetMesCalibFactors(mType, mRange, mCalFac, true);
            }
            catch (Exception ex)
            {
                SetLastErr(ex);
                retVal = false;
            }

            CallLockCheck(false);

            dumpDebFun("<<< SetMeasurementFactor");

            return retVal;
        }               // SetMesCalibFactors



    } // class UDmmLibClass
} // namespace UDmmLib
