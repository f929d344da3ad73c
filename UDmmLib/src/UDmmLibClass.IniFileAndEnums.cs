/*
 * Loads an INI-style text file into case-insensitive section and parameter dictionaries, and
 * declares the enums for device measurement modes, buffer indexes and error codes. The IniFile
 * constructor reads every line first, then classifies each one as a comment, key/value setting,
 * section header or blank line. Settings that come before any header go into the top-level
 * Parameters, and later ones go into the most recently opened section. An optional checksum mode
 * requires a final hash line covering the lines before it. IniSections and IniParameters
 * upper-case keys on add, lookup and set, so names that differ only by case share one entry.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UDmmLib
{
    public partial class UDmmLibClass
    {
        private partial class IniFile
        {
            public IniFile(string filePath, bool useEscapeChar, bool checkHashCode) : this()
            {
                myUseEscapeChar = useEscapeChar;
                List<string> lines = new List<string>();
                // If the file cannot be opened or read, the error is swallowed and parsing
                // continues with whatever lines were collected, so a missing file gives an empty
                // result; with checkHashCode set, that empty list then fails the check after the
                // loop.
                try
                {
                    using (TextReader tr = new StreamReader(filePath))
                    {
                        string line;
                        while ((line = tr.ReadLine()) != null)
                        {
                            lines.Add(line);
                        }
                        tr.Close();
                    }
                }
                catch { }
                int hash;
                Regex reg;
                // Both patterns must define the named groups Key and Value, which are read below.
                if (myUseEscapeChar)
                    reg = new Regex(INI_SETTING_PATTERN_Escape, RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
                else
                    reg = new Regex(INI_SETTING_PATTERN_NoEscape, RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);


                IniParameters currParam = Parameters;
                int hashCode = 0;
                bool eofFound = false;
                foreach (string line in lines)
                {
                    // Only truly empty lines are skipped before hashing, so a whitespace-only line
                    // still counts toward the checksum.
                    if (line == string.Empty)
                        continue;
                    // Checksum rule: the hash line must be the last non-empty line. Its value must
                    // equal the wrapped int sum of LineHashCode over every earlier non-empty line,
                    // comment lines included.
                    if (checkHashCode)
                    {
                        // After the hash line, any further non-empty line throws, even a comment.
                        if (eofFound)
                            throw new System.IO.EndOfStreamException("Input file contains incorrect lines after hash code!");
                        // The marker must start at column 0 and have at least one character after
                        // it; a bare "#C=" is hashed as an ordinary line and then skipped as a
                        // comment. Example: lines "A=1" and "B=2" must be followed by "#C=" plus
                        // the sum of their two LineHashCode values.
                        if (line.Length > 3 && line.Substring(0, 3) == "#C=")
                        {
                            if (!Int32.TryParse(line.Substring(3), out hash) || hash != hashCode)
                                throw new System.IO.EndOfStreamException("Input file contains incorrect hash code2");
                            eofFound = true;
                            continue;
                        }
                        else
                        {
                            hashCode += LineHashCode(line);
                        }
                    }
                    string trimmedLine = line.Trim();
                    // A marker in the first character after leading whitespace makes a comment.
                    if (trimmedLine.IndexOfAny(new char[] { '#', ';', '-' }) == 0)
                        continue;
                    // The tests are applied in priority order: setting, then section header, then
                    // blank-or-comment. The header pattern accepts "[Main] ; note" as section
                    // "Main", and any line matching none of the three throws.
                    Match mat = reg.Match(line);
                    Match matSection = Regex.Match(line, @"^\s*\[(?<Name>[^\[\]]+)\]\s*([#;].*)?$");
                    bool parEOF = Regex.IsMatch(line, @"^\s*([#;].*)?$");

                    if (mat.Success)
                    {
                        //parameter
                        string key = mat.Groups["Key"].Value.ToUpper();
                        string val = mat.Groups["Value"].Value;
                        // A repeated key within the same section throws ArgumentException from
                        // Dictionary.Add, which the constructor does not catch. Values are
                        // unescaped only here; values assigned through the indexers are stored
                        // exactly as given.
                        currParam.Add(key, Unescape(val, myUseEscapeChar));
                    }
                    else if (matSection.Success)
                    {
                        //section
                        IniSection newSec = new IniSection(matSection.Groups["Name"].Value);
                        // Later settings go into this section until the next header appears.
                        currParam = newSec.Parameters;
                        Sections.Add(newSec);

                    }
                    else if (!parEOF)
                        throw new EndOfStreamException("Input file contains incorrect formatting!");
                }
                // In checksum mode the file must end with a valid hash line; otherwise loading
                // fails.
                if (checkHashCode && !eofFound)
                    throw new System.IO.EndOfStreamException("Input file contains incorrect hash code1");
            }

            /// <summary>
            /// A missing section or key returns string.Empty, whereas the single-key indexer
            /// returns null.
            /// </summary>
            public string this[string sectionName, string key]
            {
                get
                {
                    if (Sections.ContainsKey(sectionName))
                    {
                        if (Sections[sectionName].Parameters.ContainsKey(key))
                            return Sections[sectionName].Parameters[key];
                        else
                            return string.Empty;
                    }
                    else
                        return string.Empty;
                }
                // Assigning to a missing section creates that section with the key as its first
                // parameter. No Escape is applied to the value.
                set
                {
                    IniParameters currParam;
                    if (Sections.ContainsKey(sectionName))
                    {
                        currParam = Sections[sectionName].Parameters;
                        if (currParam.ContainsKey(key))
                            currParam[key] = value;
                        else
                            currParam.Add(key, value);
                    }
                    else
                    {
                        IniSection newSec = new IniSection(sectionName);
                        newSec.Parameters.Add(key, value);
                        Sections.Add(newSec);
                    }
                }
            }

            /// <summary>
            /// Convert.ToInt32 parses with the current culture. Text that is not a number or that
            /// overflows int, such as "abc", "" or "99999999999", throws, and the catch returns
            /// defVal instead.
            /// </summary>
            public int GetInt(string sectionName, string key, int defVal)
            {
                if (Sections.ContainsKey(sectionName) && Sections[sectionName].Parameters.ContainsKey(key))
                {
                    int retVal;
                    try
                    {
                        retVal = Convert.ToInt32(Sections[sectionName].Parameters[key]);
                    }
                    catch
                    {
                        retVal = defVal;
                    }
                    return retVal;
                }
                else
                    return defVal;
            }

            /// <summary>
            /// This reads and writes the top-level parameters that appear before any section
            /// header.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    if (Parameters.ContainsKey(key))
                        return Parameters[key];
                    else
                        return null;
                }
                set
                {
                    if (Parameters.ContainsKey(key))
                        Parameters[key] = value;
                    else
                        Parameters.Add(key, value);
                }
            }

            /// <summary>
            /// Backslash-prefixes #, ;, :, \ and =, and turns CR, LF and tab into \r, \n and \t, so
            /// values cannot be mistaken for comments, separators or line breaks. Example: "a=b;c"
            /// becomes "a\=b\;c".
            /// </summary>
            static private string Escape(string value, bool useEscapeChar)
            {
                if (!useEscapeChar)
                    return value;

                string regex = @"[#;:\\=\t\r\n]";
                MatchEvaluator evaluator = m =>
                {
                    string match = m.Value;
                    if (match == "\r")
                        return @"\r";
                    else if (match == "\n")
                        return @"\n";
                    else if (match == "\t")
                        return @"\t";
                    return @"\" + match;
                };
                return Regex.Replace(value, regex, evaluator);
            }

            /// <summary>
            /// Decodes only the escapes that Escape produces, and other backslash sequences stay
            /// unchanged. Matching runs left to right, so a backslash, a backslash and then n gives
            /// a backslash followed by n, not a newline.
            /// </summary>
            static private string Unescape(string value, bool useEscapeChar)
            {
                if (!useEscapeChar)
                    return value;

                string regex = @"\\([#;:\\=trn])";
                MatchEvaluator evaluator = m =>
                {
                    string match = m.Groups[1].Value;
                    if (match == "r")
                        return "\r";
                    else if (match == "n")
                        return "\n";
                    else if (match == "t")
                        return "\t";
                    return match;
                };
                return Regex.Replace(value, regex, evaluator);
            }


        }

        /// <summary>
        /// Keeps the section name in its original casing, while the containing dictionary keys it
        /// upper-cased.
        /// </summary>
        private class IniSection
        {
            public IniParameters Parameters;
            public string SectionName;

            public IniSection(string sectionName)
            {
                SectionName = sectionName;
                Parameters = new IniParameters();
            }
        }

        /// <summary>
        /// The members are hidden with new rather than overridden, so calls made through a plain
        /// Dictionary reference, and inherited members such as TryGetValue or Remove, use the raw
        /// key without upper-casing.
        /// </summary>
        private class IniSections : Dictionary<string, IniSection>
        {
            public void Add(IniSection section)
            {
                base.Add(section.SectionName.ToUpper(), section);
            }
            public void Add(string name, IniSection section)
            {
                // The name must equal the section's own name ignoring case (current culture);
                // otherwise ArgumentOutOfRangeException is thrown before anything is stored.
                if (!section.SectionName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    throw new ArgumentOutOfRangeException("Name must be same as section name");
                Add(section);
            }
            public new bool ContainsKey(string key)
            {
                return base.ContainsKey(key.ToUpper());
            }
            public new IniSection this[string key]
            {
                get
                {
                    return base[key.ToUpper()];
                }
                set
                {
                    base[key.ToUpper()] = value;
                }
            }
        }

        /// <summary>
        /// Keys are upper-cased with the current culture on every add, lookup and set, so "Port"
        /// and "PORT" are the same parameter.
        /// </summary>
        private class IniParameters : Dictionary<string, string>
        {
            public void Add(string key, string value)
            {
                base.Add(key.ToUpper(), value);
            }
            public new bool ContainsKey(string key)
            {
                return base.ContainsKey(key.ToUpper());
            }
            public new string this[string key]
            {
                get
                {
                    return base[key.ToUpper()];
                }
                set
                {
                    base[key.ToUpper()] = value;
                }
            }
        }

        /// <summary>
        /// The values start at 1, not 0.
        /// </summary>
        private enum _CyclicRead_measID : int
        {
            _CyclicRead_measDC = 1,
            _CyclicRead_measAC = 2,
            _CyclicRead_measCAP = 3,
            _CyclicRead_measFREQ = 4,
            _CyclicRead_measAD = 5,
            _CyclicRead_measTEMPV = 6,
        };
        // first row in readbuffer
        private enum _CyclicRead_INX : int
        {
            /// <summary>
            /// The values are consecutive slots from 0 to 8 in the first row of the read buffer.
            /// </summary>
            _CyclicRead_TCNT = 0,            // time counter
            _CyclicRead_SCNT = 1,            // scan no
            _CyclicRead_PEEKp = 2,           // positive peak
            _CyclicRead_PEEKn = 3,           // negative peak
            _CyclicRead_ADCL = 4,            // raw low part
            _CyclicRead_ADCH = 5,            // raw high part
            _CyclicRead_ITEMP = 6,           // internal temperature
            _CyclicRead_BAT = 7,             // battery voltage
            _CyclicRead_INTR = 8,            // intr register
        };
        // configuration buffer
        private enum UDMM_CFGinx : int	// index in configuration buffer
        {
            /// <summary>
            /// The entries are consecutive from 0 and grouped by measurement type and then by
            /// range, so each group's ranges occupy adjacent slots.
            /// </summary>
            UDMMinx_VDC_50mV = 0,   // VDC
            UDMMinx_VDC_500mV,      // VDC
            UDMMinx_VDC_5V,         // VDC
            UDMMinx_VDC_50V,        // VDC
            UDMMinx_VDC_500V,       // VDC
            UDMMinx_VDC_1000V,      // VDC
            UDMMinx_VAC_500mV,      // VAC
            UDMMinx_VAC_5V,         // VAC
            UDMMinx_VAC_50V,        // VAC
            UDMMinx_VAC_500V,       // VAC
            UDMMinx_VAC_1000V,      // VAC
            UDMMinx_VAD_500mV,      // VAC + VDC
            UDMMinx_VAD_5V,         // VAC + VDC
            UDMMinx_VAD_50V,        // VAC + VDC
            UDMMinx_VAD_500V,       // VAC + VDC
            UDMMinx_VAD_1000V,      // VAC + VDC
            UDMMinx_IDC_300uA,      // IDC
            UDMMinx_IDC_300mA,      // IDC
            UDMMinx_IDC_3A,         // IDC
            UDMMinx_IAD_300uA,      // IDC + IAC
            UDMMinx_IAD_300mA,      // IDC + IAC
            UDMMinx_IAD_3A,         // IDC + IAC
            UDMMinx_RES_500Ohm,     // resistance
            UDMMinx_RES_5kOhm,      // resistance
            UDMMinx_RES_50kOhm,     // resistance
            UDMMinx_RES_500kOhm,    // resistance
            UDMMinx_RES_5MOhm,      // resistance
            UDMMinx_RES_40MOhm,     // resistance
            UDMMinx_CAP_500nF,      // capacity
            UDMMinx_CAP_5uF,        // capacity
            UDMMinx_CAP_50uF,       // capacity
            UDMMinx_CAP_500uF,      // capacity
            UDMMinx_FREQ_500Hz,     // FREQ
            UDMMinx_FREQ_5MHz,      // FREQ
            UDMMinx_DIO,            // DIO-Test
            UDMMinx_TEMP,           // TEMP-Test
            UDMMinx_VDC_0mV,        // Zero-Calibration
            /// <summary>
            /// UDMMinx_NUM equals 37, the number of entries before it, and can serve as the buffer
            /// length.
            /// </summary>
            UDMMinx_NUM             // number
        };
        /// <summary>
        /// The values run from UDMM_NONE = 0 to UDMM_VDC_0mV = 11. Their order differs from
        /// UDMM_CFGinx (UDMM_VAD is 9, while the VAD ranges precede IDC in the configuration
        /// buffer), so the two enums do not map onto each other by value.
        /// </summary>
        public enum UDMM_MEASUREMENTS : int
        {
            UDMM_NONE = 0,
            UDMM_VDC = 1,
            UDMM_VAC,
            UDMM_IDC,
            UDMM_IAD,
            UDMM_RES,
            UDMM_CAP,
            UDMM_FREQ,
            UDMM_DIO,
            UDMM_VAD,
            UDMM_TEMP,
            UDMM_VDC_0mV
        };
        /// <summary>
        /// ERR_OK is 0 and the remaining codes run consecutively from ERR_INTERNAL = 1 to
        /// ERR_ILLCALFAC = 19.
        /// </summary>
        public enum ERROR_CODE : int
        {
            ERR_OK = 0,
            ERR_INTERNAL,
            ERR_EXCEPTION,
            ERR_GETVER,
            ERR_USBNUM,
            ERR_USBLIST,
            ERR_USBWR,
            ERR_ILLCOM,
            ERR_OPENCOM,
            ERR_MESSTART,
            ERR_DEVREAD,
            ERR_ILLMESSEL,
            ERR_REINIT,
            ERR_NOINIT,
            ERR_NODEVICE,
            ERR_STABVAL,
            ERR_CALTEMP,
            ERR_CALRUN,
            ERR_INI,
            ERR_ILLCALFAC
        };

        /// <summary>
        /// The values are 0, 1 and 2 in the order declared.
        /// </summary>
        public enum StartMeasurementResult
        {
            MSTAT_OK = 0,
            MSTAT_ERR,
            MSTAT_INPHV
        }
    }
}
