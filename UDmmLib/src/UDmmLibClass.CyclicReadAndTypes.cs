/*
 * Turns the meter's raw register reads into shown measurements during cyclic polling, and holds
 * the small types the library uses for results, range setup, calibration factors and INI files.
 * _CyclicRead runs one poll: it reads the internal temperature and the interrupt flags, then the
 * two counters or the high-resolution ADC as the flag bits allow, and hands each reply to
 * _Cyclic_Parse. _Cyclic_Parse calibrates the reply with the active configuration's k and q and
 * passes the result to _Cyclic_FormatValue. That method filters temperature readings, builds the
 * value text, detects overload and switches ranges by replacing _CyclicCFG and sending its
 * commands. All three share the _Cyclic* instance fields, so counter reads keep their
 * time-base-then-signal order and a range switch resets the trigger state the next poll relies on.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using FTD2XX_NET;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;





namespace UDmmLib
{
    public partial class UDmmLibClass
    {
        /// <summary>
        /// Filters, formats and range-checks one reading of the active configuration, leaving the
        /// number in _CyclicValueVal and the text in _CyclicValueStr. It returns false when a
        /// temperature reading is dropped with no earlier accepted value to fall back on; in that
        /// case the value fields are left untouched. It also returns false when a range-switch
        /// command or its response fails, which happens after the value fields were already set.
        /// </summary>
        private bool _Cyclic_FormatValue(double v)
        {
            // Configurations that don't allow negative values clamp them to zero before any
            // filtering, so a reading of -0.3 becomes 0 here.
            if (!_CyclicCFG.cfg_vNegative)
            {
                if (v < 0) v = 0;
            }

            //TEMPERATURE Only
            if (_CyclicCFG.cfg_measID == _CyclicRead_measID._CyclicRead_measTEMPV)
            {
                // The tick fields use 0 as "not set", so a zero accept time marks the very first
                // temperature reading.
                int tmpTime = GetTickCountNZ();
                bool tmpZero = false;
                if (_CyclicTempTimeOK == 0) { _CyclicTempTimeOK = tmpTime; tmpZero = true; }

                // A value is taken unconditionally on the first reading, or once
                // _CyclicTempv_delayMax has passed since the last accepted one, so a long run of
                // rejected readings cannot hold the display forever. The test compares a
                // difference instead of two sums so that it keeps its meaning when int tick
                // arithmetic wraps.
                if (tmpZero || ((tmpTime - (_CyclicTempTimeOK + _CyclicTempv_delayMax)) > 0))
                {
                    // If during of the first N (3 second) the temperature value can change drastical (2-5 times in 1ms)
                    // This time allows to stabilize the temperature probe after turn on
                    _CyclicTempTimeOK = tmpTime;
                    // Accepting a value resets all filter state: the fallback value, the raw value
                    // used for the jump test, and the pending-overload timer.
                    _CyclicTempValueOK = v;
                    _CyclicTempValuePrev = v;
                    _CyclicTempTimeOL = 0;
                    if (tmpZero)
                        dumpWrite("_Cyclic_FormatValue TEMPV using first value");
                    else
                        dumpWrite(string.Format("_Cyclic_FormatValue TEMPV accepted after {0}ms", _CyclicTempv_delayMax));
                }
                else
                {
                    // An overload reading is believed only if the last accepted value was the same
                    // overload, or if overload readings have been pending for longer than
                    // _CyclicTempv_delayOL. A brief OL spike otherwise shows the last good
                    // temperature.
                    if ((v == VAL_OL) || (v == -VAL_OL))
                    {
                        if ((_CyclicTempValueOK == v) ||
                            ((_CyclicTempTimeOL != 0) && ((tmpTime - (_CyclicTempTimeOL + _CyclicTempv_delayOL)) > 0)))
                        {
                            if (_CyclicTempValueOK == v) dumpWrite("_Cyclic_FormatValue TEMPV OL continues");
                            else dumpWrite(string.Format("_Cyclic_FormatValue TEMPV OL accepted after {0}ms", _CyclicTempv_delayOL));

                            _CyclicTempTimeOK = tmpTime;
                            _CyclicTempValueOK = v;
                            _CyclicTempValuePrev = v;
                            _CyclicTempTimeOL = 0;
                        }
                        else
                        {
                            // Prev always tracks the latest raw reading, even one that is not
                            // shown.
                            _CyclicTempValuePrev = v;
                            // start time of OL acceptance
                            if (_CyclicTempTimeOL == 0)
                            {
                                // The OL timer starts only at the first reading of an overload
                                // run, so the delay counts from when the overload began, not from
                                // the latest reading.
                                _CyclicTempTimeOL = tmpTime;
                            }
                            // if incorrect value
                            if (_CyclicTempValueOK == VAL_NONE)
                            {
                                // Returning false makes _Cyclic_Parse and then _CyclicRead stop
                                // this poll without changing the shown value.
                                dumpWrite("_Cyclic_FormatValue TEMPV OL ignored. No prev value to reuse");
                                return false;
                            }
                            // While an overload is pending, the last accepted temperature is
                            // formatted in its place.
                            v = _CyclicTempValueOK;
                            dumpWrite(string.Format("_Cyclic_FormatValue TEMPV OL ignored. Reusing {0:G}°C", v));
                        }
                    }
                    else
                    {
                        // Normal readings are compared with the previous raw reading, whether
                        // accepted or not, rather than with the last accepted value, so after a
                        // real jump the second close reading gets through. Example with a max
                        // difference of 5: after an accepted 20, a reading of 80 is rejected (20
                        // is reused and prev becomes 80), then 82 is accepted because it lies
                        // within 2 of 80.
                        if (Math.Abs(_CyclicTempValuePrev - v) <= _CyclicTempValueMaxDiff)
                        {
                            _CyclicTempTimeOK = tmpTime;
                            _CyclicTempValueOK = v;
                            _CyclicTempValuePrev = v;
                            _CyclicTempTimeOL = 0;
                            dumpWrite("_Cyclic_FormatValue TEMPV value accepted");
                        }
                        else
                        {
                            // When nothing has been accepted yet and the jump is too large, the
                            // reading is dropped but still becomes the comparison base for the
                            // next one.
                            if (_CyclicTempValueOK == VAL_NONE)
                            {
                                dumpWrite(string.Format("_Cyclic_FormatValue TEMPV val-difference too big (new={0:G} prev={1:G}). No prev value to reuse", v, _CyclicTempValuePrev));
                                _CyclicTempValuePrev = v;
                                return false;
                            }
                            // If difference is too big, reuse old (OK only ignore too big values) 
                            dumpWrite(string.Format("_Cyclic_FormatValue TEMPV val-difference too big (new={0:G} prev={1:G}). Reusing {2:G}°C", v, _CyclicTempValuePrev, _CyclicTempValueOK));
                            // The raw value becomes the comparison base, while the last accepted
                            // value is what gets shown.
                            _CyclicTempValuePrev = v;
                            v = _CyclicTempValueOK;
                        }
                    }
                }
            }

            // _CyclicValueVal holds the value before cfg_factor is divided out. The overload and
            // down-switch tests below compare this undivided value with the range, while the text
            // uses the divided one.
            _CyclicValueVal = v;

            // APPLY calibration factor
            v /= _CyclicCFG.cfg_factor;

            // The overload threshold is the range times FACTOR_OL, or times FACTOR_OL_DIO for the
            // diode measurement type.
            double fData;
            if (_CyclicCFG.cfg_mType == UDMM_MEASUREMENTS.UDMM_DIO)
            {
                fData = _CyclicCFG.cfg_mRange * FACTOR_OL_DIO;
            }
            else
            {
                fData = _CyclicCFG.cfg_mRange * FACTOR_OL;
            }

            bool doRangeSwitch = false;
            // An overload clears the down-switch timer so a down-switch cannot follow straight
            // after it, and stores ±VAL_OL with the sign of the reading.
            if (Math.Abs(_CyclicValueVal) > fData)
            {
                _CyclicTimeValMIN = 0;
                if (_CyclicValueVal < 0)
                {
                    _CyclicValueStr = "-OL " + _CyclicCFG.cfg_unit;
                    _CyclicValueVal = -VAL_OL;
                }
                else
                {
                    _CyclicValueStr = "OL " + _CyclicCFG.cfg_unit;
                    _CyclicValueVal = VAL_OL;
                }

                // Switching up needs a lasting overload: the first overload only records its time,
                // and a later poll steps to the next entry of UdmmCfg once more than
                // _CyclicTime_autorange has passed. cfg_isAutoNext may only be set on entries that
                // have a following entry.
                if (_CyclicAutorange && (_CyclicCFG.cfg_isAutoNext))
                {
                    if (_CyclicTimeValOL == 0)
                    {
                        _CyclicTimeValOL = GetTickCountNZ();
                    }
                    else
                    {
                        if (GetTickCountNZ() - (_CyclicTimeValOL + _CyclicTime_autorange) > 0)
                        {
                            _CyclicCFGinx++;
                            doRangeSwitch = true;
                            dumpWrite("_Cyclic_FormatValue - autorange UP");
                        }
                    }
                }
            }
            else
            {
                _CyclicTimeValOL = 0;
                // Builds a format such as "{0:F3} " from cfg_decimals, so with 3 decimals and unit
                // "V" a value of 1.23456 becomes "1.235 V". The decimal separator follows the
                // current culture.
                string numberFormat = "{0:F" + string.Format("{0:D}", _CyclicCFG.cfg_decimals) + "} ";
                _CyclicValueStr = string.Format(numberFormat, v) + _CyclicCFG.cfg_unit;

                // The down-switch threshold comes from the previous entry: a value below that
                // entry's range times FACTOR_MIN, held for more than _CyclicTime_autorange, moves
                // one entry back. The previous entry is read without a bounds check, so
                // cfg_isAutoPrev may only be set where index _CyclicCFGinx - 1 exists.
                if (_CyclicAutorange && _CyclicCFG.cfg_isAutoPrev)
                {
                    UDMM_CFG tmpCFG_preview = UdmmCfg[_CyclicCFGinx - 1];
                    double fDSwitch = tmpCFG_preview.cfg_mRange * FACTOR_MIN;
                    if (Math.Abs(_CyclicValueVal) < fDSwitch)
                    {
                        if (_CyclicTimeValMIN == 0)
                        {
                            _CyclicTimeValMIN = GetTickCountNZ();
                        }
                        else
                        {
                            if (GetTickCountNZ() - (_CyclicTimeValMIN + _CyclicTime_autorange) > 0)
                            {
                                _CyclicCFGinx--;
                                doRangeSwitch = true;
                                dumpWrite("_Cyclic_FormatValue - autorange DOWN");
                            }
                        }
                    }
                }
            }


            // A switch makes the new entry active and restarts both autorange timers. It also
            // clears the interrupt-flag copy and the counter-trigger flags, so the next
            // _CyclicRead sees the counter as untriggered and pulses FQRST_ again with the new
            // settings.
            if (doRangeSwitch)
            {
                _CyclicCFG = UdmmCfg[_CyclicCFGinx];
                _CyclicTimeValOL = 0;
                _CyclicTimeValMIN = 0;
                //clear some static for _Cyclic_SetCommand
                _Cyclic_regINTRG = 0;
                _Cyclic_cntTriggered = false;
                _Cyclic_cntTriggeredTime = 0;

                //write commands to change the ranges
                for (int inx = 0; inx < _CyclicCFG.cfg_cmd.GetLength(0); inx++)
                {
                    // Each command row of the new entry is sent in order, and each is followed by
                    // reading a 5-byte response matched on the command's first byte. A failed
                    // write returns at once; a failed read also records ERR_MESSTART.
                    if (!writeDevCmd(_CyclicCFG.cfg_cmd[inx])) return false;   //setting new range

                    //getting resposnbes (as in _Cyclic_Send without ExecDelay
                    byte[] buf = new byte[5];
                    if (!readDevCmd(buf, _CyclicCFG.cfg_cmd[inx][0]))          //getting the response
                    {
                        SetLastErr(ERROR_CODE.ERR_MESSTART);
                        return false;
                    }
                } //for

                // lastMRange follows the active range only after every command and response
                // succeeded.
                lastMRange = _CyclicCFG.cfg_mRange;
            }

            return true;
        }

        /// <summary>
        /// Decodes the reply of the read sequence named by aIdx; _CyclicRead calls it right after
        /// the matching _Cyclic_Send. The counters feed capacitance and frequency, and the
        /// high-resolution ADC feeds the other measurements, including temperature, each through
        /// _Cyclic_FormatValue. It returns false only when _Cyclic_FormatValue does or when a
        /// temperature reading arrives before calibration. Unlisted indices change nothing and
        /// return true.
        /// </summary>
        private bool _Cyclic_Parse(_CyclicRead_INX aIdx)
        {
            double tempFloat0;
            double tempFloat1;

            int tempInt0;
            int tempInt1;

            switch (aIdx)
            {
                // The time-based counter (ktb) value.
                // 24 Mhz internal pluse 
                case _CyclicRead_INX._CyclicRead_TCNT:
                    // Only ktb is stored here, and the signal-counter case divides by it, so the
                    // time-based counter has to be parsed first within the same poll.
                    _Cyclic_ktb = (int)_Cyclic_GetDWordData(1);
                    dumpWrite("_Cyclic_Parse Time-based counter value " + nameof(_Cyclic_ktb) + "=" + _Cyclic_ktb);
                    break;


                //The signal counter value (ksg)
                // the frequency of measured signal
                case _CyclicRead_INX._CyclicRead_SCNT:
                    // ksg is stored even when neither capacitance nor frequency is active.
                    _Cyclic_ksg = (int)_Cyclic_GetDWordData(1);
                    dumpWrite("_Cyclic_Parse Signal counter value " + nameof(_Cyclic_ksg) + "=" + _Cyclic_ksg);

                    //calculate capacitance
                    if ((_CyclicCFG.cfg_measID == _CyclicRead_measID._CyclicRead_measCAP) && (_Cyclic_ksg != 0))
                    {
                        // capacitance = Cx / Cs (measured)
                        // capacitance = measured_freq  /  ref_freq
                        // capacitance =    Fx  /  Fs
                        tempFloat0 = (double)_Cyclic_ktb / (double)_Cyclic_ksg;

                        // Capacitance uses the ratio ktb/ksg, the time-base ticks per signal
                        // cycle, which is proportional to the signal period. Example: ktb=24000
                        // and ksg=100 give 240; with k=1 and q=0 that stays 240, and the next step
                        // scales it to 2.4e-10.
                        tempFloat1 = _CyclicCFG.cfg_kVal * tempFloat0 + _CyclicCFG.cfg_qVal;
                        // The 1e-12 scale is applied after k and q, so those factors work in units
                        // twelve orders of magnitude larger than the value passed on.
                        tempFloat1 *= 1e-12;
                        dumpWrite(string.Format("_Cyclic_Parse Capacitance: tempFloat0 = {0:G}  calib-val = {1:G} {2}", tempFloat0, tempFloat1, _CyclicCFG.cfg_unit));

                        if (!_Cyclic_FormatValue(tempFloat1))
                        {
                            return false;
                        }
                    }

                    //calculate frequency
                    if ((_CyclicCFG.cfg_measID == _CyclicRead_measID._CyclicRead_measFREQ)
                        && (_Cyclic_ksg != 0) && (_Cyclic_ktb != 0))
                    {
                        //Hz
                        tempFloat0 = (double)_Cyclic_ksg / (double)_Cyclic_ktb;

                        // Frequency uses the inverse ratio ksg/ktb, signal cycles per time-base
                        // tick, so k has to carry the tick rate to give cycles per second.
                        // Example: 1000 cycles over 24,000,000 ticks give about 4.17e-5, and with
                        // k=24e6 and q=0 that is 1000. If either counter is zero, no value is
                        // produced in this poll.
                        tempFloat1 = _CyclicCFG.cfg_kVal * tempFloat0 + _CyclicCFG.cfg_qVal;
                        dumpWrite(string.Format("_Cyclic_Parse Frequency: tempFloat0 = {0:G}  calib-val = {1:G} {2}", tempFloat0, tempFloat1, _CyclicCFG.cfg_unit));

                        if (!_Cyclic_FormatValue(tempFloat1))
                        {
                            return false;
                        }
                    }

                    break;

                //High-resolution ADC conversion data, low byte always zero
                case _CyclicRead_INX._CyclicRead_ADCH:
                    tempFloat0 = _Cyclic_GetFloatFrom3B(_Cyclic_GetDWordData(1));

                    // The ADC value is calibrated with k and q before any measurement-specific
                    // handling, so for temperature the factors act on the probe voltage, not on
                    // degrees.
                    tempFloat1 = _CyclicCFG.cfg_kVal * tempFloat0 + _CyclicCFG.cfg_qVal;
                    dumpWrite(string.Format("_Cyclic_Parse High-resolution ADC: tempFloat0 = {0:G}  calib-val = {1:G} [{2}]", tempFloat0, tempFloat1, _CyclicCFG.cfg_unit));

                    //we could try to calculate temperature inside _Cyclic_FormatValue, but using any calibration factor will kill that case
                    if (_CyclicCFG.cfg_measID == _CyclicRead_measID._CyclicRead_measTEMPV)
                    {
                        // For temperature, the calibrated value is taken as the probe voltage, and
                        // both it and its u_to_t_k temperature are kept in fields.
                        _Cyclic_TempProbeVolt = tempFloat1;
                        _Cyclic_TempProbeCelsius = u_to_t_k(tempFloat1);

                        // Until _Cyclic_TempCalibrated is true, temperature readings are dropped
                        // and the poll returns false.
                        if (!_Cyclic_TempCalibrated)
                        {
                            dumpWrite("_Cyclic_Parse TEMPV not calibrated yet");
                            return false;
                        }
                        
                        // OL from either source wins over the sum: a terminal-element temperature
                        // of VAL_OL means no probe, and a probe temperature of VAL_OL means the
                        // voltage is above u_to_t_k's upper limit. Otherwise the result is the
                        // terminal-element temperature plus the probe's converted temperature, for
                        // example 23.5 + 100.2 = 123.7.
                        if (_Cyclic_TempTElemCelsius == VAL_OL)
                        {
                            dumpWrite("_Cyclic_Parse TEMPV probe not connected - make OL");
                            tempFloat1 = VAL_OL;
                        }
                        else if (_Cyclic_TempProbeCelsius == VAL_OL)
                        {
                            dumpWrite("_Cyclic_Parse TEMPV incorrect voltage from the probe - make OL");
                            tempFloat1 = VAL_OL;
                        }
                        else
                        {
                            tempFloat1 = _Cyclic_TempTElemCelsius + _Cyclic_TempProbeCelsius;
                        }
                        if (tempFloat1 == VAL_OL) dumpWrite("_Cyclic_Parse TEMPV: OL");
                        else dumpWrite(string.Format("_Cyclic_Parse TEMPV: {0:G}°C", tempFloat1));
                    }
                    // Every ADC reading, temperature or not, ends in _Cyclic_FormatValue, which
                    // for temperature also applies the settling and jump filter.
                    if (!_Cyclic_FormatValue(tempFloat1)) return false;
                    break;

                //Internal temperature data, 
                //means “the current internal temperature” - “the internal temperature when the power was turned on”.
                //and 16bit is (data / 10) °C.
                case _CyclicRead_INX._CyclicRead_ITEMP:
                    tempFloat1 = _Cyclic_GetWordData(1);
                    // "/ 10" from Spec
                    tempFloat1 /= 10;
                    dumpWrite(string.Format("_Cyclic_Parse ITEMP mom = {0:F1}°C", tempFloat1));

                    // averaging of temperature measurement
                    if (_Cyclic_TempIntAverageN == TempIntAverage_MAX)
                    {
                        // Moving average over at most TempIntAverage_MAX samples: when the buffer
                        // is full, each sample shifts down one slot, dropping the oldest, before
                        // the new one is appended. Example with a size of 3 holding 20.0, 20.2 and
                        // 20.4: a new 20.6 leaves 20.2, 20.4, 20.6 with an average of 20.4.
                        for (tempInt0 = 1; tempInt0 < _Cyclic_TempIntAverageN; tempInt0++)
                        {
                            _Cyclic_TempIntAverage[tempInt0 - 1] = _Cyclic_TempIntAverage[tempInt0];
                        }
                        _Cyclic_TempIntAverageN--;
                    }
                    _Cyclic_TempIntAverage[_Cyclic_TempIntAverageN++] = tempFloat1;
                    _Cyclic_TempIntCelsius = 0;
                    for (tempInt1 = 0; tempInt1 < _Cyclic_TempIntAverageN; tempInt1++)
                    {
                        _Cyclic_TempIntCelsius += _Cyclic_TempIntAverage[tempInt1];
                    }
                    // The count is at least 1 here because a sample was just appended, so the
                    // division is never by zero.
                    _Cyclic_TempIntCelsius /= _Cyclic_TempIntAverageN;
                    dumpWrite(string.Format("_Cyclic_Parse ITEMP avr = {0:F2}°C", _Cyclic_TempIntCelsius));
                    // The averaged internal temperature is also kept as an equivalent probe
                    // voltage through t_to_u_k.
                    _Cyclic_TempIntVolt = t_to_u_k(_Cyclic_TempIntCelsius);

                    break;

                //Interrupt flag, 8bit
                case _CyclicRead_INX._CyclicRead_INTR:
                    // Only the flag byte is kept; _CyclicRead tests bit 0x80 on it to read the
                    // counters and bit 0x10 to read the high-resolution ADC.
                    _Cyclic_regINTRG = _Cyclic_GetByteData(1);
                    break;

                // Any other index parses nothing and still reports success.
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Converts a Celsius temperature to probe voltage with one sixth-degree polynomial valid
        /// from -60 to 110. Below that range it returns -1e32, and above it VAL_OL. At 0 degrees
        /// only the constant term remains, -3.452234e-07.
        /// </summary>
        private double t_to_u_k(double input_t)
        {
            if (input_t < -60.0) { return -1e32; }
            if (input_t > 110.0) { return VAL_OL; }
            return -1.886688e-17 * Math.Pow(input_t, 6)
                   + 1.835143e-15 * Math.Pow(input_t, 5)
                   + 1.908625e-13 * Math.Pow(input_t, 4)
                   - 1.309092e-10 * Math.Pow(input_t, 3)
                   + 2.651927e-08 * Math.Pow(input_t, 2)
                   + 3.944014e-05 * input_t
                   - 3.452234e-07;
        }

        /// <summary>
        /// Converts probe voltage to temperature with five seventh-degree segments chosen by
        /// voltage. Each segment is evaluated in the offset from its own lower boundary, so its
        /// constant term is the temperature at that boundary. Outside -0.006404 to 0.054886 it
        /// returns -1e32 below and VAL_OL above. Example: 0.006540 fails the &lt; 0.006540 test,
        /// lands in the fourth segment with offset 0, and returns 159.994017393.
        /// </summary>
        private double u_to_t_k(double input_u)
        {
            if (input_u < -0.006404) { return -1e32; }
            if (input_u > 0.054886) { return VAL_OL; }
            // The tests run upward, so each segment only needs its upper bound; the inner
            // boundaries are -0.006035, -0.003852, 0.006540 and 0.025755.
            if (input_u < -0.006035)
            {
                double a1 = input_u + 0.006404;
                return +6.83611971762e+25 * Math.Pow(a1, 7)
                       - 1.02175308518e+23 * Math.Pow(a1, 6)
                       + 6.41617471747e+19 * Math.Pow(a1, 5)
                       - 2.24135983867e+16 * Math.Pow(a1, 4)
                       + 4.9966782555e+12 * Math.Pow(a1, 3)
                       - 8.48381881028e+08 * Math.Pow(a1, 2)
                       + 204134.851435 * a1
                       - 249.994906429;
            }
            if (input_u < -0.003852)
            {
                double a1 = input_u + 0.006035;
                return +3.16973882285e+20 * Math.Pow(a1, 7)
                       - 2.83420681707e+18 * Math.Pow(a1, 6)
                       + 1.07215659358e+16 * Math.Pow(a1, 5)
                       - 2.28933386823e+13 * Math.Pow(a1, 4)
                       + 3.22669043947e+10 * Math.Pow(a1, 3)
                       - 3.73938763549e+07 * Math.Pow(a1, 2)
                       + 74566.8670816 * a1
                       - 209.998257968;
            }
            if (input_u < +0.006540)
            {
                double a1 = input_u + 0.003852;
                return -2.1684558016e+15 * Math.Pow(a1, 7)
                       + 1.98235133719e+13 * Math.Pow(a1, 6)
                       + 1.10831226213e+12 * Math.Pow(a1, 5)
                       - 2.77211763695e+10 * Math.Pow(a1, 4)
                       + 3.19758782895e+08 * Math.Pow(a1, 3)
                       - 2.32096646891e+06 * Math.Pow(a1, 2)
                       + 34080.2632182 * a1
                       - 109.990983542;
            }

            if (input_u < 0.025755)
            {
                double a1 = input_u - 0.006540;
                return -2.65976811773e+14 * Math.Pow(a1, 7)
                       + 1.96751947587e+13 * Math.Pow(a1, 6)
                       - 5.80616758201e+11 * Math.Pow(a1, 5)
                       + 8.64753912455e+09 * Math.Pow(a1, 4)
                       - 6.46276960229e+07 * Math.Pow(a1, 3)
                       + 129589.234678 * Math.Pow(a1, 2)
                       + 24962.0593726 * a1
                       + 159.994017393;
            }
            {
                // The last segment runs from 0.025755 up to the 0.054886 limit checked above; the
                // bare block only scopes a1.
                double a1 = input_u - 0.025755;
                return -6.84521329424e+12 * Math.Pow(a1, 7)
                       + 5.88326138117e+11 * Math.Pow(a1, 6)
                       - 1.71204250823e+10 * Math.Pow(a1, 5)
                       + 1.90236361213e+08 * Math.Pow(a1, 4)
                       + 705683.475199 * Math.Pow(a1, 3)
                       + 38293.5920321 * Math.Pow(a1, 2)
                       + 23566.9838728 * a1
                       + 619.999803525;
            }
        }

        /// <summary>
        /// Runs one poll and returns false as soon as any send or parse fails, leaving the later
        /// reads of that poll undone. The internal temperature and the flag register are read on
        /// every call; the counters or the counter trigger, and the ADC, depend on the flag bits
        /// just read.
        /// </summary>
        private bool _CyclicRead()
        {
            dumpWrite("_Cyclic Read temperature and processor's ADC");
            if (!_Cyclic_Send(_Cyclic_mSeqR[(int)_CyclicRead_INX._CyclicRead_ITEMP]))//Internal temperature data.
            {
                return false;
            }
            if (!_Cyclic_Parse(_CyclicRead_INX._CyclicRead_ITEMP))
            {
                return false;
            }

            //Clear 0x7003 bit4(INSTAVLD_) by reading this configured register
            dumpWrite("_Cyclic Read intrpt flag");
            // _Cyclic_Parse stores the flags in _Cyclic_regINTRG, which the rest of this poll
            // tests.
            if (!_Cyclic_Send(_Cyclic_mSeqR[(int)_CyclicRead_INX._CyclicRead_INTR]))
            {
                return false;
            }
            if (!_Cyclic_Parse(_CyclicRead_INX._CyclicRead_INTR))
            {
                return false;
            }

            // When bit 0x80 is set, both counters are read, time-based first, because the
            // signal-counter parse divides by ktb. Clearing the trigger flag afterwards lets the
            // next poll without the bit start a new count.
            if( (_Cyclic_regINTRG & 0x80)!= 0 )
            {
                //Clear (avoid overflow) the time-based counter
                //  TCNTSTR_QBWR IS GLOBAL
                dumpWrite("_Cyclic Read time-based counter");
                //TCNTSTR_QBWR IS GLOBAL
                if (!_Cyclic_Send(_Cyclic_mSeqR[(int)_CyclicRead_INX._CyclicRead_TCNT]))
                {
                    return false;
                }
                if (!_Cyclic_Parse(_CyclicRead_INX._CyclicRead_TCNT))
                {
                    return false;
                }

                //Clear (avoid overflow) the signal counter
                //  SCNTSTR_QBWR IS GLOBAL
                dumpWrite("_Cyclic Read signal counter");
                //SCNTSTR_QBWR IS GLOBAL
                if (!_Cyclic_Send(_Cyclic_mSeqR[(int)_CyclicRead_INX._CyclicRead_SCNT]))
                {
                    return false;
                }
                if (!_Cyclic_Parse(_CyclicRead_INX._CyclicRead_SCNT))
                {
                    return false;
                }

                _Cyclic_cntTriggered = false; //reset cntTriggered
            }
            else
            {
                // The counter is started only once per count, by pulsing FQRST_ low and then high.
                if (!_Cyclic_cntTriggered)
                {
                    //Start frequency counter using
                    dumpWrite("_Cyclic Trigger frequency counter - Reset FQRST_ bit to 0");
                    // Row 7 of the configuration's commands carries FQRST_ as bit 0x2 of byte 2.
                    // The bit changes act on the array stored in the configuration, so it keeps
                    // FQRST_ at 1 afterwards, and each later pulse clears and sets the same bit
                    // again.
                    byte[] bufSetResetFQRST = _CyclicCFG.cfg_cmd[6+1]; //+1 because CFGDATA[7:0]
                    //FQRST_=0  
                    bufSetResetFQRST[2] &= (0xff & ~(0x2));

                    if (!_Cyclic_Send(bufSetResetFQRST))
                    {
                        return false;
                    }

                    dumpWrite("_Cyclic Trigger frequency counter - Set FQRST_ to 1");
                    //FQRST_=1
                    bufSetResetFQRST[2] |= 0x2;
                    if (!_Cyclic_Send(bufSetResetFQRST))
                    {
                        return false;
                    }

                    _Cyclic_cntTriggered = true;
                    // The trigger time starts the timeout that forces a value when bit 0x80
                    // doesn't come.
                    _Cyclic_cntTriggeredTime = GetTickCountNZ();
                }
                else
                {
                    // While the counter is triggered but bit 0x80 has not come within
                    // _Cyclic_cntTriggeredTimeout, a substitute value is formatted. Capacitance
                    // gets range times FACTOR_OL plus 1, just over the non-diode overload
                    // threshold, so it shows OL and can start an autorange up; frequency shows 0.
                    // Other measurements get no value. Restarting the timer repeats the substitute
                    // once per timeout.
                    if (GetTickCountNZ() - (_Cyclic_cntTriggeredTime + _Cyclic_cntTriggeredTimeout) >= 0)
                    {
                        //Interruption not comes for 1.5 sec, force OL
                        switch (_CyclicCFG.cfg_measID)
                        {
                            case _CyclicRead_measID._CyclicRead_measCAP:
                                dumpWrite("_Cyclic no intrpt comes for 1.5s - force OL [F]");
                                if (!_Cyclic_FormatValue(_CyclicCFG.cfg_mRange * FACTOR_OL + 1)) return false;
                                break;
                            case _CyclicRead_measID._CyclicRead_measFREQ:
                                dumpWrite("_Cyclic no intrpt comes for 1.5s - force OL [Hz]");
                                if (!_Cyclic_FormatValue(0)) return false;
                                break;
                        }
                        _Cyclic_cntTriggeredTime = GetTickCountNZ();
                    }
                }
            }

            // Bit 0x10 is tested apart from the counter branch, so a single poll can read both the
            // counters and the ADC.
            if ((_Cyclic_regINTRG & 0x10)!=0)
            {
                //INSTA<0> High resolution ADC conversion completion flag
                dumpWrite("_Cyclic INSTA<0> = 1 => Read ADC high-resolution");
                if (!_Cyclic_Send(_Cyclic_mSeqR[(int)_CyclicRead_INX._CyclicRead_ADCH]))
                {
                    return false;
                }
                if (!_Cyclic_Parse(_CyclicRead_INX._CyclicRead_ADCH))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The fixed Guid and AutoDual class interface expose this result to COM clients.
        /// Temperature fields start at VAL_OL and stay there until a reading fills them.
        /// </summary>
        [Guid("5A4D6FA5-F38F-3D12-B5FB-52E224DD9005"), ClassInterface(ClassInterfaceType.AutoDual)]
        public class MeasurementResult
        {
            private string _ValueString = string.Empty;
            private double _Value = 0;
            private bool _valueOK = false;
            private int _Precision = 0;
            private double _Range = 0;
            private string _RangeString = string.Empty;
            /// <summary>
            /// Copy doesn't take this flag from its source; it always clears it on the target.
            /// </summary>
            private bool _IsCopied = false;
            private double _TempIntCelsius = VAL_OL;
            private double _TempTElemCelsius = VAL_OL;
            private double _TempTElemOhm = VAL_OL;
            private double _TempDiffCelsius = VAL_OL;
            private double _TempProbeVolts = VAL_OL;
            private double _TempProbeCelsius = VAL_OL;

            public string ValueString { get { return _ValueString; } set { _ValueString = value; } }
            public double Value { get { return _Value; } set { _Value = value; } }
            public bool valueOK { get { return _valueOK; } set { _valueOK = value; } }
            public int Precision { get { return _Precision; } set { _Precision = value; } }
            public double Range { get { return _Range; } set { _Range = value; } }
            public string RangeString { get { return _RangeString; } set { _RangeString = value; } }
            public bool IsCopied { get { return _IsCopied; } set { _IsCopied = value; } }

            public double TempIntCelsius { get { return _TempIntCelsius; } set { _TempIntCelsius = value; } }
            public double TempTElemCelsius { get { return _TempTElemCelsius; } set { _TempTElemCelsius = value; } }
            public double TempTElemOhm { get { return _TempTElemOhm; } set { _TempTElemOhm = value; } }
            public double TempDiffCelsius { get { return _TempDiffCelsius; } set { _TempDiffCelsius = value; } }
            public double TempProbeVolts { get { return _TempProbeVolts; } set { _TempProbeVolts = value; } }
            public double TempProbeCelsius { get { return _TempProbeCelsius; } set { _TempProbeCelsius = value; } }

            /// <summary>
            /// Copies every field from src except IsCopied, which it sets to false; src must not be
            /// null.
            /// </summary>
            public void Copy(MeasurementResult src)
            {
                this._ValueString = src._ValueString;
                this._Value = src._Value;
                this._valueOK = src._valueOK;
                this._Precision = src._Precision;
                this._Range = src._Range;
                this._RangeString = src._RangeString;
                this._IsCopied = false;

                this._TempIntCelsius = src._TempIntCelsius;
                this._TempTElemCelsius = src._TempTElemCelsius;
                this._TempTElemOhm = src._TempTElemOhm;
                this._TempDiffCelsius = src._TempDiffCelsius;
                this._TempProbeVolts = src._TempProbeVolts;
                this._TempProbeCelsius = src._TempProbeCelsius;
            }

            /// <summary>
            /// Restores exactly the values the field initializers give a new instance.
            /// </summary>
            public void Reset()
            {
                this._ValueString = string.Empty;
                this._Value = 0;
                this._valueOK = false;
                this._Precision = 0;
                this._Range = 0;
                this._RangeString = string.Empty;
                this._IsCopied = false;
                this._TempIntCelsius = VAL_OL;
                this._TempTElemCelsius = VAL_OL;
                this._TempTElemOhm = VAL_OL;
                this._TempDiffCelsius = VAL_OL;
                this._TempProbeVolts = VAL_OL;
                this._TempProbeCelsius = VAL_OL;
            }
            /// <summary>
            /// Lets a result be used wherever a string is expected, yielding ValueString; a null
            /// result throws NullReferenceException.
            /// </summary>
            public static implicit operator string(MeasurementResult instance)
            {
                return instance.ValueString;
            }
        }

        // Config
        private class FT_DATA_BITS
        {
            /// <summary>
            /// Numeric codes for serial-port setup with the FTD2XX_NET driver.
            /// </summary>
            public const byte FT_BITS_7 = 7;
            public const byte FT_BITS_8 = 8;
        }
        private class FT_PARITY
        {
            public const byte FT_PARITY_EVEN = 2;
            public const byte FT_PARITY_MARK = 3;
            public const byte FT_PARITY_NONE = 0;
            public const byte FT_PARITY_ODD = 1;
            public const byte FT_PARITY_SPACE = 4;
        }
        private class FT_STOP_BITS
        {
            /// <summary>
            /// Stop-bit codes are not bit counts: one stop bit is 0 and two are 2.
            /// </summary>
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }
        private class FT_FLOW_CONTROL
        {
            /// <summary>
            /// Flow-control codes are separate single-bit values, 0x100, 0x200 and 0x400, with 0
            /// for none.
            /// </summary>
            public const ushort FT_FLOW_DTR_DSR = 512;
            public const ushort FT_FLOW_NONE = 0;
            public const ushort FT_FLOW_RTS_CTS = 256;
            public const ushort FT_FLOW_XON_XOFF = 1024;
        }

        /// <summary>
        /// One measurement range entry; its position in UdmmCfg sets the entries that autorange
        /// steps up or down to.
        /// </summary>
        private struct UDMM_CFG
        {
            public UDMM_MEASUREMENTS cfg_mType;
            public double cfg_mRange;
            public bool cfg_isSingleRange; //skip range switch if not AUTOEXT
            public string cfg_unit;
            public double cfg_factor;
            public bool cfg_isAutoPrev;
            public bool cfg_isAutoNext;

            public _CyclicRead_measID cfg_measID;
            public double cfg_gain;
            public int cfg_decimals;
            public ushort cfg_kAddr;
            public ushort cfg_qAddr;
            public bool cfg_vNegative;
            public double cfg_kVal;
            public double cfg_qVal;

            /// <summary>
            /// Rows are sent in order on a range switch, and each row's first byte selects its
            /// response. Row 7 also carries the FQRST_ bit that _CyclicRead pulses.
            /// </summary>
            public byte[][] cfg_cmd;

            /// <summary>
            /// A negative range marks a single-range entry: -20 gives cfg_mRange 20 with
            /// cfg_isSingleRange true, while zero and positive ranges stay multi-range.
            /// </summary>
            public UDMM_CFG(UDMM_MEASUREMENTS _cfg_mType, double _cfg_mRange, string _cfg_unit, double _cfg_factor,
                                bool _cfg_isAutoPrev, bool _cfg_isAutoNext, _CyclicRead_measID _cfg_measID,
                                double _cfg_gain, int _cfg_decimals, ushort _cfg_kAddr, ushort _cfg_qAddr,
                                bool _cfg_vNegative, byte[][] _cfg_cmd)
            {
                cfg_mType = _cfg_mType;
                if (_cfg_mRange >= 0)
                {
                    cfg_isSingleRange = false;
                    cfg_mRange = _cfg_mRange;
                }
                else
                {
                    cfg_isSingleRange = true;
                    cfg_mRange = -_cfg_mRange;
                }
                cfg_unit = _cfg_unit;
                cfg_factor = _cfg_factor;
                cfg_isAutoPrev = _cfg_isAutoPrev;
                cfg_isAutoNext = _cfg_isAutoNext;
                cfg_measID = _cfg_measID;
                cfg_gain = _cfg_gain;
                cfg_decimals = _cfg_decimals;
                cfg_kAddr = _cfg_kAddr;
                cfg_qAddr = _cfg_qAddr;
                cfg_vNegative = _cfg_vNegative;
                // Calibration starts as the identity, k=1 and q=0, so k*x+q returns x unchanged
                // until other factors are stored.
                cfg_kVal = 1.0;
                cfg_qVal = 0.0;
                cfg_cmd = _cfg_cmd;
            }
        }

        /// <summary>
        /// Calibration factors (k, q) of a measurement
        /// </summary>
        public class MesCalibFactors
        {
            /// <summary>
            /// The pair forms value = k*raw + q, the form _Cyclic_Parse applies.
            /// </summary>
            private double _kVal;
            private double _qVal;
            public double kVal { get { return _kVal; } set { _kVal = value; } }
            public double qVal { get { return _qVal; } set { _qVal = value; } }
            public MesCalibFactors(double __kVal, double __qVal)
            {
                _kVal = __kVal;
                _qVal = __qVal;
            }
        }


        /// <summary>
        /// Error code with description
        /// </summary>
        private struct ERROR_CODE_STR
        {
            public string err_description;
            public ERROR_CODE err_code;
            public ERROR_CODE_STR(ERROR_CODE _err_code, string _err_description)
            {
                this.err_code = _err_code;
                this.err_description = _err_description;
            }
        }



        // allow to identify the type of element, connected to terminals (alpha-sensor or thermocouple)
        private struct _Cyclic_TempDioCurve_STR
        {
            /// <summary>
            /// One curve point that pairs a temperature with a resistance.
            /// </summary>
            public double vTemp;
            public double vRes;
            public _Cyclic_TempDioCurve_STR(double _vTemp, double _vRes)
            {
                vTemp = _vTemp;
                vRes = _vRes;
            }
        }


        /// <summary>
        /// INI FILE OPERATIONS
        /// </summary>
        private partial class IniFile
        {
            public string FilePath;
            /// <summary>
            /// Chooses how Escape treats parameter values when the file is saved.
            /// </summary>
            private bool myUseEscapeChar;
            /// <summary>
            /// Sections are written after the root Parameters, in the order the collection yields
            /// them.
            /// </summary>
            public IniSections Sections;
            public IniParameters Parameters;
            private static MatchEvaluator escapeMatchEvaluator;
            private static MatchEvaluator unescapeMatchEvaluator;

            /// <summary>
            /// In this setting pattern a value may contain = or : only after a backslash, and a #
            /// or ; not preceded by a backslash starts a comment. It relies on inline # comments
            /// and layout whitespace, so it works only when compiled with
            /// RegexOptions.IgnorePatternWhitespace. Example: "Path = a\:b ; note" gives Key Path
            /// and Value a\:b.
            /// </summary>
            private const string INI_SETTING_PATTERN_Escape = @"
						^\s*                        #accounts for leading spaces
						(?<Key>                     #start of key group
							[A-Za-z0-9_-]+          #key is made up of letters, digits and _ or -
						)                           
						\s*                         #accounts for spaces before delimiter                
						[=:]                        #delimiter may be a : or =
						\s*                         #spaces after delimiter
						(?<Value>                   #value group
							[^\s#;:=]+?             #at least one non-whitespace or comment character, lazy
							((?<=\\)[=:]|[^=:])*?   #doesnt match unescaped = or :, is lazy to exclude whitespace and comments
						)                           
						\s*                         #account for spaces before comment or after value
						((?<!\\)[#;].*)?            #a comment starting with # or ;
						$                           #end of string";

            /// <summary>
            /// In this pattern the value takes any characters lazily, so = and : may appear
            /// unescaped, but a comment still starts at an unescaped # or ;. Example: "Url = x=1 #
            /// c" gives Value x=1.
            /// </summary>
            private const string INI_SETTING_PATTERN_NoEscape = @"
						^\s*                        #accounts for leading spaces
						(?<Key>                     #start of key group
							[A-Za-z0-9_-]+          #key is made up of letters, digits and _ or -
						)                           
						\s*                         #accounts for spaces before delimiter                
						[=:]                        #delimiter may be a : or =
						\s*                         #spaces after delimiter
						(?<Value>                   #value group
							[^\s#;:=]+?             #at least one non-whitespace or comment character, lazy
							.*?						#any char
						)                           
						\s*                         #account for spaces before comment or after value
						((?<!\\)[#;].*)?            #a comment starting with # or ;
						$                           #end of string";

            #region Constructors
            public IniFile()
            {
                this.Sections = new IniSections();
                this.Parameters = new IniParameters();
                // An empty FilePath makes the parameterless SaveFile throw until a path is set.
                this.FilePath = string.Empty;
            }
            #endregion

            #region Methods
            /// <summary>
            /// Saves to FilePath, throwing InvalidOperationException when none is set.
            /// </summary>
            public void SaveFile(bool saveHashCode)
            {
                if (string.IsNullOrEmpty(this.FilePath)) { throw new InvalidOperationException("This INI record has no associated file."); }

                this.SaveFile(this.FilePath, saveHashCode);
            }

            /// <summary>
            /// Writes the root parameters first, then each section as a blank line, a header and
            /// its parameters. With saveHashCode it appends a "#C=" line holding the sum of
            /// LineHashCode over every non-blank line written. Encoding.UTF8 also writes a
            /// byte-order mark.
            /// </summary>
            public void SaveFile(string filePath, bool saveHashCode)
            {
                int tempHash = 0;
                // The file is always overwritten and written as UTF-8, and closed even when a
                // write fails.
                using (TextWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    string tempString;

                    foreach (KeyValuePair<string, string> parameter in this.Parameters)
                    {
                        // Keys are written upper-cased with the current culture, so a key "Port"
                        // is saved as "PORT".
                        tempString = string.Format("{0}={1}", parameter.Key.ToUpper(), Escape(parameter.Value, myUseEscapeChar));

                        writer.WriteLine(tempString);

                        // The checksum adds up LineHashCode of each written line, letting int
                        // overflow wrap, so it is the same on every runtime and process.
                        tempHash += LineHashCode(tempString);
                    }

                    foreach (IniSection section in this.Sections.Values)
                    {
                        // The blank separator line isn't added to the checksum.
                        writer.WriteLine();
                        tempString = string.Format("[{0}]", section.SectionName);
                        writer.WriteLine(tempString);
                        tempHash += LineHashCode(tempString);

                        foreach (KeyValuePair<string, string> parameter in section.Parameters)
                        {
                            tempString = string.Format("{0}={1}", parameter.Key.ToUpper(), Escape(parameter.Value, myUseEscapeChar));
                            writer.WriteLine(tempString);
                            tempHash += LineHashCode(tempString);
                        }
                    }
                    // The checksum line starts with #, so neither setting pattern reads it as a
                    // key, and it isn't included in its own sum.
                    if (saveHashCode) { writer.WriteLine("#C=" + tempHash.ToString()); }
                    writer.Close();
                }
            }

            /// <summary>
            /// The checksum hash of one line: the string hash of the 64-bit .NET Framework, fixed
            /// here because string.GetHashCode differs between runtimes, bitness and processes.
            /// </summary>
            private static int LineHashCode(string line)
            {
                // Two accumulators start at 5381, and each step multiplies by 33 (a shift by 5
                // plus itself) and then XORs in a character. Even-index characters go to hash1 and
                // odd-index ones to hash2, so the last character of an odd-length line reaches
                // hash1 only. Example "A": 5381*33 = 177573, XOR 65 = 177636, while hash2 stays
                // 5381.
                int hash1 = 5381;
                int hash2 = hash1;
                for (int i = 0; i < line.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ line[i];
                    if (i + 1 < line.Length)
                        hash2 = ((hash2 << 5) + hash2) ^ line[i + 1];
                }
                // The halves are combined by multiplying hash2 by a fixed constant and adding
                // hash1, with wrapping int arithmetic; an empty line leaves both at 5381.
                return hash1 + (hash2 * 1566083941);
            }
            #endregion
        }
    }
}
