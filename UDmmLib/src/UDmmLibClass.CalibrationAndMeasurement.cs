/*
 * Reads and writes per-range calibration factors k and q in device memory, starts, stops and reads
 * measurements, and writes the dump log. The factor getter and setter find the entry in UdmmCfg
 * whose type and range match. They move k and q as floats at that entry's addresses and check them
 * against the cached cfg_kVal/cfg_qVal. The setter reads its values back through the getter. The
 * public calibration and measurement methods clear the last error and wrap their work in
 * CallLockCheck(true)/CallLockCheck(false). Private underscore methods do the work and report
 * failure through SetLastErr and a false, null or MSTAT_ERR result. Before a measurement starts, a
 * voltage check on the VAD input may run when the new measurement group differs from the last one.
 */
using System;
using System.IO;
using System.IO.Ports;

using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Reflection;

using FTD2XX_NET;

namespace UDmmLib
{
	public partial class UDmmLibClass
	{
		#region Private/internal data
		/// <summary>
		/// Writes k then q as floats, updates the cache and reads both back through
		/// _GetMesCalibFactors. When saveCalibDate is true, it also deletes the serial calibration
		/// data file and writes a date stamp to the device.
		/// </summary>
		private bool _SetMesCalibFactors(UDMM_MEASUREMENTS mType, double mRange, MesCalibFactors mCalFac, bool saveCalibDate)
		{
			this.dumpWrite(string.Format("_SetMeasurementFactor(mType={0}, mRange={1}, kVal={2}, qVal={3}, saveCalibDate={4})", mType, mRange, mCalFac.kVal, mCalFac.qVal, saveCalibDate));

			// The setter refuses to run while _CyclicReading or TempCalibThread exists, and
			// reports this with ERR_GETVER.
			if (_CyclicReading != null || TempCalibThread != null)
			{
				this.SetLastErr(ERROR_CODE.ERR_GETVER);
				return false;
			}
    
			if (!serialPort1.IsOpen && !ftdiDevice1.IsOpen)
			{
				this.SetLastErr(ERROR_CODE.ERR_NOINIT);
				return false;
			}

			// Find the measurement-range configuration
			int ncfg = 0;
			// Linear search with an exact double comparison, so mRange must equal the stored
			// cfg_mRange exactly. If nothing matches, ncfg ends equal to the array length.
			for (; ncfg < this.UdmmCfg.GetLength(0); ncfg++)
			{
				if (this.UdmmCfg[ncfg].cfg_mType == mType && this.UdmmCfg[ncfg].cfg_mRange == mRange)
					break;
			}
			// The length test comes first so the later indexing cannot go out of bounds. Also
			// rejected are TEMP, VDC_0mV, the two 300uA ranges unless SpecDeviceON is set, and
			// entries whose k or q address is zero.
			if (ncfg >= this.UdmmCfg.GetLength(0) || UdmmCfg[ncfg].cfg_mType == UDMM_MEASUREMENTS.UDMM_TEMP || UdmmCfg[ncfg].cfg_mType == UDMM_MEASUREMENTS.UDMM_VDC_0mV || ((ncfg == (int)UDMM_CFGinx.UDMMinx_IDC_300uA || ncfg == (int)UDMM_CFGinx.UDMMinx_IAD_300uA) && !SpecDeviceON) || (UdmmCfg[ncfg].cfg_kAddr == 0 || UdmmCfg[ncfg].cfg_qAddr == 0))
			{
				this.SetLastErr(ERROR_CODE.ERR_ILLMESSEL);
				return false;
			}

			// Check the inputs
			if (Double.IsNaN(mCalFac.kVal) || Double.IsNaN(mCalFac.qVal)
			||  Double.IsInfinity(mCalFac.kVal) || Double.IsInfinity(mCalFac.qVal)
			||  mCalFac.kVal < 0.001 || mCalFac.kVal > UdmmCfg[ncfg].cfg_gain*10.0 || Math.Abs(mCalFac.kVal) > 1.0e12)
			{
				// Reached when k is NaN or infinite, below 0.001, or above ten times cfg_gain (for
				// example, a gain of 2 allows k up to 20.0), or when q is NaN or infinite. q has
				// no range limit.
				this.SetLastErr(ERROR_CODE.ERR_ILLCALFAC);
				return false;
			}

			// Factors are in order, save them
			try
			{
				// k is written before q. If the q write fails, the device keeps the new k with the
				// old q and the cache is left unchanged. This branch sets no error code itself.
				if (!this.writeMemFloatValue(UdmmCfg[ncfg].cfg_kAddr, (float)mCalFac.kVal) || !this.writeMemFloatValue(UdmmCfg[ncfg].cfg_qAddr, (float)mCalFac.qVal))
				{
					dumpWrite("_SetMeasurementFactor ERR wr");
					return false;
				}
			}
			catch (System.Exception e)
			{
				this.SetLastErr(e);
				dumpWrite("_SetMeasurementFactor ERR ex");
				return false;
			}

			// Assign cached factor values:
			UdmmCfg[ncfg].cfg_kVal = mCalFac.kVal;
			// The cache must be updated before the read-back, because _GetMesCalibFactors compares
			// device memory against these cached values.
			UdmmCfg[ncfg].cfg_qVal = mCalFac.qVal;
        
			// Read back cal factors for testing
			MesCalibFactors calfac_test = null;
			try
			{
				// If the read-back finds a mismatch, the getter also deletes the serial
				// calibration data file.
				calfac_test = this._GetMesCalibFactors(mType, mRange);
			}
			catch (System.Exception e)
			{
				this.SetLastErr(e);
				calfac_test = null;
			}

			if (calfac_test == null)
			{
				dumpWrite("_SetMeasurementFactor ERR");
				return false;
			}

			// Checking passed
			if (saveCalibDate)
			{
				// Erase the old file (before the calibration date would be changed in device's memory):
				try
				{
					// Any failure here is swallowed, including a file that does not exist.
					File.Delete(DataPath + "\\" + DevSerialCalData_FileName);
				}
				catch
				{
				}

				// Record calibration date on the device
				DateTime dtNow = DateTime.Now;
				// The date is encoded as a two-digit year, month and day, always six ASCII digits,
				// so UTF-8 gives one byte per character.
				string s = String.Format("{0:D2}{1:D2}{2:D2}", dtNow.Year % 100, dtNow.Month, dtNow.Day);
				byte[] scal_bytes = Encoding.UTF8.GetBytes(s);
				// If EEPROM_LEN_CALDATE differs from the encoded length, the date is not written
				// and ERR_INTERNAL is returned.
				if (scal_bytes.Length != EEPROM_LEN_CALDATE)
				{
					this.SetLastErr(ERROR_CODE.ERR_INTERNAL);
					return false;
				}

				// A failed write is reported with ERR_DEVREAD.
				if (!this.writeMemBytes(EEPROM_ADDR_CALDATE, scal_bytes))
				{
					this.SetLastErr(ERROR_CODE.ERR_DEVREAD);
					return false;
				}
			}

			dumpWrite("_SetMeasurementFactor OK");
			return true;
		}
		#endregion


		#region Calibration


		/// <summary>
		/// Returns null if the call lock cannot be taken or reading fails; the last error holds the
		/// reason.
		/// </summary>
		public MesCalibFactors GetMesCalibFactors(UDMM_MEASUREMENTS mType, double mRange)
		{
			dumpDebFun(">>> GetMesCalibFactors");
			this.ClearLastErr();
			if (!this.CallLockCheck(true))
				return null;

			MesCalibFactors calfac = null;
			try
			{
				calfac = this._GetMesCalibFactors(mType, mRange);
			}
			catch (System.Exception e)
			{
				this.SetLastErr(e);
				calfac = null;
			}

			this.CallLockCheck(false);

			dumpDebFun("<<< GetMesCalibFactors");
			return calfac;
		}
		/// <summary>
		/// Uses the same lookup and exclusions as the setter. Reads both floats, checks them
		/// against the same k and q limits, then requires both to agree with the cached values
		/// within a relative tolerance of one millionth.
		/// </summary>
		private MesCalibFactors _GetMesCalibFactors(UDMM_MEASUREMENTS mType, double mRange)
		{
			this.dumpWrite(string.Format("_GetMesCalibFactors(mType={0}, mRange={1})", mType, mRange));

			if (!serialPort1.IsOpen && !ftdiDevice1.IsOpen)
			{
				this.SetLastErr(ERROR_CODE.ERR_NOINIT);
				return null;
			}

			// Find the measurement-range configuration
			int ncfg = 0;
			for (; ncfg < this.UdmmCfg.GetLength(0); ncfg++)
			{
				if (this.UdmmCfg[ncfg].cfg_mType == mType && this.UdmmCfg[ncfg].cfg_mRange == mRange)
					break;
			}
			if (ncfg >= this.UdmmCfg.GetLength(0) || UdmmCfg[ncfg].cfg_mType == UDMM_MEASUREMENTS.UDMM_TEMP || UdmmCfg[ncfg].cfg_mType == UDMM_MEASUREMENTS.UDMM_VDC_0mV || ((ncfg == (int)UDMM_CFGinx.UDMMinx_IDC_300uA || ncfg == (int)UDMM_CFGinx.UDMMinx_IAD_300uA) && !SpecDeviceON) || (UdmmCfg[ncfg].cfg_kAddr == 0 || UdmmCfg[ncfg].cfg_qAddr == 0))
			{
				this.SetLastErr(ERROR_CODE.ERR_ILLMESSEL);
				return null;
			}

			// Read cal factors
			double kVal;
			double qVal;
			// Because of short-circuiting, q is not read when the k read fails; either failure
			// gives ERR_DEVREAD.
			if (!this.readMemFloatValue(UdmmCfg[ncfg].cfg_kAddr, out kVal) || !this.readMemFloatValue(UdmmCfg[ncfg].cfg_qAddr, out qVal))
			{
				this.SetLastErr(ERROR_CODE.ERR_DEVREAD);
				return null;
			}

			// Check the factors read
			if (Double.IsNaN(kVal) || Double.IsNaN(qVal)
			||  Double.IsInfinity(kVal) || Double.IsInfinity(qVal)
			||  kVal < 0.001 || kVal > UdmmCfg[ncfg].cfg_gain * 10.0 || Math.Abs(kVal) > 1.0E12)
			{
				this.SetLastErr(ERROR_CODE.ERR_DEVREAD, " Illegal factors in device's memory");
				return null;
			}

			// Check if the factors are reasonable
			if (Math.Abs(kVal - UdmmCfg[ncfg].cfg_kVal) > Math.Max(Math.Abs(kVal), Math.Abs(UdmmCfg[ncfg].cfg_kVal)) / 1.0E6 || Math.Abs(qVal - UdmmCfg[ncfg].cfg_qVal) > Math.Max(Math.Abs(qVal), Math.Abs(UdmmCfg[ncfg].cfg_qVal)) / 1.0E6)
			{
				// Tolerance example: a read k of 1.000000 against a cached 1.000002 differs by
				// 2e-6, which is more than 1.000002e-6, so the check fails. A cached 0 against a
				// read 0 passes. On failure the data file is deleted and null is returned with
				// ERR_INI.
				this.SetLastErr(ERROR_CODE.ERR_INI, " Factors in device's memory differ from preserved ones. UDMMser.ini will be deleted. Please reinit the communication.");

				// Delete the file holding the preserved factors
				try
				{
					File.Delete(DataPath + "\\" + DevSerialCalData_FileName);
				}
				catch
				{
				}

				return null;
			}

			MesCalibFactors calfac = new MesCalibFactors(kVal, qVal);
			this.dumpWrite(String.Format("_GetMesCalibFactors OK: kVal={0}, qVal={1})", calfac.kVal, calfac.qVal));
			return calfac;
		}


		/// <summary>
		/// Loads factors from a serial INI file into the cache, then writes every eligible range to
		/// the device through _SetMesCalibFactors. The calibration date is written only once.
		/// </summary>
		public bool ResetAllCalibFactors(string sSerialIniFile)
		{
			dumpDebFun(String.Format(">>> ResetAllCalibFactors({0})", sSerialIniFile));
			this.ClearLastErr();
			if (!this.CallLockCheck(true))
				return false;

			if (!serialPort1.IsOpen && !ftdiDevice1.IsOpen)
			{
				this.SetLastErr(ERROR_CODE.ERR_NOINIT);
				this.CallLockCheck(false);
				return false;
			}

			// Read factors file name unless specified as parameter
			String filename = sSerialIniFile;
			// Only an exactly empty string opens the dialog. A named file is used without asking
			// for confirmation.
			if (sSerialIniFile == String.Empty)
			{
				// Show FileOpenDialog unless informed by parameter
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.InitialDirectory = DataPath;
				ofd.Filter = "UDMMser.ini file (UDMMser*.ini)|UDMMser*.ini";
				ofd.Title = "Please choose an INI file with calibration factors";

				// Show file-selection dialog and get the file name
				DialogResult dr;
				try
				{
					dr = ofd.ShowDialog();
				}
				catch
				{
					this.SetLastErr(ERROR_CODE.ERR_INTERNAL, "Cannot open the file-selection dialog");
					this.CallLockCheck(false);
					return false;
				}

				if (dr != System.Windows.Forms.DialogResult.OK)
				{
					this.CallLockCheck(false);
					dumpDebFun("<<< ResetAllCalibFactors cancelled");
					return false;
				}

				filename = ofd.FileName;

				// Ask the user if he really wants to upload these calibration factors:
				string text;
				if (curLng == 0)
					text = "Do you want to import all calibration factors from file {0}?";
				else
					text = "Möchten Sie alle Kalibrierungsfaktoren aus Datei {0} importieren?";
				// The default button is No, and the caption is the executing assembly's name. The
				// prompt is English when curLng is 0 and German otherwise.
				if (MessageBox.Show(String.Format(text, filename), System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				{
					this.CallLockCheck(false);
					dumpDebFun("<<< ResetAllCalibFactors cancelled");
					return false;
				}
			}

			// Read and then upload calibration factors
			try
			{
				// Both the return value and DevSerialCalData_OK must be true before any factor is
				// copied.
				if (!checkDevSerialAndCalDate(true, filename) || !DevSerialCalData_OK)
				{
					this.SetLastErr(ERROR_CODE.ERR_INI, "UDMMser.ini file contents error");
					this.CallLockCheck(false);
					return false;
				}

				// Copy cal factors from File to Mem
				for (int i = 0; i < UdmmCfg.GetLength(0); i++)
				{
					// The DevSerialCalData arrays are indexed in step with UdmmCfg. An array
					// shorter than UdmmCfg throws, and the catch below reports it as ERR_INTERNAL.
					UdmmCfg[i].cfg_kVal = DevSerialCalData_kVal[i];
					UdmmCfg[i].cfg_qVal = DevSerialCalData_qVal[i];
				}

				Cursor.Current = Cursors.WaitCursor;
				// Only the first eligible range passes saveCalibDate as true, so the data file is
				// deleted and the date is written once. Each read-back then checks against the
				// file values just cached.
				bool calDatePassed = false;

				// _SetMesCalibFactors() reads cal factors from Mem and saves those into Device
				for (int i = 0; i < UdmmCfg.GetLength(0); i++)
				{
					// Skip TEMP and VDC_0mV, and the special ranges unless enabled
					if (UdmmCfg[i].cfg_mType != UDMM_MEASUREMENTS.UDMM_TEMP && UdmmCfg[i].cfg_mType != UDMM_MEASUREMENTS.UDMM_VDC_0mV // skip those
					&& (i != (int)UDMM_CFGinx.UDMMinx_IDC_300uA && i != (int)UDMM_CFGinx.UDMMinx_IAD_300uA || SpecDeviceON))
					{
						// This skip test mirrors the setter's exclusions except for the
						// zero-address check. A non-skipped entry with a zero k or q address makes
						// the setter fail and aborts the import. Ranges written before the failure
						// keep their new values.
						if (!this._SetMesCalibFactors(UdmmCfg[i].cfg_mType, UdmmCfg[i].cfg_mRange, new MesCalibFactors(UdmmCfg[i].cfg_kVal, UdmmCfg[i].cfg_qVal), !calDatePassed))
						{
							Cursor.Current = Cursors.Default;
							this.SetLastErr(ERROR_CODE.ERR_INI, "UDMMser.ini cannot set calibration factors");
							this.CallLockCheck(false);
							return false;
						}
						calDatePassed = true;
					}
				}

				Cursor.Current = Cursors.Default;
			}
			catch (System.Exception e)
			{
				this.SetLastErr(ERROR_CODE.ERR_INTERNAL, "ResetAllCalibFactors internal error: " + e.Message);
				this.CallLockCheck(false);
				return false;
			}

			this.CallLockCheck(false);

			dumpDebFun("<<< ResetAllCalibFactors OK");
			return true;
		}
		#endregion


		#region Measurement functions
		/// <summary>
		/// Stops any temperature calibration run and clears the stored temperature readout under
		/// its lock. It then starts the measurement with the high-voltage check enabled.
		/// </summary>
		public StartMeasurementResult StartMeasurement(UDMM_MEASUREMENTS mType, double mRange)
		{
			dumpDebFun(String.Format(">>> StartMeasurement(mType={0}, mRange={1})", mType, mRange));
			this.ClearLastErr();
			if (!this.CallLockCheck(true))
				return StartMeasurementResult.MSTAT_ERR;

			this.TempCalibRun_Stop();

			StartMeasurementResult res;
			lock (this.TempCalibLastReadoutLock)
			{
				this.TempCalibLastReadout.Reset();
			}
			res = this._StartMeasurement_(mType, mRange, false, false);

			this.CallLockCheck(false);

			dumpDebFun(String.Format("<<< StartMeasurement() = {0}", res));
			return res;
		}
		/// <summary>
		/// With ignoreHV set, both groups stay 0 in _StartMeasurementFun, so the VAD voltage check
		/// is always skipped.
		/// </summary>
		public StartMeasurementResult StartMeasurementIgnoreHV(UDMM_MEASUREMENTS mType, double mRange)
		{
			dumpDebFun(String.Format(">>> StartMeasurementIgnoreHV(mType={0}, mRange={1})", mType, mRange));
			this.ClearLastErr();
			if (!this.CallLockCheck(true))
				return StartMeasurementResult.MSTAT_ERR;

			this.TempCalibRun_Stop();

			StartMeasurementResult res;
			lock (this.TempCalibLastReadoutLock)
			{
				this.TempCalibLastReadout.Reset();
			}
			// This is the only place for function _StartMeasurement_(UDMM_MEASUREMENTS aMType, double aMRange, bool ignoreHV)  where ignoreHV is true
			res = this._StartMeasurement_(mType, mRange, true, false);

			this.CallLockCheck(false);

			dumpDebFun(String.Format("<<< StartMeasurementIgnoreHV() = {0}", res));
			return res;
		}
		/// <summary>
		/// Turns any exception from the start sequence into MSTAT_ERR with the last error set.
		/// </summary>
		private StartMeasurementResult _StartMeasurement_(UDMM_MEASUREMENTS mType, double mRange, bool ignoreHV, bool addDumpTitle)
		{
			if (addDumpTitle)
				dumpWrite(String.Format("_StartMeasurement_(mType={0}, mRange={1}{2})", mType, mRange, ignoreHV ? ", ignoreHV" : string.Empty));

			this.ClearLastErr();

			try
			{
				return this._StartMeasurementFun(mType, mRange, ignoreHV);
			}
			catch (System.Exception e)
			{
				this.SetLastErr(e);
				return StartMeasurementResult.MSTAT_ERR;
			}
		}
		/// <summary>
		/// Groups the last and the requested type as 0 (other), 1 (IDC/IAD) or 2
		/// (RES/CAP/DIO/TEMP); an expired last type counts as 0. Only when the groups differ does
		/// it measure VAD until the reading is stable, and it refuses with MSTAT_INPHV if the
		/// voltage reaches the limit.
		/// </summary>
		private StartMeasurementResult _StartMeasurementFun(UDMM_MEASUREMENTS mType, double mRange, bool ignoreHV)
		{
			MeasureStop();

			// Stop previous measurement and ... read the measurement type
			int lastType = 0;
			int curType = 0;
			if (!ignoreHV)
			{
				// LastType
				if (lastMType == UDMM_MEASUREMENTS.UDMM_IDC || lastMType == UDMM_MEASUREMENTS.UDMM_IAD)
				{
					// A zero lastMTypeValidTime means the last type never expires, and -1 (set
					// through MTypeValidTime) that it expires at once. Otherwise it expires once the
					// tick count passes the stored time, which may be negative after a long uptime.
					// The subtraction form keeps working when the tick counter wraps.
					if (lastMTypeValidTime != 0 && (lastMTypeValidTime == -1 || GetTickCountNZ() - lastMTypeValidTime > 0))
					{
						dumpWrite("_StartMeasurementFun lastMType=I lost validity");
						lastType = 0;
					}
					else
					{
						lastType = 1;
					}
				}
				else if (lastMType == UDMM_MEASUREMENTS.UDMM_RES || lastMType == UDMM_MEASUREMENTS.UDMM_CAP || lastMType == UDMM_MEASUREMENTS.UDMM_DIO || lastMType == UDMM_MEASUREMENTS.UDMM_TEMP)
				{
					if (lastMTypeValidTime != 0 && (lastMTypeValidTime == -1 || GetTickCountNZ() - lastMTypeValidTime > 0))
					{
						dumpWrite("_StartMeasurementFun lastMType=R lost validity");
						lastType = 0;
					}
					else
					{
						lastType = 2;
					}
				}
				else
				{
					lastType = 0;
				}

				// CurType
				if (mType == UDMM_MEASUREMENTS.UDMM_IDC || mType == UDMM_MEASUREMENTS.UDMM_IAD)
				{
					curType = 1;
				}
				else if (mType == UDMM_MEASUREMENTS.UDMM_RES || mType == UDMM_MEASUREMENTS.UDMM_CAP || mType == UDMM_MEASUREMENTS.UDMM_DIO || mType == UDMM_MEASUREMENTS.UDMM_TEMP)
				{
					curType = 2;
				}
				else
				{
					// A requested type outside both groups forces both groups to 0, so no check is
					// made. For example, going from IDC to VDC skips the check, while going from
					// VDC to IDC (0 to 1) runs it.
					lastType = 0;
					curType = 0;
				}
			}

			// Compare them and if different Check the applied external voltage ...
			if (curType != lastType)
			{
				// Check out max. expected limit
				double limit;
				double stabilizationErr;
				// stabilizationErr is first passed as the VAD range and later divided to give the
				// tolerance. A current target uses range 50 and a 20 V limit; any other target
				// uses range 5 and a 1 V limit.
				if (mType == UDMM_MEASUREMENTS.UDMM_IDC || mType == UDMM_MEASUREMENTS.UDMM_IAD)
				{
					stabilizationErr = 50;
					limit = 20.0;
				}
				else
				{
					stabilizationErr = 5;
					limit = 1.0;
				}

				dumpWrite("_StartMeasurementFun check " + limit.ToString() + "V");
				if (!MeasureStart(UDMM_MEASUREMENTS.UDMM_VAD, stabilizationErr, true))
					return StartMeasurementResult.MSTAT_ERR;

				dumpWrite("_StartMeasurementFun wait stab");
				// The tolerance is one tenth of the range: 50 gives 5.0 V and 5 gives 0.5 V.
				stabilizationErr /= 10.0;

				// wait and check stability
				Thread.Sleep(_CyclicTime_autorange);

				int entryTime = GetTickCountNZ();
				double lastVoltage = -1.0;
				double voltage = -1.0;
				// Polls about every 200 ms until GetStabilizedValue_STABTIME has passed since
				// entryTime. The subtraction form keeps working when the tick counter wraps.
				while (entryTime + GetStabilizedValue_STABTIME - GetTickCountNZ() > 0)
				{
					// Read value
					MeasurementResult res = this.GetMeasurementFun(0, false);
					if (res.valueOK)
					{
						lastVoltage = voltage;
						voltage = res.Value;

						dumpWrite("_StartMeasurementFun val=" + voltage.ToString());
						// We have two readings, check stability
						if (lastVoltage >= 0.0 && System.Math.Abs(voltage - lastVoltage) <= stabilizationErr)
							break;
					}
					else
					{
						// GetMeasurementFun clears the last error before each reading. A non-empty
						// error therefore comes from this reading and aborts; an invalid reading
						// with no error is simply retried.
						string lastErrBak;
						lock (this.LastErrLock)
						{
							lastErrBak = this.LastErrStr;
						}

						// if HW error
						if (lastErrBak != string.Empty)
						{
							dumpWrite("_StartMeasurementFun MSTAT_ERR");
							return StartMeasurementResult.MSTAT_ERR;
						}
					}

					// wait for the next reading, then continue
					Thread.Sleep(200);
				}

				// The loop may end on timeout without reaching stability, and the last two values
				// are judged anyway. For example, with a 20 V limit, readings of 19.9 and 20.1
				// give MSTAT_INPHV.
				if (lastVoltage < 0.0 || voltage < 0.0)
				{
					dumpWrite("_StartMeasurementFun ret MSTAT_ERR - not enough val");
					return StartMeasurementResult.MSTAT_ERR;
				}
				else if (lastVoltage >= limit || voltage >= limit)
				{
					dumpWrite("_StartMeasurementFun ret MSTAT_INPHV");
					return StartMeasurementResult.MSTAT_INPHV;
				}
				else
				{
					dumpWrite("_StartMeasurementFun limit OK");
					// The VAD measurement is stopped before the requested measurement is started.
					MeasureStop();
				}
			}

			// We can continue
			if (!MeasureStart(mType, mRange, true))
				return StartMeasurementResult.MSTAT_ERR;

			return StartMeasurementResult.MSTAT_OK;
		}

		/// <summary>
		/// Cancels any temperature calibration run, stops the measurement and flushes any buffered
		/// dump text.
		/// </summary>
		public bool StopMeasurement()
		{
			dumpDebFun(">>> StopMeasurement()");
			this.ClearLastErr();
			if (!this.CallLockCheck(true))
				return false;

			// Cancel TempCalibRun if running
			this.TempCalibRun_Stop();

			bool res = this.StopMeasurement_();
			// Flush dump file buffer if string pending writing
			dumpFlushBuffering();

			this.CallLockCheck(false);

			dumpDebFun("<<< StopMeasurement() = " + res);
			return res;
		}
		private bool StopMeasurement_()
		{
			try
			{
				this.MeasureStop();
				return true;
			}
			catch (System.Exception e)
			{
				this.SetLastErr(e);
				return false;
			}
		}

		/// <summary>
		/// An active temperature calibration run answers first. While cyclic TEMP reading is active
		/// and _Cyclic_TempCalibDELAY has elapsed, a new run is started instead of a normal
		/// readout. Otherwise a normal reading is taken.
		/// </summary>
		public MeasurementResult GetMeasurement(int mSecTimeout)
		{
			dumpDebFun(String.Format(">>> GetMeasurement(mSecTimeout={0})", mSecTimeout));
			this.ClearLastErr();
			if (!this.CallLockCheck(true))
				return null;

			// TC readout if is in progress:
			MeasurementResult mr = this.TempCalibRun_Check();
			if (mr != null)			// in progress - no need to dump here, TempCalibRun already dumps when MRES is available
			{
				dumpDebFun("<<<GetMeasurement - in calibration");
				this.CallLockCheck(false);
				return mr;
			}

			if (_CyclicReading != null && lastMType == UDMM_MEASUREMENTS.UDMM_TEMP)
			{
				TimeSpan ts = DateTime.Now.Subtract(this._Cyclic_TempCalibTime);
				// Sums the span's components into whole seconds, dropping fractions. For example,
				// 1 h 2 min 5.7 s gives 3725.
				int tms = ts.Seconds + ts.Minutes * 60 + ts.Hours * 3600 + ts.Days * 24 * 3600;
				if (tms > this._Cyclic_TempCalibDELAY)
				{
					this._Cyclic_TempCalibTime = DateTime.Now;		// reset 'last' timer

					// The call lock is released before TempCalibRun_Start, so that run starts
					// without the lock held.
					this.CallLockCheck(false);
					mr = this.TempCalibRun_Start();

					if (mr.valueOK)
						dumpDebFun(String.Format("<<< GetMeasurement(), TempCalibRun_Start() = {0}", mr.ValueString));
					else
						dumpDebFun(String.Format("<<< GetMeasurement(), TempCalibRun_Start() = NOVAL"));

					return mr;
				}
			}

			// Read data into .Value or error message
			mr = this.GetMeasurementFun(mSecTimeout, true);

			// Preserve the value if measuring temperature
			if (lastMType == UDMM_MEASUREMENTS.UDMM_TEMP)
			{
				lock (this.TempCalibLastReadoutLock)
				{
					// TEMP readouts are stored even when valueOK is false.
					this.TempCalibLastReadout = mr;
				}
			}

			this.CallLockCheck(false);

			if (mr.valueOK)
				dumpDebFun(String.Format("<<< GetMeasurement() = {0}", mr.ValueString));
			else
				dumpDebFun(String.Format("<<< GetMeasurement() = NOVAL"));

			return mr;
		}
		/// <summary>
		/// Exceptions become an empty MeasurementResult with the last error set. tempDump is true
		/// only from GetMeasurement; the stabilization loop passes false, so its readings are not
		/// stored through StoreTempInfo.
		/// </summary>
		private MeasurementResult GetMeasurementFun(int mSecTimeout, bool tempDump)
		{
			dumpWrite("GetMeasurementFun(mSecTimeout=" + mSecTimeout.ToString() + ", tempDump=" + tempDump.ToString() + ")");
			this.ClearLastErr();
			try
			{
				MeasurementResult res = this._GetMeasurement_(mSecTimeout);
				// Store temperature info of a valid readout
				if (res.valueOK)
					if (tempDump)
						this.StoreTempInfo(res);
				return res;
			}
			catch (System.Exception e)
			{
				this.SetLastErr(e);
				return new MeasurementResult();
			}
		}
		/// <summary>
		/// Polls MeasureValue every 50 ms until a reading is valid or the deadline passes, with the
		/// timeout capped at 30000 ms. A timeout of 0, as the stabilization loop uses, gives
		/// exactly one attempt.
		/// </summary>
		private MeasurementResult _GetMeasurement_(int mSecTimeout)
		{
			MeasurementResult mr = new MeasurementResult();
			if (mSecTimeout > 30000)
				mSecTimeout = 30000;
			int endTime = this.GetTickCountNZ() + mSecTimeout;
			while (true)
			{
				mr = this.MeasureValue();
				if (mr.valueOK || this.GetTickCountNZ() - endTime >= 0)
					break;
				Thread.Sleep(50);
			}

			if (mr.valueOK)
			{
				const string mask = "GetMeasurement OK: {0} | {1:G} intTemp={2:F2}°C tempProbe={3}mV / {4}°C";
				// Probe values equal to VAL_OL are shown as "---". Probe volts are printed in mV
				// with three decimals.
				dumpWrite(string.Format(mask, mr.ValueString, mr.Value, mr.TempIntCelsius, mr.TempProbeVolts == VAL_OL ? "---" : string.Format("{0:F3}", mr.TempProbeVolts * 1000.0), mr.TempProbeCelsius == VAL_OL ? "---" : string.Format("{0:F2}", mr.TempProbeCelsius)));
			}
			else
			{
				dumpWrite("GetMeasurement: ---");
			}

			return mr;
		}
		#endregion


		#region Dump functions
		/// <summary>
		/// Adds a timestamp and a CRLF line end.
		/// </summary>
		public void dumpWrite(string s)
		{
			this.dumpWrite(s, true, true);
		}
		/// <summary>
		/// Runs under DumpLocker and does nothing while DumpFileName is empty. Buffered mode
		/// collects UTF-8 bytes in DumpFileBuff and flushes through dumpWriteBuff_. Otherwise the
		/// file is opened, appended to and closed on each call.
		/// </summary>
		public void dumpWrite(string s, bool addTime, bool addCRLF)
		{
			lock (DumpLocker)
			{
				if (DumpFileName == string.Empty)
					return;

				try
				{
					DateTime dtn = this.DateTimeMsNow();
					string mils = String.Format("{0}.{1} ", dtn.ToLongTimeString(), (dtn.Millisecond % UDmmLibClass.DumpFileBuffMax).ToString("d3"));

					if (DumpBuffering)
					{
						// Add the string to buffer
						string bufstr = (addTime ? mils : string.Empty) + s + (addCRLF ? "\r\n" : string.Empty);

						// Cut off if the string is too long
						if (bufstr.Length > DumpFileBuffMax)
						{
							// Entries longer than DumpFileBuffMax characters are cut to that
							// length.
							bufstr = bufstr.Substring(0, DumpFileBuffMax);
						}

						// Return if the string is empty
						if (bufstr.Length <= 0)
						{
							return;
						}

						// Flush buffer if the string will not fit into
						if (DumpFileBuff.Count+bufstr.Length > DumpFileBuffMax)
						{
							// The buffer is flushed before the new entry is added, so one entry is
							// never split across two flushes.
							this.dumpWriteBuff_();
						}

						// Add cut-off string to the [end of the] buffer
						byte[] buf = Encoding.UTF8.GetBytes(bufstr);
						DumpFileBuff.AddRange(buf);
					}
					else
					{
						// Open-write-close dump file immediately
						using (StreamWriter outStrm = new StreamWriter(DumpFileName, true))
						{
							if (addTime)
							{
								outStrm.Write(mils);
							}

							outStrm.Write(s);
							if (addCRLF)
							{
								outStrm.Write("\r\n");
							}

							outStrm.Flush();
							outStrm.Close();
						}
					}
				}
				catch
				{
					// Any failure clears DumpFileName, which turns off every later dump write.
					DumpFileName = string.Empty;
				}
			}
		}
		#endregion


		#region Helpful functions
		private string GetPathAdminConf(string adminConfPath)
		{
			string retpath = GetSpecPath(this.ApplicationDataPath, adminConfPath);
			try
			{
				int n = 1;

				using (TextReader reader = new StreamReader(retpath + "\\" + AdminConfFileName))
				{
					string f = String.Empty;
					while ((f = reader.ReadLine()) != null)
					{
						if (n == 22)
						{
							retpath = f;
							CutPathBackslash(ref retpath);
							retpath = GetSpecPath(this.ApplicationDataPath, retpath);
							if (retpath == string.Empty || !Directory.Exists(retpath))
							{
								return string.Empty;
							}

							return retpath;
						}

						n++;
					}

					// Reached only when the file has fewer than 22 lines.
					reader.Close();
				}

			}
			catch
			{
			}

			return string.Empty;
		}
		#endregion
	}
}
