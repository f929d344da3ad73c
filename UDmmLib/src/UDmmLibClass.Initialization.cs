/*
 * Handles startup for the library: dump logging, data paths, the temperature trace file and
 * opening the meter over USB or a COM port. InitializeDump reads the dump INI, resolves the data
 * and dump folders, creates the daily dump file, prunes old ones and then parses the library INI.
 * The USB and COM openers both hand the opened link to startDev, which sends two start commands,
 * reads the serial number and calibration date from device memory and loads a calibration factor
 * pair for every UdmmCfg entry. Those pairs come from a per-serial INI cache when it matches the
 * device, otherwise from device memory. The other methods are helpers for the buffered dump, the
 * serial-number filter, the call reentry guard and millisecond timing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO.Ports;
using System.CodeDom;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Web;
using System.Globalization;

using FTD2XX_NET;

namespace UDmmLib
{
    // UDMMLIB related declarations and functions

    #region public_interface
    public partial class UDmmLibClass
    {
        #endregion

        /// <summary>
        /// Sets up logging and paths and returns false if any stage failed; a failure does not stop
        /// the later stages, which still run. It must run before anything that uses DataPath,
        /// DumpFileName, ApplicationDataPath or myUDmmLibIniFname, because it assigns all of them.
        /// forceAppDir keeps ApplicationDataPath unchanged even when the dump INI exists only next
        /// to the DLL.
        /// </summary>
        private bool InitializeDump(bool forceAppDir)
        {
            bool result = true;
            // adminPath replaces the DumpIniPathAdmin token if that token is the value of either
            // path entry; when GetPathAdminConf gives empty for the common-data location, it is
            // asked again with ApplicationDataPath.
            string adminPath = GetPathAdminConf("{CommonApplicationData}\\DORRAVEL\\iService");
            if (adminPath == string.Empty)
                adminPath = GetPathAdminConf(ApplicationDataPath);
            // Defaults that hold when the INI is missing or empty: buffering on, no dump file and
            // no data path. Without a usable data path it later falls back to the temp folder.
            DumpFileName = string.Empty;
            DumpBufferingEnabled = true;
            DumpBuffering = DumpBufferingEnabled;
            DataPath = string.Empty;
            bool dumpPathSet = false;
            // When the dump INI is only beside the DLL, ApplicationDataPath itself is switched to
            // DLL_Path. That also changes where relative "." paths resolve and where the library
            // INI is looked for further down.
            if (!forceAppDir && !File.Exists(ApplicationDataPath + "\\" + DumpIniFileName)
                && ApplicationDataPath != DLL_Path && File.Exists(DLL_Path + "\\" + DumpIniFileName))
            {
                ApplicationDataPath = DLL_Path;
            }
            string iniFileName = ApplicationDataPath + "\\" + DumpIniFileName;
            try
            {
                IniFile ini = new IniFile(iniFileName, false, false);
                // Settings apply only when the INI has at least one section, so an absent or empty
                // file leaves the defaults above.
                if (ini.Sections.Count > 0)
                {
                    DumpBufferingEnabled = ini.GetInt(DumpIniGroup, DumpIniItemBuff, 1) != 0;
                    DumpBuffering = DumpBufferingEnabled;
                    DumpLastSessionOnly = ini.GetInt(DumpIniGroup, DumpIniItemLastSessionOnly, 0) != 0;
                    string item = ini[DumpIniGroup, DumpIniItemDataPath];
                    if (item == DumpIniPathAdmin)
                        item = adminPath;
                    // GetSpecPath turns the stored value into an absolute path with no trailing
                    // backslash, or into empty if the value is empty or a "{...}" form it cannot
                    // resolve.
                    DataPath = GetSpecPath(ApplicationDataPath, item);
                    item = ini[DumpIniGroup, DumpIniItemDumpPath];
                    // dumpPathSet records that dumping was asked for. An empty dump entry leaves
                    // DumpFileName empty, and with it dumping stays off for the whole session.
                    if (item != string.Empty)
                    {
                        dumpPathSet = true;
                        if (item == DumpIniPathAdmin)
                            item = adminPath;
                    }
                    DumpFileName = GetSpecPath(ApplicationDataPath, item);
                }
            }
            catch (Exception ex)
            {
                result = false;
                // curLng 0 picks the English message; any other value picks the German one.
                if (curLng == 0)
                    MessageBox.Show("Incorrect file " + iniFileName + "\r\n" + ex.Message, ApplicationName);
                else
                    MessageBox.Show("Falsche Datei " + iniFileName + "\r\n" + ex.Message, ApplicationName);
                DumpFileName = string.Empty;
            }

            // A dump path was requested but could not be resolved, or names a folder that does not
            // exist, so the temp folder is used and logging is not lost.
            if (dumpPathSet)
            {
                if (DumpFileName == string.Empty || !Directory.Exists(DumpFileName))
                {
                    DumpFileName = Path.GetTempPath();
                    CutPathBackslash(ref DumpFileName);
                }
            }

            if (DumpFileName != string.Empty)
            {
                DateTime now = DateTime.Now;
                // Builds one file per day named pattern_yyyy-MM-dd.txt, with month and day padded
                // to two digits, so 5 March gives "-03-05". This padding makes name order equal
                // date order, and LeaveLastDumpFiles depends on that.
                string fileName = string.Format("{0}_{1:D4}-{2:D2}-{3:D2}.txt", DumpFilePatt, now.Year, now.Month, now.Day);
                string dumpDir = DumpFileName;
                DumpFileName = DumpFileName + "\\" + fileName;
                try
                {
                    // Opening the file checks that it is writable. With DumpLastSessionOnly the
                    // append flag is false, so today's file is truncated and only this session
                    // remains; otherwise the file is appended to.
                    StreamWriter sw = new StreamWriter(DumpFileName, !DumpLastSessionOnly);
                    sw.Close();
                    // Keeps the 10 newest dump files. It is inside the try, so an exception while
                    // deleting also clears DumpFileName and shows the "cannot write" message.
                    LeaveLastDumpFiles(dumpDir, 10);
                }
                catch (Exception ex)
                {
                    result = false;
                    DumpFileName = string.Empty;
                    if (curLng == 0)
                        MessageBox.Show("Cannot write to the dump file. " + ex.Message, ApplicationName);
                    else
                        MessageBox.Show("Die LOG Datei kann nicht geschrieben werden. " + ex.Message, ApplicationName);
                }
            }

            // DataPath always ends up set: either the resolved existing folder or the temp folder
            // without its trailing backslash.
            if (DataPath == string.Empty || !Directory.Exists(DataPath))
            {
                DataPath = Path.GetTempPath();
                CutPathBackslash(ref DataPath);
            }

            if (DumpFileName != string.Empty)
            {
                // The session header starts with two blank lines to separate it from earlier
                // sessions in the appended file. It records the executing assembly's name and
                // version, the installed UI language and the final DataPath.
                dumpWrite("\r\n\r\n" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString(), false, true);
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string name = Assembly.GetExecutingAssembly().GetName().Name;
                CultureInfo culture = CultureInfo.InstalledUICulture;
                dumpWrite("===== START " + name + " ver " + version + " ======== lng: " + culture.TwoLetterISOLanguageName
                    + "\r\nDataPath = " + DataPath + "\r\n");
            }

            // The library INI is looked up in ApplicationDataPath first and then beside the DLL.
            // If it is in neither place, okUDmmLibIniFname is not changed here and parsing is
            // skipped without error.
            myUDmmLibIniFname = ApplicationDataPath + "\\" + UDmmLibIniFileName;
            if (!File.Exists(myUDmmLibIniFname) && ApplicationDataPath != DLL_Path)
                myUDmmLibIniFname = DLL_Path + "\\" + UDmmLibIniFileName;
            if (File.Exists(myUDmmLibIniFname))
            {
                try
                {
                    ParseIniFile(myUDmmLibIniFname);
                    okUDmmLibIniFname = true;
                }
                catch (Exception ex)
                {
                    // A parse failure is logged and recorded as ERR_INI instead of shown in a
                    // message box, because the dump file can already be written at this stage.
                    result = false;
                    okUDmmLibIniFname = false;
                    SetLastErr(ERROR_CODE.ERR_INI);
                    dumpWrite("Error in INI file: " + myUDmmLibIniFname + "\r\n" + ex.Message + "\r\n");
                }
            }
            return result;
        }

        /// <summary>
        /// Removes a single trailing backslash, e.g. "C:\\Temp\\" becomes "C:\\Temp". A
        /// one-character string such as "\\" is left alone because of the length test.
        /// </summary>
        private void CutPathBackslash(ref string sPath)
        {
            if (sPath.Length > 1 && sPath.Substring(sPath.Length - 1, 1) == "\\")
                sPath = sPath.Substring(0, sPath.Length - 1);
        }

        /// <summary>
        /// Resolves a configured path in three forms: a value starting with "." is appended to
        /// sCurPath; "{Name}rest" maps Name to an Environment.SpecialFolder member and appends
        /// rest; anything else is used unchanged. E.g. "{CommonApplicationData}\\A" becomes the
        /// common application data folder plus "\\A". Empty input, an unknown name, or text with
        /// more than one "}" gives empty.
        /// </summary>
        private string GetSpecPath(string sCurPath, string sPath)
        {
            string result = string.Empty;
            if (sPath != string.Empty)
            {
                if (sPath.Substring(0, 1) == ".")
                {
                    result = sCurPath + "\\" + sPath;
                }
                else if (sPath.Substring(0, 1) == "{")
                {
                    sPath = sPath.Substring(1);
                    // Split on '}' must give exactly two parts: "{Name}rest" gives ["Name",
                    // "rest"]. A missing brace gives one part and a second brace gives three, and
                    // both leave the result empty.
                    string[] parts = sPath.Split(new char[] { '}' });
                    if (parts.Length == 2)
                    {
                        // Enumerates the public static fields of the enum so the text inside the
                        // braces can be matched against member names without a hard-coded list.
                        FieldInfo[] fields = typeof(Environment.SpecialFolder).GetFields(BindingFlags.Static | BindingFlags.Public);
                        foreach (FieldInfo field in fields)
                        {
                            if (parts[0].CompareTo(field.Name) == 0)
                            {
                                Environment.SpecialFolder folder = (Environment.SpecialFolder)field.GetValue(null);
                                result = Environment.GetFolderPath(folder);
                                CutPathBackslash(ref result);
                                string rest = parts[1];
                                // "{Name}" with nothing after it gives just the folder. Otherwise
                                // a separator is added only when rest does not already start with
                                // one.
                                if (rest == string.Empty)
                                    break;
                                if (rest.Substring(0, 1) != "\\")
                                    result += "\\";
                                result += parts[1];
                                break;
                            }
                        }
                    }
                }
                else
                {
                    result = sPath;
                }
                // Every non-empty result goes out without a trailing backslash, so callers can
                // always append "\\" and a file name.
                CutPathBackslash(ref result);
            }
            return result;
        }

        /// <summary>
        /// Turns buffering off for the rest of the session after writing the marker line and the
        /// buffered bytes to the file. Writing the buffer and clearing DumpBuffering happen
        /// together under DumpLocker, so other dump writers see either both steps or neither.
        /// Nothing happens when buffering is disabled in the INI.
        /// </summary>
        private void dumpStopBuffering()
        {
            if (DumpBufferingEnabled)
            {
                dumpWrite("--- DUMP FLUSH ----");
                lock (DumpLocker)
                {
                    dumpWriteBuff_();
                    DumpBuffering = false;
                }
            }
        }

        /// <summary>
        /// Writes out the buffer as dumpStopBuffering does, then turns buffering back on with an
        /// empty buffer. The result is a flush at this point while buffering continues afterwards.
        /// </summary>
        private void dumpFlushBuffering()
        {
            if (DumpBufferingEnabled)
            {
                dumpStopBuffering();
                lock (DumpLocker)
                {
                    DumpBuffering = true;
                    DumpFileBuff.Clear();
                }
            }
        }

        /// <summary>
        /// Appends the whole DumpFileBuff to the dump file in one write. DumpFileBuff holds bytes
        /// and is turned into a byte[] by ToArray(typeof(byte)). The callers shown here call it
        /// with DumpLocker held. The buffer is cleared even if the write fails, so it cannot grow
        /// without limit, but bytes that failed to write are lost.
        /// </summary>
        private void dumpWriteBuff_()
        {
            if (DumpFileName != string.Empty && DumpFileBuff.Count > 0)
            {
                try
                {
                    using (BinaryWriter bw = new BinaryWriter(File.Open(DumpFileName, FileMode.Append)))
                    {
                        byte[] data = (byte[])DumpFileBuff.ToArray(typeof(byte));
                        bw.Write(data);
                        bw.Flush();
                        bw.Close();
                    }
                }
                catch
                {
                }
                DumpFileBuff.Clear();
            }
        }

        /// <summary>
        /// Deletes the oldest dump files until at most nMax remain, found by sorting full paths by
        /// name; the yyyy-MM-dd suffix makes that order chronological. E.g. 13 matches with nMax 10
        /// delete the first 3 in sorted order. A folder that does not exist is ignored.
        /// </summary>
        private void LeaveLastDumpFiles(string sPath, int nMax)
        {
            DirectoryInfo dir = new DirectoryInfo(sPath);
            if (!dir.Exists)
                return;
            FileInfo[] files = dir.GetFiles(DumpFilePatt + "*.txt");
            if (files.Length > nMax)
            {
                List<string> names = new List<string>();
                foreach (FileInfo fi in files)
                    names.Add(fi.DirectoryName + "\\" + fi.Name);
                names.Sort();
                for (int i = 0; i < names.Count - nMax; i++)
                {
                    FileInfo fi = new FileInfo(names[i]);
                    // The read-only attribute is cleared first, because File.Delete throws on
                    // read-only files.
                    if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
                        fi.Attributes &= ~FileAttributes.ReadOnly;
                    File.Delete(names[i]);
                }
            }
        }

        /// <summary>
        /// Appends one tab-separated row of temperature details for each measurement.
        /// StoreTempInfoFileName works as a three-state switch: empty means not yet checked, "-"
        /// means disabled, and any other value is the open trace path. The trace runs only if
        /// UdmmLib_temperature.txt already exists in DataPath at the first call. That first call
        /// truncates the file, writes a header and records StoreTempInfoTick0.
        /// </summary>
        private void StoreTempInfo(MeasurementResult mRes)
        {
            if (StoreTempInfoFileName == "-")
                return;
            StreamWriter sw = null;
            try
            {
                bool newFile = false;
                if (StoreTempInfoFileName == string.Empty)
                {
                    StoreTempInfoFileName = DataPath + "\\UDmmLib_temperature.txt";
                    if (!File.Exists(StoreTempInfoFileName))
                    {
                        // The trace file was not found, so the feature stays off until
                        // StoreTempInfoFileName is reset to empty elsewhere.
                        StoreTempInfoFileName = "-";
                        return;
                    }
                    newFile = true;
                }
                string line;
                if (newFile)
                {
                    StoreTempInfoTick0 = Environment.TickCount;
                    sw = new StreamWriter(StoreTempInfoFileName, false);
                    line = "time\t";
                    line += "tick abs\t";
                    line += "tick diff\t";
                    line += "rElem Ohm\t";
                    line += "tElem oC\t";
                    line += "chip oC\t";
                    line += "probe mV\t";
                    line += "probe oC\t";
                    line += "final value oC\t";
                    line += "\r\n";
                    sw.Write(line);
                }
                else
                {
                    sw = new StreamWriter(StoreTempInfoFileName, true);
                }
                line = DateTime.Now.ToString() + "\t";
                line = line + Environment.TickCount.ToString() + "\t";
                // The tick difference is measured from the first row of this session, so the
                // header row and the first data row show about 0.
                line = line + (Environment.TickCount - StoreTempInfoTick0).ToString() + "\t";
                // VAL_OL marks an over-range reading, and such readings are written as "---" so
                // the columns stay aligned. One "---" is written for each of the two element
                // columns.
                if (mRes.TempTElemCelsius == VAL_OL)
                    line += "---\t---\t";
                else
                    line += string.Format("{0:F2}\t{1:F2}\t", mRes.TempTElemOhm, mRes.TempTElemCelsius);
                line += string.Format("{0:F2}\t", mRes.TempIntCelsius);
                if (mRes.TempProbeVolts == VAL_OL)
                    line += "---\t";
                else
                    line += string.Format("{0:F3}\t", mRes.TempProbeVolts * 1000d);
                if (mRes.TempProbeCelsius == VAL_OL)
                    line += "---\t";
                else
                    line += string.Format("{0:F2}\t", mRes.TempProbeCelsius);
                line += string.Format("{0:F2}\t", mRes.Value);
                line += "\r\n";
                sw.Write(line);
                sw.Close();
            }
            catch
            {
            }
            finally
            {
                // closed also when a write fails, so the file is not left locked
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Reentry guard to be called in pairs: true on entry and false on exit. Entry returns
        /// false when the flag is already set, meaning another call has not yet exited. Exit always
        /// clears the flag and returns true, so a missed exit call would block every later entry.
        /// </summary>
        private bool CallLockCheck(bool intoFunction)
        {
            if (intoFunction)
            {
                if (CallBusy)
                {
                    dumpWrite("CallLockCheck err REENTRY !");
                    return false;
                }
                CallBusy = true;
            }
            else
            {
                CallBusy = false;
            }
            return true;
        }

        /// <summary>
        /// Millisecond-resolution wall time: the start DateTime plus the Environment.TickCount
        /// elapsed since _startTick. It is only correct if _startDateTime and _startTick were taken
        /// at the same moment.
        /// </summary>
        private DateTime DateTimeMsNow()
        {
            return _startDateTime.AddMilliseconds(Environment.TickCount - _startTick);
        }

        /// <summary>
        /// Returns TickCount with 0 replaced by 1, so the result is never zero; a 0 can then be
        /// told apart from any real tick value.
        /// </summary>
        private int GetTickCountNZ()
        {
            int tick = Environment.TickCount;
            if (tick == 0)
                return 1;
            return tick;
        }

        /// <summary>
        /// Drops the debug window reference before closing the link, so a later USB open with
        /// openDebugWindow creates a new window. Exceptions from closing are swallowed.
        /// </summary>
        internal void DebUSB_CloseHandle()
        {
            dumpWrite("DebUSB_CloseHandle()");
            try
            {
                myFormDebUSB = null;
                _CloseCommunication();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds and opens the meter over the FTDI driver and returns "deviceSerial#usbSerial" on
        /// success, e.g. "D100#FT01", or empty. It makes up to 7 attempts with 1.5 s between them.
        /// An attempt is repeated only while listing fails or some device reports a null serial or
        /// description. Once every device lists cleanly but none starts, the loop ends at the top
        /// of the next pass.
        /// </summary>
        private string InitializeCommunicationUSB(bool getVerOnly, bool reopen, bool openDebugWindow)
        {
            uint devCount = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            dumpWrite(string.Format("InitializeCommunicationUSB(getVerOnly={0} reopen={1} openDebugWindow={2})", getVerOnly, reopen, openDebugWindow));
            bool listed = false;
            for (int retry = 0; retry < 7; retry++)
            {
                if (listed)
                    break;
                if (retry > 0)
                {
                    Thread.Sleep(1500);
                    dumpWrite("RETRY #" + retry.ToString() + " in init USB...");
                }
                FTDI.FT_DEVICE_INFO_NODE[] devList;
                try
                {
                    // Count and list failures are recorded with SetLastErr and retried; a later
                    // success clears them through ClearLastErr.
                    ftStatus = ftdiDevice1.GetNumberOfDevices(ref devCount);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        dumpWrite("GetNumberOfDevices err ftStatus=" + ftStatus.ToString());
                        SetLastErr(ERROR_CODE.ERR_USBNUM);
                        continue;
                    }
                    if (devCount == 0)
                    {
                        dumpWrite("no device connected to USB");
                        continue;
                    }
                    devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
                    ftStatus = ftdiDevice1.GetDeviceList(devList);
                }
                catch (Exception ex)
                {
                    dumpWrite("InitUSB list devices ERR Exception=" + ex.Message);
                    continue;
                }
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    dumpWrite("GetDeviceList err ftStatus=" + ftStatus.ToString());
                    SetLastErr(ERROR_CODE.ERR_USBLIST);
                    continue;
                }

                listed = true;
                dumpWrite("Number of devices = " + devCount.ToString());
                for (uint i = 0; i < devCount; i++)
                {
                    string devInfo = "Device Index: " + i.ToString();
                    devInfo = devInfo + "\r\n  Flags: " + string.Format("{0:x}", devList[i].Flags);
                    devInfo = devInfo + "\r\n  Type: " + devList[i].Type.ToString();
                    devInfo = devInfo + "\r\n  ID: " + string.Format("{0:x}", devList[i].ID);
                    devInfo = devInfo + "\r\n  Location ID: " + string.Format("{0:x}", devList[i].LocId);
                    string description, serial;
                    bool infoMissing = false;
                    // A null serial or description suggests the device list is not yet complete.
                    // listed is reset so the outer loop tries again, but the remaining devices in
                    // this pass are still checked.
                    if (devList[i].SerialNumber == null)
                    {
                        serial = "---";
                        infoMissing = true;
                    }
                    else
                    {
                        serial = devList[i].SerialNumber;
                    }
                    // The driver strings may carry a NUL and trailing bytes; only the text before
                    // the first NUL is kept for logging and comparison.
                    int zeroPos = serial.IndexOf('\0');
                    if (zeroPos >= 0)
                        serial = serial.Substring(0, zeroPos);
                    devInfo = devInfo + "\r\n  Serial Number: <" + serial + ">";
                    if (devList[i].Description == null)
                    {
                        description = "---";
                        infoMissing = true;
                    }
                    else
                    {
                        description = devList[i].Description;
                    }
                    zeroPos = description.IndexOf('\0');
                    if (zeroPos >= 0)
                        description = description.Substring(0, zeroPos);
                    devInfo = devInfo + "\r\n  Description: <" + description + ">\r\n";
                    dumpWrite(devInfo, true, false);

                    if (infoMissing)
                    {
                        listed = false;
                        continue;
                    }
                    // When reopening, only the USB serial used last time is accepted, so the same
                    // physical unit comes back.
                    if (reopen && serial != LastUsbSerial)
                    {
                        dumpWrite("Reopen different serial - dev skipped");
                        continue;
                    }
                    // At this stage only the "#" entries of the filter can match, because the
                    // device serial is not known until memory has been read.
                    if (!CheckDevSerialFilter(serial, string.Empty))
                    {
                        dumpWrite("UsbSerial rejected");
                        continue;
                    }

                    string devDesc = devList[i].Description;
                    int descEnd = devDesc.IndexOf('\0');
                    if (descEnd == 0)
                        devDesc = string.Empty;
                    else if (descEnd > 0)
                        devDesc = devDesc.Substring(0, descEnd);
                    // Only devices whose description, cut at the first NUL, equals this fixed
                    // string are opened; all others are skipped without being opened.
                    if (devDesc.CompareTo("FT232R USB UART") != 0)
                        continue;

                    try
                    {
                        dumpWrite(string.Format("Opening device USB #{0}", i));
                        ftStatus = ftdiDevice1.OpenByIndex(i);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            dumpWrite("OpenByIndex err ftStatus=" + ftStatus.ToString());
                            continue;
                        }
                        // The link is set to UDMM_BAUD_RATE, 8 data bits, 1 stop bit, no parity,
                        // no flow control and 1000 ms read and write timeouts. Each step runs only
                        // if the previous one returned FT_OK, so the first failure skips the rest
                        // and the device is closed below.
                        ftStatus = ftdiDevice1.SetBaudRate(UDMM_BAUD_RATE);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            dumpWrite("SetBaudRate err ftStatus=" + ftStatus.ToString());
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                dumpWrite("SetDataCharacteristics err ftStatus=" + ftStatus.ToString());
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                dumpWrite("SetFlowControl err ftStatus=" + ftStatus.ToString());
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetTimeouts(1000, 1000);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                dumpWrite("SetTimeouts err ftStatus=" + ftStatus.ToString());
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            // inInitializeCommunication stays true only while startDev runs, and
                            // every path out of this block sets it back to false.
                            inInitializeCommunication = true;
                            string devSerial = startDev(getVerOnly);
                            if (devSerial != string.Empty)
                            {
                                ClearLastErr();
                                // A different unit than last time invalidates the temperature
                                // calibration held for the previous one, so it is reset before
                                // LastUsbSerial is updated.
                                if (serial != LastUsbSerial)
                                {
                                    ResetTemperatureCalib();
                                    LastUsbSerial = serial;
                                }
                                if (openDebugWindow && myFormDebUSB == null)
                                {
                                    myFormDebUSB = new FormDebUSB(this, devInfo);
                                    myFormDebUSB.Show();
                                    myFormDebUSB.AddFunInfo("InitializeCommunication() OK");
                                }
                                inInitializeCommunication = false;
                                return devSerial + "#" + LastUsbSerial;
                            }
                            inInitializeCommunication = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        dumpWrite("Exception appeared = " + ex.Message);
                        inInitializeCommunication = false;
                    }
                    try
                    {
                        // Reached whenever this device did not start; it is closed so the shared
                        // ftdiDevice1 can open the next index.
                        ftdiDevice1.Close();
                    }
                    catch (Exception ex)
                    {
                        dumpWrite("Exception appeared = " + ex.Message);
                    }
                }
            }
            dumpWrite("No device found");
            return string.Empty;
        }

        /// <summary>
        /// Opens the meter on COMn for n from 1 to 255 with the same 8N1 settings as the USB path.
        /// It then returns startDev's result: the device serial, or empty. A bad port number or a
        /// port that will not open throws InvalidOperationException carrying the SetLastErr text.
        /// Exceptions from SerialPort.Open itself pass to the caller.
        /// </summary>
        private string InitializeCommunicationCOM(int portNumber, bool getVerOnly)
        {
            if (portNumber < 1 || portNumber > 255)
            {
                string err = SetLastErr(ERROR_CODE.ERR_ILLCOM);
                throw new InvalidOperationException(err);
            }
            serialPort1.PortName = "COM" + portNumber;
            serialPort1.BaudRate = UDMM_BAUD_RATE;
            serialPort1.Parity = Parity.None;
            serialPort1.DataBits = 8;
            serialPort1.StopBits = StopBits.One;
            dumpWrite(string.Format("Opening device COM{0}", portNumber));
            serialPort1.Open();
            if (!serialPort1.IsOpen)
            {
                string err = SetLastErr(ERROR_CODE.ERR_OPENCOM);
                throw new InvalidOperationException(err);
            }
            return startDev(getVerOnly);
        }

        /// <summary>
        /// Starts the opened device and loads calibration. It writes two fixed 6-byte commands with
        /// 50 ms pauses, then reads identity through checkDevSerialAndCalDate. Empty is returned on
        /// any write, read or filter failure. With getVerOnly only the serial is returned and
        /// UdmmCfg is left unchanged. Otherwise every UdmmCfg entry gets a k/q pair and the serial
        /// is returned.
        /// </summary>
        private string startDev(bool getVerOnly)
        {
            dumpWrite("Writing 'bypasses bootloader'");
            byte[] cmd = new byte[] { 15, 2, 192, 0, 0, 64 };
            if (!writeDevBytes(cmd, 6))
                return string.Empty;
            Thread.Sleep(50);
            cmd = new byte[] { 177, 2, 195, 0, 0, 61 };
            if (!writeDevBytes(cmd, 6))
                return string.Empty;
            Thread.Sleep(50);
            dumpWrite("Asking dev info");
            if (!checkDevSerialAndCalDate(false))
            {
                dumpWrite(" fw ver = err");
                return string.Empty;
            }
            if (getVerOnly)
                return sDevSerial;
            if (DevSerialCalData_OK)
                dumpWrite("retrieving stored factors");
            for (int i = 0; i < UdmmCfg.GetLength(0); i++)
            {
                bool illegal = false;
                // k starts at cfg_gain so an entry with no stored factor still has a usable gain;
                // q defaults to 0 on the memory path.
                UdmmCfg[i].cfg_kVal = UdmmCfg[i].cfg_gain;
                if (DevSerialCalData_OK)
                {
                    UdmmCfg[i].cfg_kVal = DevSerialCalData_kVal[i];
                    UdmmCfg[i].cfg_qVal = DevSerialCalData_qVal[i];
                }
                else
                {
                    UdmmCfg[i].cfg_qVal = 0d;
                    // A k or q address of 0 means that factor is not read, so the default stays. A
                    // failed memory read aborts the whole start with empty.
                    if ((UdmmCfg[i].cfg_kAddr != 0 && !readMemFloatValue(UdmmCfg[i].cfg_kAddr, out UdmmCfg[i].cfg_kVal))
                        || (UdmmCfg[i].cfg_qAddr != 0 && !readMemFloatValue(UdmmCfg[i].cfg_qAddr, out UdmmCfg[i].cfg_qVal)))
                        return string.Empty;
                    // Plausibility check shared with the INI cache: k must be finite and lie
                    // between 0.001 and ten times cfg_gain, and q must be finite. E.g. gain 2
                    // accepts k from 0.001 to 20. A failing pair is replaced by gain and 0 and
                    // logged as illegal instead of aborting.
                    if (double.IsNaN(UdmmCfg[i].cfg_kVal) || double.IsNaN(UdmmCfg[i].cfg_qVal)
                        || double.IsInfinity(UdmmCfg[i].cfg_kVal) || double.IsInfinity(UdmmCfg[i].cfg_qVal)
                        || UdmmCfg[i].cfg_kVal < 0.001 || UdmmCfg[i].cfg_kVal > UdmmCfg[i].cfg_gain * 10d
                        || Math.Abs(UdmmCfg[i].cfg_kVal) > 1e+12)
                    {
                        illegal = true;
                        UdmmCfg[i].cfg_kVal = UdmmCfg[i].cfg_gain;
                        UdmmCfg[i].cfg_qVal = 0d;
                    }
                    // Values from memory, or their replacements, are copied into the cache arrays
                    // so saveDevSerialAndCalDate has a full set to work with.
                    DevSerialCalData_kVal[i] = UdmmCfg[i].cfg_kVal;
                    DevSerialCalData_qVal[i] = UdmmCfg[i].cfg_qVal;
                    string msg = string.Format("mem CAL[{0:G} (v={1:G} u={2})] k={3:G} q={4:G}",
                        i, UdmmCfg[i].cfg_mRange, UdmmCfg[i].cfg_unit, UdmmCfg[i].cfg_kVal, UdmmCfg[i].cfg_qVal);
                    if (illegal)
                        msg += " illegalVal - set to defaults";
                    dumpWrite(msg);
                }
            }
            // saveDevSerialAndCalDate is called only when the factors came from memory, after
            // every entry has been filled. A run that used the cached values calls nothing here.
            if (!DevSerialCalData_OK)
            {
                DevSerialCalData_OK = true;
                saveDevSerialAndCalDate();
            }
            return sDevSerial;
        }

        /// <summary>
        /// Reads n bytes from device memory and decodes them as ASCII. Read failure returns empty,
        /// which checkDevSerialAndCalDate treats as a failed identity read.
        /// </summary>
        private string readDevMemString(int addr, int n)
        {
            dumpWrite(string.Format("readDevMemString(addr={0:X4},n={1})", addr, n));
            byte[] data = readDevMemBytes(addr, n);
            if (data == null)
            {
                dumpWrite("readDevMemString err cannot read");
                return string.Empty;
            }
            string s = Encoding.ASCII.GetString(data, 0, n);
            dumpWrite(string.Format("readDevMemString() = <{0}>", s));
            return s;
        }

        /// <summary>
        /// Reads n bytes starting at addr, four per request: each command answer holds the data at
        /// indices 1 to 4. E.g. n = 10 takes three requests copying 4, 4 and 2 bytes. Returns null
        /// when n &lt; 1, when the range passes EEPROM_ADDR_MAX, or on any write or read failure.
        /// </summary>
        private byte[] readDevMemBytes(int addr, int n)
        {
            dumpWrite(string.Format("readDevMemBytes(addr={0:X4},n={1})", addr, n));
            if (n < 1 || addr + n > EEPROM_ADDR_MAX)
            {
                dumpWrite("readDevMemBytes ERR illegal address+length");
                return null;
            }
            byte[] data = new byte[n];
            int pos = 0;
            while (pos < n)
            {
                // The 16-bit address is sent low byte first, then high byte.
                if (!writeDevCmd(CMD_GET_DEVICE_MEM, 0, (byte)(addr & 255), (byte)((addr >> 8) & 255), 0))
                {
                    dumpWrite("readDevMemBytes err WR");
                    return null;
                }
                byte[] answer = new byte[5];
                if (!readDevCmd(answer, CMD_GET_DEVICE_MEM))
                {
                    dumpWrite("readDevMemBytes err RD");
                    return null;
                }
                int count = n - pos;
                if (count > 4)
                    count = 4;
                Buffer.BlockCopy(answer, 1, data, pos, count);
                pos += count;
                addr += count;
            }
            return data;
        }

        /// <summary>
        /// Applies DevSerialFilter, a '|'-separated list; an empty filter accepts everything. "#X"
        /// matches the USB serial X and "Y" matches the device serial Y. A leading '^' makes an
        /// entry reject on match. Each call checks only the serial it was given, since the other
        /// argument is empty. E.g. filter "#FT1|^D9" with USB serial "FT2" fails, because a "#"
        /// include entry exists and none matched.
        /// </summary>
        private bool CheckDevSerialFilter(string sUsbSerial, string sDevSerial)
        {
            if (DevSerialFilter == string.Empty)
                return true;
            dumpWrite("CheckDevSerialFilter sUsbSerial=<" + sUsbSerial + "> sDevSerial=<" + sDevSerial + ">");
            string[] filters = DevSerialFilter.Split(new char[] { '|' });
            bool devFound = false;
            bool usbFound = false;
            bool devFilterUsed = false;
            bool usbFilterUsed = false;
            foreach (string filter in filters)
            {
                string item = filter;
                if (item == string.Empty)
                    continue;
                bool exclude = false;
                // '^' is removed before '#' is tested, so an exclusion of a USB serial is written
                // "^#X". A bare "^" or "#" entry is ignored.
                if (item[0] == '^')
                {
                    item = item.Substring(1);
                    if (item == string.Empty)
                        continue;
                    exclude = true;
                }
                if (item[0] == '#')
                {
                    item = item.Substring(1);
                    if (item == string.Empty || sUsbSerial == string.Empty)
                        continue;
                    if (exclude)
                    {
                        if (sUsbSerial == item)
                        {
                            dumpWrite("CheckDevSerialFilter - UsbSerial rejected");
                            return false;
                        }
                        continue;
                    }
                    usbFilterUsed = true;
                    if (sUsbSerial == item)
                        usbFound = true;
                }
                else if (sDevSerial != string.Empty)
                {
                    if (exclude)
                    {
                        if (sDevSerial == item)
                        {
                            dumpWrite("CheckDevSerialFilter - DevSerial rejected");
                            return false;
                        }
                        continue;
                    }
                    devFilterUsed = true;
                    if (sDevSerial == item)
                        devFound = true;
                }
            }
            // With at least one include entry of a kind present, the serial must equal one of
            // them. Exclude entries alone never make an include list necessary.
            if (devFilterUsed && !devFound)
            {
                dumpWrite("CheckDevSerialFilter - DevSerial not found - rejected");
                return false;
            }
            if (usbFilterUsed && !usbFound)
            {
                dumpWrite("CheckDevSerialFilter - UsbSerial not found - rejected");
                return false;
            }
            dumpWrite("CheckDevSerialFilter - OK");
            return true;
        }

        /// <summary>
        /// Reads the serial number and calibration date from device memory and tries to load cached
        /// k/q factors from the per-serial INI in DataPath, or from iniFileName if one is given. It
        /// returns false only when memory cannot be read or the serial is filtered out. Otherwise
        /// it returns true, and DevSerialCalData_OK tells whether the cache was valid and fully
        /// loaded.
        /// </summary>
        private bool checkDevSerialAndCalDate(bool ignoreSN, string iniFileName = null)
        {
            DevSerialCalData_OK = false;
            dumpWrite("checkDevSerialAndCalDate()");
            sDevSerial = readDevMemString(EEPROM_ADDR_SN, EEPROM_LEN_SN);
            sDevCalDate = readDevMemString(EEPROM_ADDR_CALDATE, EEPROM_LEN_CALDATE);
            if (sDevSerial == string.Empty || sDevCalDate == string.Empty)
            {
                dumpWrite("checkDevSerialAndCalDate cannot read devices info - err & skipped");
                return false;
            }
            if (!CheckDevSerialFilter(string.Empty, sDevSerial))
            {
                dumpWrite("checkDevSerialAndCalDate sDevSerial rejected");
                return false;
            }
            // The serial goes into the cache file name with surrounding spaces trimmed and each of
            // \\ / ? * : < > replaced by '_', e.g. "A/B" becomes "A_B".
            string fileSerial = sDevSerial.Trim();
            string invalidChars = "\\/?*:<>";
            for (int i = 0; i < invalidChars.Length; i++)
                fileSerial = fileSerial.Replace(new string(invalidChars[i], 1), "_");
            DevSerialCalData_FileName = string.Format(DevSerialCalData_FileNamePattern, fileSerial);
            try
            {
                IniFile ini = new IniFile(iniFileName ?? DataPath + "\\" + DevSerialCalData_FileName, false, true);
                // Unless ignoreSN is set, the cache is used only if both the stored serial and the
                // stored calibration date match the device. A new calibration date therefore
                // causes the factors to be read from memory again.
                if (!ignoreSN)
                {
                    if (ini[DevSerialCalData_group, DevSerialCalData_serial] != sDevSerial
                        || ini[DevSerialCalData_group, DevSerialCalData_caldate] != sDevCalDate)
                    {
                        dumpWrite("checkDevSerialAndCalDate different device");
                        return true;
                    }
                }
                for (int i = 0; i < UdmmCfg.GetLength(0); i++)
                {
                    double kVal, qVal;
                    try
                    {
                        // Keys are the prefix plus the one-based index in two digits, so entry 0
                        // uses the k prefix followed by "01". Values are parsed with the invariant
                        // culture, so a decimal point is needed whatever the system locale.
                        string key = string.Format("{0}{1:D2}", DevSerialCalData_kValStr, i + 1);
                        kVal = Convert.ToDouble(ini[DevSerialCalData_group, key], CultureInfo.InvariantCulture);
                        key = string.Format("{0}{1:D2}", DevSerialCalData_qValStr, i + 1);
                        qVal = Convert.ToDouble(ini[DevSerialCalData_group, key], CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        dumpWrite("checkDevSerialAndCalDate Exception " + ex.Message);
                        return true;
                    }
                    // Same limits as the memory path in startDev. One bad or unparsable entry
                    // leaves the whole cache marked invalid, although entries already copied into
                    // the arrays stay there until startDev overwrites them.
                    if (double.IsNaN(kVal) || double.IsNaN(qVal) || double.IsInfinity(kVal) || double.IsInfinity(qVal)
                        || kVal < 0.001 || kVal > UdmmCfg[i].cfg_gain * 10d || Math.Abs(kVal) > 1e+12)
                    {
                        dumpWrite("checkDevSerialAndCalDate wrong val");
                        return true;
                    }
                    DevSerialCalData_kVal[i] = kVal;
                    DevSerialCalData_qVal[i] = qVal;
                }
                DevSerialCalData_OK = true;
                dumpWrite("checkDevSerialAndCalDate OK");
            }
            catch
            {
            }
            return true;
        }
    }
}
