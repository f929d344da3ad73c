/*
 * Drives a meter over either a serial port or an FTDI USB device. Every command is five bytes
 * followed by an additive checksum byte, and every reply is checked for the expected answer code.
 * writeDevBytes and readDevBytes try the serial port first and fall back to the FTDI device. The
 * memory helpers and the measurement setup are built from these command/reply pairs. MeasureStart
 * picks an entry from UdmmCfg, sends its commands and can start a reading thread that calls
 * _CyclicRead about every 100 ms under _CyclicReadingLock; MeasureValue takes the newest value and
 * MeasureStop aborts the thread. Temperature calibration runs on its own thread and reports
 * through TempCalibLastReadout.
 */
using System;
using System.Threading;
using System.Text;
using System.IO.Ports;
using System.Globalization;
using FTD2XX_NET;

namespace UDmmLib
{
    public partial class UDmmLibClass
    {
        private void saveDevSerialAndCalDate()
        {
            // Any exception, for example from SaveFile, is caught and dropped, so this method
            // returns normally whether or not the file was written.
            try
            {
                IniFile ini = new IniFile();
                ini[DevSerialCalData_group, DevSerialCalData_serial] = sDevSerial;
                ini[DevSerialCalData_group, DevSerialCalData_caldate] = sDevCalDate;
                // One k and one q value is stored per UdmmCfg entry, so DevSerialCalData_kVal and
                // DevSerialCalData_qVal must hold at least UdmmCfg.GetLength(0) elements.
                for (int i = 0; i < UdmmCfg.GetLength(0); i++)
                {
                    String Key;
                    // Key numbers start at 1 and have two digits: index 0 gives the kVal prefix
                    // followed by "01", and index 9 gives "10".
                    Key = String.Format("{0}{1:D2}", DevSerialCalData_kValStr, i + 1);
                    // InvariantCulture always writes a '.' decimal separator, so the file reads
                    // back the same whatever the machine's locale is.
                    ini[DevSerialCalData_group, Key] = Convert.ToString(this.DevSerialCalData_kVal[i], CultureInfo.InvariantCulture);
                    Key = String.Format("{0}{1:D2}", DevSerialCalData_qValStr, i + 1);
                    ini[DevSerialCalData_group, Key] = Convert.ToString(this.DevSerialCalData_qVal[i], CultureInfo.InvariantCulture);
                }
                ini.SaveFile(DataPath + "\\" + DevSerialCalData_FileName, true);
            }
            catch { }
        }
        private bool readMemFloatValue(UInt16 addr, out double retVal)
        {
            dumpWrite(string.Format("readMemFloatValue(addr={0:X})", addr));
            retVal = Double.NaN;
            // The sum is computed as int, so the UInt16 address cannot wrap around. The four float
            // bytes must all lie below EEPROM_ADDR_MAX.
            if (addr + 4 > EEPROM_ADDR_MAX)
            {
                dumpWrite("readMemFloatValue ERR illegal address+length");
                return false;
            }
            // The address goes out low byte first. For example, 0x0123 gives addr1 = 0x23 and
            // addr2 = 0x01.
            byte addr1 = (byte)(addr & 0xff);
            byte addr2 = (byte)((addr >> 8) & 0xff);
            if (!writeDevCmd(CMD_GET_DEVICE_MEM, 0, addr1, addr2, 0))
            {
                dumpWrite("readMemFloatValue err WR");
                return false;
            }
            // Byte 0 of the reply is the answer code checked by readDevCmd. Bytes 1 to 4 hold the
            // float.
            byte[] buf = new byte[5];
            if (!readDevCmd(buf, CMD_GET_DEVICE_MEM))
            {
                dumpWrite("readMemFloatValue err RD");
                return false;
            }
            // The four reply bytes are read as a single-precision float in the byte order
            // BitConverter uses on this machine, then widened to double. On any failure retVal
            // stays NaN.
            retVal = BitConverter.ToSingle(buf, 1);
            dumpWrite(string.Format("readMemFloatValue = {0}", retVal));
            return true;
        }
        private bool writeMemFloatValue(UInt16 addr, float setVal)
        {
            dumpWrite(string.Format("writeMemFloatValue(addr={0:X}, val={1})", addr, setVal));
            if (addr + 4 > EEPROM_ADDR_MAX)
            {
                dumpWrite("writeMemFloatValue ERR illegal address+length");
                return false;
            }
            // Each of the four float bytes is sent as its own write command. Each one must be
            // acknowledged before the next is sent, and the address goes up by one each time.
            byte[] setValArray = BitConverter.GetBytes(setVal);
            int i = 0;
            while (i < 4)
            {
                byte addr1 = (byte)(addr & 0xff);
                byte addr2 = (byte)((addr >> 8) & 0xff);
                if (!writeDevCmd(CMD_WR_DEVICE_MEM, 0,
                    addr1, addr2, setValArray[i]))
                {
                    dumpWrite("writeMemFloatValue err WR");
                    // If the write fails here, the earlier bytes have already been sent and
                    // acknowledged, and they are not rolled back.
                    return false;
                }
                byte[] buf = new byte[5];
                if (!readDevCmd(buf, CMD_WR_DEVICE_MEM))
                {
                    dumpWrite("writeMemFloatValue err RD");
                    return false;
                }
                i++;
                addr++;
            }
            dumpWrite("writeMemFloatValue OK");
            return true;
        }
        private bool writeMemBytes(UInt16 addr, byte[] bBuf)
        {
            dumpWrite(string.Format("writeMemBytes(addr={0:X}, bBuf[{1}])", addr, bBuf.Length));
            // An empty buffer is rejected, and so is one whose last byte would reach
            // EEPROM_ADDR_MAX. The bound is the same one the float helpers use.
            if (bBuf.Length < 1 || (addr + bBuf.Length) > EEPROM_ADDR_MAX)
            {
                dumpWrite("writeMemBytes ERR illegal address+length");
                return false;
            }
            int i = 0;
            // Works the same way as writeMemFloatValue, but for any number of bytes: one
            // acknowledged write command per byte, with the address rising by one each time.
            while (i < bBuf.Length)
            {
                byte addr1 = (byte)(addr & 0xff);
                byte addr2 = (byte)((addr >> 8) & 0xff);
                if (!writeDevCmd(CMD_WR_DEVICE_MEM, 0, addr1, addr2, bBuf[i]))
                {
                    dumpWrite("writeMemBytes err WR");
                    return false;
                }
                byte[] buf = new byte[5];
                if (!readDevCmd(buf, CMD_WR_DEVICE_MEM))
                {
                    dumpWrite("writeMemBytes err RD");
                    return false;
                }
                i++;
                addr++;
            }
            dumpWrite("writeMemBytes OK");
            return true;
        }

        /// <summary>
        /// Packs the command byte and its four parameters into the five-byte frame that the array
        /// overload adds a checksum to.
        /// </summary>
        private bool writeDevCmd(byte cmd, byte par1, byte par2, byte par3, byte par4)
        {
            byte[] buf = new byte[5];
            buf[0] = cmd;
            buf[1] = par1;
            buf[2] = par2;
            buf[3] = par3;
            buf[4] = par4;
            return writeDevCmd(buf);
        }
        private bool writeDevCmd(byte[] buf)
        {
            // Only the first five bytes of buf are used, so callers such as InitMeasurementData
            // must pass arrays of at least that length.
            byte[] bufChk = new byte[6];
            System.Buffer.BlockCopy(buf, 0, bufChk, 0, 5);
            bufChk[5] = 0;
            // The checksum is the byte sum of the five frame bytes, kept to 8 bits by byte
            // overflow. For example, 0x10 0x01 0x02 0x03 0x04 gives 0x1A, and 0x80 + 0x80 adds up
            // to 0x00.
            for (int i = 0; i < 5; i++)
            {
                bufChk[5] += bufChk[i];
            }
            return writeDevBytes(bufChk, 6);
        }
        private bool readDevCHK(byte[] buf)
        {
            byte[] bufChk = new byte[6];
            if (!readDevBytes(bufChk, 6))
            {
                return false;
            }
            // The five payload bytes are copied before the checksum is checked, so buf gets the
            // received data even when the result is false.
            System.Buffer.BlockCopy(bufChk, 0, buf, 0, 5);
            // Each payload byte is taken away from the received checksum. The result is 0 only
            // when the checksum equals the 8-bit sum that writeDevCmd computes.
            for (int i = 0; i < 5; i++)
            {
                bufChk[5] -= bufChk[i];
            }
            return bufChk[5] == 0;
        }
        private bool readDevCmd(byte[] buf, int cmd)
        {
            // A reply counts as valid only when its checksum matches and its first byte is the
            // sent command code plus CMD_ANSWER_OK.
            if (!readDevCHK(buf) || buf[0] != cmd + CMD_ANSWER_OK)
                return false;
            return true;
        }

        private bool writeDevBytes(byte[] buf, int len)
        {
            String msg;
            // Both transport objects must exist even though only one is used. Without them an
            // InvalidOperationException is thrown instead of returning false.
            if (serialPort1 == null || ftdiDevice1 == null)
            {
                msg = SetLastErr(ERROR_CODE.ERR_INTERNAL);
                throw new System.InvalidOperationException(msg);
            }
            msg = "WR:";
            for (int i = 0; i < len; i++)
                msg += string.Format(" {0:X}", buf[i]);
            dumpWrite(msg);
            // The serial port is preferred when it is open. Leftover input is dropped first so the
            // next read sees only the reply to this frame. Serial exceptions are passed to the
            // caller.
            if (serialPort1.IsOpen)
            {
                serialPort1.DiscardInBuffer();
                serialPort1.Write(buf, 0, len);
            }
            else if (ftdiDevice1.IsOpen)
            {
                // Outside initialisation a failed USB write is retried once after closing and
                // reopening the device. During initialisation only one attempt is made, so this
                // method never calls InitializeCommunicationUSB again from inside it.
                if (!inInitializeCommunication)
                {
                    int iRetry;
                    for (iRetry = 0; iRetry < 2; iRetry++)
                    {
                        // This block runs only on the second pass. If the reopen returns
                        // String.Empty or throws, the write is skipped and the loop ends with
                        // iRetry = 2, which counts as failure.
                        if (iRetry > 0)
                        {
                            dumpWrite("writeDevBytes err - REOPEN");
                            try { ftdiDevice1.Close(); }
                            catch { }
                            Thread.Sleep(_CyclicTime_autorange);
                            try
                            {
                                // Open the port after failure.
                                if (InitializeCommunicationUSB(true, true, false) == String.Empty)
                                    continue;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        // Stale USB input is drained before every write so that the following read
                        // starts at this command's reply.
                        discardInBufferUSB();
                        UInt32 numBytesWritten = 0;
                        FTDI.FT_STATUS ftStatus = ftdiDevice1.Write(buf, len, ref numBytesWritten);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            dumpWrite("writeDevBytes.Write err ftStatus=" + ftStatus);
                            SetLastErr(ERROR_CODE.ERR_USBWR);
                            continue;
                        }
                        // A short write counts as a failure, just like a bad status, and leads to
                        // the retry.
                        if (numBytesWritten != len)
                        {
                            dumpWrite(string.Format("writeDevBytes.Write err numBytesWritten({0}) != len({1})", numBytesWritten, len));
                            SetLastErr(ERROR_CODE.ERR_USBWR);
                            continue;
                        }
                        break;
                    }
                    // iRetry reaches 2 only when both passes ended in continue. A break on success
                    // leaves it at 0 or 1.
                    if (iRetry > 1)
                    {
                        SetLastErr(ERROR_CODE.ERR_USBWR);
                        // The device is left closed after two failed attempts.
                        try { ftdiDevice1.Close(); }
                        catch { }
                        return false;
                    }
                }
                else
                {
                    discardInBufferUSB();
                    UInt32 numBytesWritten = 0;
                    FTDI.FT_STATUS ftStatus = ftdiDevice1.Write(buf, len, ref numBytesWritten);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        dumpWrite("writeDevBytes.Write err ftStatus=" + ftStatus);
                        SetLastErr(ERROR_CODE.ERR_USBWR);
                        return false;
                    }
                    if (numBytesWritten != len)
                    {
                        dumpWrite(string.Format("writeDevBytes.Write err numBytesWritten({0}) != len({1})", numBytesWritten, len));
                        SetLastErr(ERROR_CODE.ERR_USBWR);
                        return false;
                    }
                }
            }
            else
            {
                msg = SetLastErr(ERROR_CODE.ERR_NOINIT);
                throw new System.InvalidOperationException(msg);
            }
            // Any earlier error is cleared once a frame has been sent successfully, including a
            // failed first attempt that the retry recovered from.
            ClearLastErr();
            return true;
        }

        private void discardInBufferUSB()
        {
            UInt32 nRead = 0;
            UInt32 numBytesAvailable = 0;
            FTDI.FT_STATUS ftStatus;
            Byte[] rdBuf = new Byte[100];
            // Draining stops once this deadline of lastMTypeValidTime_Delay_DEF ms is reached, so
            // a device that keeps sending cannot hold the caller forever.
            int iEnd = GetTickCountNZ() + UDmmLibClass.lastMTypeValidTime_Delay_DEF;
            while ((iEnd - GetTickCountNZ()) > 0)
            {
                ftStatus = ftdiDevice1.GetRxBytesAvailable(ref numBytesAvailable);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    dumpWrite(string.Format("discardInBufferUSB.GetRxBytesAvailable ERR ftStatus={0}", ftStatus));
                    break;
                }
                // Leaves the loop as soon as the receive queue is empty. Usually that happens at
                // once, and nothing is read.
                if (numBytesAvailable <= 0)
                    break;
                dumpWrite("discardInBufferUSB n=" + numBytesAvailable);
                uint nReadMax = numBytesAvailable;
                // Reads at most 100 bytes per pass. A larger backlog is cleared over several
                // passes until the queue is empty or the deadline passes.
                if (nReadMax > rdBuf.Length)
                    nReadMax = (uint)rdBuf.Length;
                ftStatus = ftdiDevice1.Read(rdBuf, nReadMax, ref nRead);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    dumpWrite(string.Format("discardInBufferUSB.Read ERR ftStatus={0}", ftStatus));
                    break;
                }
                if (nRead > 0)
                {
                    // Discarded bytes are logged in hex with the prefix "PU" and their count.
                    String msg = "PU(" + nRead + "):";
                    for (int i = 0; i < nRead; i++)
                        msg += string.Format(" {0:X}", rdBuf[i]);
                    dumpWrite(msg);
                }
            }
        }

        private bool readDevBytes(byte[] buf, int len)
        {
            String msg;
            if (serialPort1 == null || ftdiDevice1 == null)
            {
                msg = SetLastErr(ERROR_CODE.ERR_INTERNAL);
                throw new System.InvalidOperationException(msg);
            }
            FTDI.FT_STATUS ftStatus;
            UInt32 numBytesRead = 0;
            UInt32 numBytesAvailable = 0;
            int n = 0;
            // 1500 ms is the total budget for collecting all len bytes, whichever transport is
            // used.
            int iEnd = GetTickCountNZ() + 1500;
            while (n < len && (iEnd - GetTickCountNZ()) > 0)
            {
                int i = 0;
                if (serialPort1.IsOpen)
                {
                    try
                    {
                        // The first serial read may wait the full 1500 ms for the reply to begin.
                        // Later reads of the same frame wait only _CyclicTime_autorange. A timeout
                        // stops collecting, and the method then returns false unless the frame is
                        // already complete.
                        if (n == 0) serialPort1.ReadTimeout = 1500;
                        else serialPort1.ReadTimeout = _CyclicTime_autorange;
                        i = serialPort1.Read(buf, n, len - n);
                    }
                    catch (TimeoutException)
                    {
                        break;
                    }
                }
                else if (ftdiDevice1.IsOpen)
                {
                    ftStatus = ftdiDevice1.GetRxBytesAvailable(ref numBytesAvailable);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        dumpWrite(string.Format("readDevBytes.GetRxBytesAvailable ERR ftStatus={0}", ftStatus));
                        break;
                    }
                    // The device queue is never read past the frame, so bytes from a later reply
                    // stay queued.
                    if (numBytesAvailable > (len - n))
                        numBytesAvailable = (uint)(len - n);
                    if (numBytesAvailable > 0)
                    {
                        Byte[] readBuffer = new Byte[numBytesAvailable];
                        ftStatus = ftdiDevice1.Read(readBuffer, numBytesAvailable, ref numBytesRead);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            dumpWrite(string.Format("readDevBytes.Read ERR ftStatus={0}", ftStatus));
                            break;
                        }
                        // A short read is logged and counts as zero bytes for this pass. The data
                        // that arrived is not copied into buf.
                        if (numBytesRead != numBytesAvailable)
                        {
                            dumpWrite(string.Format("readDevBytes.Read err numBytesRead({0}) != numBytesAvailable({1})", numBytesRead, numBytesAvailable));
                            i = 0;
                        }
                        else
                        {
                            i = (int)numBytesRead;
                            if (i > numBytesAvailable)
                                i = (int)numBytesAvailable;
                            Buffer.BlockCopy(readBuffer, 0, buf, n, i);
                        }
                    }
                }
                else
                {
                    msg = SetLastErr(ERROR_CODE.ERR_NOINIT);
                    throw new System.InvalidOperationException(msg);
                }
                n += i;
                // Between partial reads the loop waits 50 ms so that more bytes can arrive.
                if (n < len)
                    Thread.Sleep(50);
            }
            msg = "RD:";
            for (int i = 0; i < n; i++)
                msg += string.Format(" {0:X}", buf[i]);
            dumpWrite(msg);
            // True only when exactly len bytes arrived before the deadline, a timeout or an FTDI
            // error.
            return n == len;
        }

        private bool InitMeasurementData(int mInx, bool autoRange)
        {
            _CyclicCFG = UdmmCfg[mInx];
            // Autoranging is turned on only when the caller asked for it and this configuration
            // allows a step to the next range.
            _CyclicAutorange = (autoRange && _CyclicCFG.cfg_isAutoNext);
            _CyclicTimeValOL = 0;
            _CyclicTimeValMIN = 0;
            // The cyclic temperature tracking starts again from "no value" and "over range" for
            // the new measurement.
            _CyclicTempValueOK = VAL_NONE;
            _CyclicTempValuePrev = VAL_OL;
            _CyclicTempTimeOK = 0;
            _CyclicTempTimeOL = 0;
            dumpWrite(string.Format("InitMeasurementData(mInx={0}, autoRange={1})", (UDMM_CFGinx)mInx, autoRange));
            // Each configuration command is sent in order, and each must be acknowledged with its
            // own command code plus CMD_ANSWER_OK before the next is sent. A write failure keeps
            // the error set by writeDevBytes, while a bad reply sets ERR_MESSTART.
            for (int i = 0; i < _CyclicCFG.cfg_cmd.GetLength(0); i++)
            {
                if (!writeDevCmd(_CyclicCFG.cfg_cmd[i]))
                {
                    return false;
                }
                byte[] buf = new byte[5];
                if (!readDevCmd(buf, _CyclicCFG.cfg_cmd[i][0]))
                {
                    SetLastErr(ERROR_CODE.ERR_MESSTART);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Groups modes that share a hardware setup. Voltages below 0.5 give 1 and the others give
        /// 2, currents give 3, frequency below 5 MHz gives 4 and above it 5, and every other type
        /// gives 6. For example, going from a VDC range of 0.05 to one of 5 changes 1 to 2 and
        /// causes the settling delay in MeasureStart.
        /// </summary>
        private int GetModeHash(UDMM_MEASUREMENTS mType, double mRange)
        {
            if (mType == UDMM_MEASUREMENTS.UDMM_VAC || mType == UDMM_MEASUREMENTS.UDMM_VDC || mType == UDMM_MEASUREMENTS.UDMM_VAD)
            {
                if (mRange < 0.5)
                    return 1;
                return 2;
            }
            if (mType == UDMM_MEASUREMENTS.UDMM_IAD || mType == UDMM_MEASUREMENTS.UDMM_IDC)
                return 3;
            if (mType == UDMM_MEASUREMENTS.UDMM_FREQ)
            {
                if (mRange < 5000000.0)
                    return 4;
                return 5;
            }
            return 6;
        }

        private bool MeasureStart(UDMM_MEASUREMENTS mType, double mRange, bool startReading)
        {
            // Search configuration
            _Cyclic_regINTRG = 0;
            // Trigger state from the previous measurement is cleared before the new configuration
            // is chosen.
            _Cyclic_cntTriggered = false;
            _Cyclic_cntTriggeredTime = 0;

            for (_CyclicCFGinx = 0; _CyclicCFGinx < UdmmCfg.GetLength(0); _CyclicCFGinx++)
            {
                // The 300 uA ranges can only be chosen when SpecDeviceON is set.
                if ((_CyclicCFGinx == (int)UDMM_CFGinx.UDMMinx_IDC_300uA || _CyclicCFGinx == (int)UDMM_CFGinx.UDMMinx_IAD_300uA) && SpecDeviceON == false)
                    continue;
                // The search takes the first UdmmCfg entry in table order that fits, so the table
                // order decides which range is chosen.
                double mRangeSup = UdmmCfg[_CyclicCFGinx].cfg_mRange;
                bool auto = UdmmCfg[_CyclicCFGinx].cfg_isAutoPrev || UdmmCfg[_CyclicCFGinx].cfg_isAutoNext;
                // An entry fits if it has the requested type and either has only one range, or
                // autoranging was asked for (mRange 0) and the entry takes part in it, or its
                // range covers the request within 1%. For example, an entry with cfg_mRange 3
                // accepts requests up to 3.03.
                if (UdmmCfg[_CyclicCFGinx].cfg_mType == mType &&
                    (UdmmCfg[_CyclicCFGinx].cfg_isSingleRange
                    || (mRange == 0 && auto) || (mRange > 0 && mRangeSup * 1.01 >= mRange)))
                    break;
            }
            // When no entry fits, an InvalidOperationException with ERR_ILLMESSEL is thrown
            // instead of returning false.
            if (_CyclicCFGinx >= UdmmCfg.GetLength(0))
            {
                String msg = SetLastErr(ERROR_CODE.ERR_ILLMESSEL);
                throw new System.InvalidOperationException(msg);
            }

            if (!InitMeasurementData(_CyclicCFGinx, mRange == 0))
                return false;
            // The device gets a delay of _CyclicTime_autorange to settle only when the mode group
            // changes. A range change inside the same group skips it.
            if (GetModeHash(_CyclicCFG.cfg_mType, _CyclicCFG.cfg_mRange) != GetModeHash(lastMType, lastMRange))
            {
                dumpWrite("Delay2 in changing mode...");
                System.Threading.Thread.Sleep(UDmmLibClass._CyclicTime_autorange);
            }
            // Clears any value left from the previous measurement so that MeasureValue cannot
            // return it for the new one.
            _CyclicValueStr = string.Empty;
            _CyclicValueVal = 0;
            if (startReading)
            {
                _CyclicReading = new Thread(_CyclicReadingFun);
                _CyclicReading.Start();
            }
            lastMType = mType;
            lastMRange = _CyclicCFG.cfg_mRange;
            // Zero makes the next MeasureStop record a new end for the validity window.
            lastMTypeValidTime = 0;
            return true;
        }

        private void MeasureStop()
        {
            MeasureStop(false);
        }

        private void MeasureStop(bool resetMeter)
        {
            // stops Reading thread
            if (_CyclicReading != null)
            {
                // Taking the lock before aborting means the abort cannot happen while the thread
                // holds the lock inside _CyclicRead. It can only land between reads.
                lock (_CyclicReadingLock)
                {
                    _CyclicReading.Abort();
                    _CyclicReading = null;
                }
            }
            // Records the end of the validity window only once per measurement. A delay of -1
            // marks it as expired at once, so the input voltage is checked at every start.
            if (lastMTypeValidTime == 0)
            {
                if (lastMTypeValidTime_Delay == -1)
                    lastMTypeValidTime = -1;
                else lastMTypeValidTime = GetTickCountNZ() + lastMTypeValidTime_Delay;
            }
            if (resetMeter)
            {
                try
                {
                    // && binds more tightly than ||. So the meter is reset to VDC with autorange
                    // only after the 0.05 VDC range or after a type not listed here.
                    bool skipReset = lastMType == UDMM_MEASUREMENTS.UDMM_NONE
                                     || lastMType == UDMM_MEASUREMENTS.UDMM_VDC && lastMRange != 0.05
                                     || lastMType == UDMM_MEASUREMENTS.UDMM_VAC
                                     || lastMType == UDMM_MEASUREMENTS.UDMM_VAD
                                     || lastMType == UDMM_MEASUREMENTS.UDMM_FREQ;
                    if (!skipReset)
                    {
                        dumpWrite("Reset to VDC");
                        // The reset is sent without starting the reading thread. Any exception it
                        // throws is dropped, so a failed reset does not stop the stop sequence.
                        MeasureStart(UDMM_MEASUREMENTS.UDMM_VDC, 0, false);
                    }
                }
                catch { }
                // Forgetting the last mode afterwards makes the next MeasureStart compare against
                // UDMM_NONE, which falls in mode group 6.
                lastMType = UDMM_MEASUREMENTS.UDMM_NONE;
                lastMRange = 0;
                lastMTypeValidTime = 0;
            }
            // Held values and temperature probe readings are cleared so that nothing from the
            // stopped measurement is shown as a copy later.
            LastValueRes.Reset();
            _Cyclic_TempProbeVolt = VAL_OL;
            _Cyclic_TempProbeCelsius = VAL_OL;
        }

        private MeasurementResult MeasureValue()
        {
            MeasurementResult retRes = new MeasurementResult();
            // The newest value is taken and cleared under the reading lock. Each value read by the
            // thread is therefore returned once as new, and later calls fall back to the held
            // copy.
            lock (_CyclicReadingLock)
            {
                retRes.ValueString = _CyclicValueStr;
                _CyclicValueStr = String.Empty;
                retRes.Value = _CyclicValueVal;
                _CyclicValueVal = 0;
                retRes.Precision = _CyclicCFG.cfg_decimals;
                retRes.Range = _CyclicCFG.cfg_mRange;
                // The range is shown in display units as cfg_mRange divided by cfg_factor,
                // formatted with G, followed by the unit.
                retRes.RangeString = String.Format("{0:G} ", _CyclicCFG.cfg_mRange / _CyclicCFG.cfg_factor) + _CyclicCFG.cfg_unit;
                retRes.TempIntCelsius = _Cyclic_TempIntCelsius;
                retRes.TempTElemCelsius = _Cyclic_TempTElemCelsius;
                retRes.TempTElemOhm = _Cyclic_TempTElemOhm;
                retRes.TempProbeVolts = _Cyclic_TempProbeVolt;
                retRes.TempProbeCelsius = _Cyclic_TempProbeCelsius;
            }
            retRes.valueOK = (retRes.ValueString != String.Empty);
            if (retRes.valueOK)
            {
                dumpWrite("Val= " + retRes.ValueString + string.Format(" ({0:G})", retRes.Value), true, true);
                dumpWrite("Rng= " + retRes.RangeString + string.Format(" ({0:G}) prec={1}", retRes.Range, retRes.Precision), true, true);
                int time;
                // How long a new value is held: frequency and capacitance readings are kept for
                // lastMTypeValidTime_Delay_DEF ms, and all others for _CyclicTime_autorange ms.
                if (lastMType == UDMM_MEASUREMENTS.UDMM_FREQ || lastMType == UDMM_MEASUREMENTS.UDMM_CAP)
                    time = lastMTypeValidTime_Delay_DEF;
                else time = _CyclicTime_autorange;
                LastValueEnd = GetTickCountNZ() + time;
                LastValueRes.Copy(retRes);
            }
            else
            {
                // While the hold window is open, a call that gets no new value returns the last
                // good result marked IsCopied. After the window closes it returns a result with
                // valueOK false.
                if (LastValueRes.valueOK && ((LastValueEnd - GetTickCountNZ()) > 0))
                {	// no value, copy
                    dumpWrite("Val= COPY", true, true);
                    retRes.Copy(LastValueRes);
                    retRes.IsCopied = true;
                }
                else
                {	// no value, nothing
                    dumpWrite("Val= NOVAL", true, true);
                }
            }
            return retRes;
        }

        // define cyclic reading thread function
        private void _CyclicReadingFun()
        {
            // The loop never ends by itself. MeasureStop is the only thing that ends it, through
            // Thread.Abort.
            while (true)
            {
                int iStart = GetTickCountNZ();
                lock (_CyclicReadingLock)
                {
                    // When a read fails, the extra 100 ms sleep happens while the lock is still
                    // held, so MeasureValue and MeasureStop wait through it too.
                    if (!_CyclicRead())
                    {
                        Thread.Sleep(100);
                    }
                }
                // Aims for one pass every 100 ms, with the wait kept between 50 and 100 ms. For
                // example, a 30 ms read gives a 70 ms wait, and an 80 ms read, or a failed read
                // with its extra 100 ms, gives 50 ms.
                int iWait = 100 - (GetTickCountNZ() - iStart);
                if (iWait > 100)
                    iWait = 100;
                else if (iWait < 50)
                    iWait = 50;
                Thread.Sleep(iWait);
            }
        }
        // Set Calibration Status for Cyclic Read
        private MeasurementResult TempCalibRun_Check()
        {
            // A null return means no calibration thread is running. Callers then use the normal
            // measurement path.
            if (TempCalibThread == null)
                return null;
            lock (TempCalibLastReadoutLock)
            {
                // Until the calibration thread has posted a result, a "CAL" placeholder holding
                // VAL_NONE is stored and returned. This is the shared object itself, not a copy.
                if (!TempCalibLastReadout.valueOK)
                {
                    TempCalibLastReadout.Reset();
                    TempCalibLastReadout.valueOK = true;
                    TempCalibLastReadout.Value = VAL_NONE;
                    TempCalibLastReadout.ValueString = "CAL " + _CyclicCFG.cfg_unit;
                    return TempCalibLastReadout;
                }
                MeasurementResult retRes = new MeasurementResult();
                retRes.Copy(TempCalibLastReadout);
                // Results from the thread are copied. Those without "CAL" in their text get a "cal
                // " prefix, so "OL °C" becomes "cal OL °C" while "CAL-ERR" stays as it is.
                if (retRes.ValueString.IndexOf("CAL") < 0)
                    retRes.ValueString = "cal " + retRes.ValueString;
                return retRes;
            }
        }
        private MeasurementResult TempCalibRun_Start()
        {
            // Only one calibration thread may run. A second start sets ERR_CALRUN and returns
            // null.
            if (TempCalibThread != null)
            {
                SetLastErr(ERROR_CODE.ERR_CALRUN);
                return null;
            }
            try
            {
                TempCalibThreadFunStop = false;
                TempCalibThread = new Thread(TempCalibThreadFun);
                TempCalibThread.Start();
            }
            catch (Exception e)
            {
                SetLastErr(e);
                return null;
            }
            // Returns whatever the readout shows at this moment, which is normally the "CAL"
            // placeholder.
            return TempCalibRun_Check();
        }
        private void TempCalibRun_Stop()
        {
            if (TempCalibThread == null)
                return;
            // Asks the thread to stop and then polls every 200 ms for up to 10 s. The thread sets
            // TempCalibThread to null itself at either exit label.
            TempCalibThreadFunStop = true;
            int iENDloop = GetTickCountNZ() + 10000;
            while ((iENDloop - GetTickCountNZ()) > 0)
            {
                if (TempCalibThread == null)
                    break;
                Thread.Sleep(200);
            }
            // If the thread has not finished within 10 s, it is aborted and marked as gone.
            if (TempCalibThread != null)
            {	// abort Calibration
                TempCalibThread.Abort();
                TempCalibThread = null;
            }
        }
        private void TempCalibThreadFun()
        {
            try
            {
                // The held value and the temperature tracking state are copied so that they can be
                // put back after calibration has restarted the measurement.
                MeasurementResult saveMRes = new MeasurementResult();
                saveMRes.Copy(LastValueRes);
                double saveTempProbeVolt = _Cyclic_TempProbeVolt;
                double saveTempProbeCelsius = _Cyclic_TempProbeCelsius;
                double saveTempValueOK = _CyclicTempValueOK;
                double saveTempValuePrev = _CyclicTempValuePrev;

                // calibrate TEMP
                StopMeasurement_();
                // The stop flag is checked between steps, and wherever it is set the thread leaves
                // through ExitBreak with an error readout.
                if (TempCalibThreadFunStop) goto ExitBreak;
                ERROR_CODE retCal = CalibrateTempRes();
                // ERR_CALTEMP still restarts the TEMP measurement, but then ends with an error
                // readout.
                if (retCal == ERROR_CODE.ERR_OK || retCal == ERROR_CODE.ERR_CALTEMP)
                {
                    // start measurements
                    if (TempCalibThreadFunStop) goto ExitBreak;
                    if (_StartMeasurement_(UDMM_MEASUREMENTS.UDMM_TEMP, 0, true, true) != StartMeasurementResult.MSTAT_OK)
                    {
                        SetLastErr(ERROR_CODE.ERR_MESSTART);
                        goto ExitBreak;
                    }
                    if (TempCalibThreadFunStop) goto ExitBreak;

                    if (retCal == ERROR_CODE.ERR_CALTEMP)
                    {
                        // The calibration time is set 10 hours in the past, the same value
                        // ResetTemperatureCalib uses.
                        _Cyclic_TempCalibTime = DateTime.Now.AddHours(-10);
                        SetLastErr(retCal);
                        goto ExitBreak;
                    }
                    // If calibration succeeded but the thermoelement reads over range, the readout
                    // shows "OL" and the calibration time is set back as well.
                    if (retCal == ERROR_CODE.ERR_OK && _Cyclic_TempTElemCelsius == VAL_OL)
                    {	// 'OL'
                        lock (TempCalibLastReadoutLock)
                        {
                            TempCalibLastReadout.Reset();
                            TempCalibLastReadout.valueOK = true;
                            TempCalibLastReadout.Value = VAL_OL;
                            TempCalibLastReadout.ValueString = "OL " + _CyclicCFG.cfg_unit;
                        }
                        _Cyclic_TempCalibTime = DateTime.Now.AddHours(-10);
                    }
                    else _Cyclic_TempCalibTime = DateTime.Now;	// ok
                    // Puts back the values saved before calibration, so the display goes on from
                    // the previous reading rather than from the over-range state
                    // InitMeasurementData set.
                    LastValueRes.Copy(saveMRes);	// restore variables
                    _Cyclic_TempProbeVolt = saveTempProbeVolt;
                    _Cyclic_TempProbeCelsius = saveTempProbeCelsius;
                    _CyclicTempValueOK = saveTempValueOK;
                    _CyclicTempValuePrev = saveTempValuePrev;
                    _CyclicTempTimeOK = GetTickCountNZ();
                    // wait for temperature stabilized
                    if (TempCalibThreadFunStop) goto ExitBreak;
                    Thread.Sleep(_Cyclic_TempAfterCalibDelayT * DumpFileBuffMax);
                    if (TempCalibThreadFunStop) goto ExitBreak;
                    MeasurementResult retRes = new MeasurementResult();
                    int iENDloop = GetTickCountNZ() + TempProbeStab_msec;
                    double mV = 0, mVPrev = 0;
                    int okCount = 0;
                    while ((iENDloop - GetTickCountNZ()) > 0 && !TempCalibThreadFunStop)
                    {
                        // Polls a measurement every 200 ms until TempProbeStab_msec runs out or a
                        // stop is requested.
                        retRes = GetMeasurementFun(0, false);
                        if (retRes.valueOK)
                        {
                            // okCount stops at 2, so from the second valid reading on, each new
                            // reading is compared with the one before it.
                            if (okCount < 2)
                                okCount++;
                            mVPrev = mV;
                            mV = retRes.TempProbeVolts;
                            dumpWrite(string.Format("Stabilize after CalibrateTempDiode: tempProbe={0}mV / {1}°C t-Value={3:F2}°C", (mV == VAL_OL ? "---" : String.Format("{0:F3}", mV * 1000)), (retRes.TempProbeCelsius == VAL_OL ? "---" : String.Format("{0:F2}", retRes.TempProbeCelsius)), retRes.TempProbeCelsius, retRes.Value));
                            // The probe counts as settled when two successive valid readings,
                            // neither of them over range, differ by no more than TempProbeStab_mV.
                            if (okCount == 2 && Math.Abs(mV - mVPrev) <= TempProbeStab_mV && mVPrev != VAL_OL && mV != VAL_OL)
                            {
                                dumpWrite("Stabilize after CalibrateTempDiode OK");
                                okCount = 3;
                                break;
                            }
                        }
                        else
                        {
                            String sErr;
                            lock (LastErrLock)
                                sErr = LastErrStr;
                            // An invalid reading with an error set ends the wait with a "CAL-ERR"
                            // readout. An invalid reading with no error just waits for the next
                            // poll.
                            if (sErr != String.Empty)
                            {
                                dumpWrite("Stabilize after CalibrateTempDiode ERR: LastErrStr");
                                SetTempCalibLastReadoutERR();
                                break;
                            }
                        }
                        if (TempCalibThreadFunStop)
                            break;
                        Thread.Sleep(200);
                    }
                    if (TempCalibThreadFunStop) goto ExitBreak;
                    // A wait that ends on time, on stability or on an error all reach EndThread.
                    // Only a timeout or stability leaves the last readout as it was.
                    goto EndThread;
                }
                else
                {	// Error
                    // Any other calibration result stops the measurement, records the error and
                    // then reaches ExitBreak after the try block.
                    StopMeasurement_();
                    SetLastErr(retCal);
                }
            }
            catch (Exception e)
            {
                // An exception records the error and shows "CAL-ERR", then leaves through
                // EndThread so the readout is not set a second time.
                SetLastErr(e);
                SetTempCalibLastReadoutERR();
                goto EndThread;
            }
            goto ExitBreak;
        EndThread:
            TempCalibThread = null;
            return;
        // Every early exit shows the "CAL-ERR" readout before the thread marks itself as finished.
        ExitBreak:
            SetTempCalibLastReadoutERR();
            TempCalibThread = null;
        }
        private void SetTempCalibLastReadoutERR()
        {
            lock (TempCalibLastReadoutLock)
            {
                TempCalibLastReadout.Reset();
                // valueOK is set to true so that TempCalibRun_Check returns this error text
                // instead of the "CAL" placeholder.
                TempCalibLastReadout.valueOK = true;
                TempCalibLastReadout.Value = VAL_NONE;
                TempCalibLastReadout.ValueString = "CAL-ERR " + _CyclicCFG.cfg_unit;
            }
        }
        private void ResetTemperatureCalib()
        {
            _Cyclic_TempIntVolt = 0;
            _Cyclic_TempIntCelsius = VAL_OL;
            _Cyclic_TempTElemCelsius = VAL_OL;
            _Cyclic_TempTElemOhm = VAL_OL;
            // Setting the calibration time 10 hours back is also the value used when calibration
            // fails or reads over range.
            _Cyclic_TempCalibTime = DateTime.Now.AddHours(-10);
            _Cyclic_Temp50mVCalCnt = -1;
            _Cyclic_TempIntAverageN = 0;
            _Cyclic_TempCalibrated = false;
        }

        private bool _Cyclic_Send(byte[] TxBuf)
        {
            try
            {
                // Sends one framed command and stores its reply in _Cyclic_iBuf, the buffer the
                // getters below decode. Exceptions from the transport, such as
                // InvalidOperationException, become a false result with the error recorded.
                if (!writeDevCmd(TxBuf))
                {
                    return false;
                }
                if (!readDevCmd(_Cyclic_iBuf, TxBuf[0]))
                {
                    SetLastErr(ERROR_CODE.ERR_DEVREAD);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                SetLastErr(e);
                return false;
            }
        }
        private UInt16 _Cyclic_GetWordData(int inx)
        {
            // Reads two bytes, low byte first. For example, 0x34 at inx and 0x12 at inx+1 give
            // 0x1234.
            return (UInt16)(_Cyclic_iBuf[inx + 1] * 256 + _Cyclic_iBuf[inx]);
        }
        private UInt32 _Cyclic_GetDWordData(int inx)
        {
            // Despite its name, this reads only three bytes, low byte first, which gives 0 to
            // 0xFFFFFF. The sum fits in int.
            return (UInt32)(_Cyclic_iBuf[inx + 2] * 65536 + _Cyclic_iBuf[inx + 1] * 256 + _Cyclic_iBuf[inx]);
        }
        private UInt32 _Cyclic_GetD4WordData(int inx)
        {
            // Reads four bytes, low byte first. The uint factors keep the sum in unsigned
            // arithmetic, because 255 * 16777216 does not fit in an int.
            return _Cyclic_iBuf[inx + 3] * 16777216u + _Cyclic_iBuf[inx + 2] * 65536u + _Cyclic_iBuf[inx + 1] * 256u + _Cyclic_iBuf[inx];
        }
        private byte _Cyclic_GetByteData(int inx)
        {
            return _Cyclic_iBuf[inx];
        }
        private double _Cyclic_GetFloatFrom3B(UInt32 tempU32)
        {
            double f;
            bool negF;
            // Bit 23 is the sign of a 24-bit two's complement value. Negative inputs are turned
            // into their magnitude in the low 24 bits, and any bits above bit 23 are masked off.
            if ((tempU32 & 0x800000) != 0)
            {
                // After this step 0x800000 stays 0x800000; its bit 23 is summed below, so the
                // most negative input comes out as -2.0.
                tempU32 = ((~tempU32) & 0xffffff) + 1;
                negF = true;
            }
            else negF = false;
            f = 0;
            // Bits 0..23 are summed, and bit i is worth 2^(i-22), so 0x400000 gives 1.0 and
            // 0x000001 gives about 2.4e-7. Only the negative full scale reaches 2.0 in magnitude.
            for (int i = 0; i < 24; i++)
            {
                if ((tempU32 & (1 << i)) != 0)
                {
                    // For example, 0x200000 gives 0.5, and 0xC00000 is negative with magnitude
                    // 0x400000, so it gives -1.0.
                    f += Math.Pow(2, i - 22);
                }
            }
            if (negF)
                f = -f;
            return f;
        }
    }
}
