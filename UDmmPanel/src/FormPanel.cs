/*
 * Runs a borderless multimeter front panel that is drawn entirely from picture sprites. A
 * background poller reads the meter library, or polls for a device, roughly every 400 ms. The UI
 * thread handles a timer and mouse gestures, and both threads exchange display values, an error
 * flag and the read start time through lock-guarded fields. Mouse handlers on picture items choose
 * a mode or range and call setMMode, which runs the blocking library calls on helper threads while
 * it keeps redrawing. Failures raise a flag that timer1_Tick turns into CriticalError on the UI
 * thread. setDisplayPicture copies sprites onto the window bitmap only when a compared value
 * changed, and it invalidates just the changed areas.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using System.Media;
using Utils.MessageBoxEx;

namespace UDmmPanel {
    /// <summary>
    /// The form owns the library instance, the poller thread and the display state. The UI thread
    /// and the poller share fields through four lock objects.
    /// </summary>
    public class FormPanel : Form {
		
        // --------------- VÁRIÁVEIS -------------------------

        private const long NoValueTimeout = 3000; // [ms]
        /// <summary>
        /// Length of the opening fade-in of the background. setDisplayPicture ends the fade 600 ms
        /// early, at 2400 ms, and that same call already draws through the normal path.
        /// </summary>
        private const long FirstDrawAnimTime = 3000; // [ms]

        /// <summary>
        /// Alpha added to the hourglass on each normal redraw. Starting at 0.2 it passes 0.4, 0.6
        /// and 0.8 and reaches about 1.0, where it stops growing.
        /// </summary>
        private const double dispHourglassStep = 0.2;

        /// <summary>
        /// Library handle for all device calls. Once the poller runs, calls from the UI thread and
        /// the poller are made under devAccessLocker, and the helper threads of setMMode run while
        /// setMMode holds that lock.
        /// </summary>
        private UDmmLib.UDmmLibClass MyUDmm;

        /// <summary>
        /// True between a successful StartMeasurement in setMMode and the next myStopMeasurement.
        /// The poller calls GetMeasurement only when this and isInitialized are both true.
        /// </summary>
        private bool isMeasuringOn;
        /// <summary>
        /// Set by setMMode once InitializeCommunication returns a non-empty device string, and
        /// cleared by myCloseCommunication and CriticalError. While it is false, the poller only
        /// asks CheckDeviceVersion.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Range table of the running measurement, or null when none runs. It is compared by
        /// reference, so mouseHandler_SEL starts a mode only when the table differs. After
        /// myStopMeasurement clears it, even the same mode starts again.
        /// </summary>
        private RANGES_STR[] currentModeTab;

        /// <summary>
        /// Selector sector of the running mode. mouseHandler_SEL shows it again when the cursor
        /// leaves all sectors during a press.
        /// </summary>
        private PICPOS_CODES currentModeCode;
        /// <summary>
        /// Index into currentModeTab of the running range. The range buttons step it by one within
        /// 0..Length-1.
        /// </summary>
        private int currentModeRng;

        #region /* ListOfRanges */

        /// <summary>
        /// Each table lists one mode's ranges in rising order, and entry 0 is the one started when
        /// the mode is selected. An mRange of 0.0 marks the AUTO entry, and the text is what the
        /// range frame shows.
        /// </summary>
        private RANGES_STR[] rangesVDC = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   ),
            /* 01 */ new RANGES_STR("50 mV", 50e-3, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   ),
            /* 02 */ new RANGES_STR("500 mV",500e-3,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   ),
            /* 03 */ new RANGES_STR("5 V",     5.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   ),
            /* 04 */ new RANGES_STR("50 V",   50.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   ),
            /* 05 */ new RANGES_STR("500 V", 500.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   ),
            /* 06 */ new RANGES_STR("1000 V",1000.0,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VDC   )
        };
        private RANGES_STR[] rangesVAC = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAC   ),
            /* 01 */ new RANGES_STR("500 mV",500e-3,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAC   ),
            /* 02 */ new RANGES_STR("5 V",     5.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAC   ),
            /* 03 */ new RANGES_STR("50 V",   50.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAC   ),
            /* 04 */ new RANGES_STR("500 V", 500.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAC   ),
            /* 05 */ new RANGES_STR("1000 V",1000.0,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAC   )
        };
        private RANGES_STR[] rangesVAD = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAD   ),
            /* 01 */ new RANGES_STR("500 mV",500e-3,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAD   ),
            /* 02 */ new RANGES_STR("5 V",     5.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAD   ),
            /* 03 */ new RANGES_STR("50 V",   50.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAD   ),
            /* 04 */ new RANGES_STR("500 V", 500.0, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAD   ),
            /* 05 */ new RANGES_STR("1000 V",1000.0,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_VAD   )
        };
        private RANGES_STR[] rangesADC = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_IDC   ),
            /* 01 */ new RANGES_STR("300 mA",300e-3,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_IDC   ),
            /* 02 */ new RANGES_STR("2 A",      2.0,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_IDC   )
        };
        private RANGES_STR[] rangesAAC = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_IAD   ),
            /* 01 */ new RANGES_STR("300 mA",300e-3,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_IAD   ),
            /* 02 */ new RANGES_STR("2 A",      2.0,UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_IAD   )
        };
        private RANGES_STR[] rangesOHM = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,     UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   ),
            /* 01 */ new RANGES_STR("500 Ohm",500.0,   UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   ),
            /* 02 */ new RANGES_STR("5 kOhm", 5e3,     UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   ),
            /* 03 */ new RANGES_STR("50 kOhm",50e3,    UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   ),
            /* 04 */ new RANGES_STR("500 kOhm",500e3,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   ),
            /* 05 */ new RANGES_STR("5 MOhm",  5e6,    UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   ),
            /* 06 */ new RANGES_STR("40 MOhm", 40e6,   UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES   )
        };
        private RANGES_STR[] rangesSHO = new RANGES_STR[] { // beep threshold is at 20 Ohm
            /* 00 */ new RANGES_STR("500 Ohm",500.0,   UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_RES, 0.0, 20.0 )
        };
        private RANGES_STR[] rangesCAP = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,    UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_CAP   ),
            /* 01 */ new RANGES_STR("500 nF", 500e-9, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_CAP   ),
            /* 02 */ new RANGES_STR("5 µF",   5e-6,   UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_CAP   ),
            /* 03 */ new RANGES_STR("50 µF",  50e-6,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_CAP   ),
            /* 04 */ new RANGES_STR("500 µF", 500e-6, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_CAP   )
        };
        /// <summary>
        /// Frequency has no AUTO entry. Selecting it therefore starts the 500 Hz range, and only
        /// the up button can move to 2 MHz.
        /// </summary>
        private RANGES_STR[] rangesHZ = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("500 Hz", 500.0,  UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_FREQ    ),
            /* 01 */ new RANGES_STR("2 MHz",  2e6,    UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_FREQ    )
        };
        /// <summary>
        /// With a single entry, both range buttons stay without effect, because neither index 1 nor
        /// -1 exists.
        /// </summary>
        private RANGES_STR[] rangesDIO = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,    UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_DIO   )
        };
        private RANGES_STR[] rangesTMP = new RANGES_STR[] {
            /* 00 */ new RANGES_STR("AUTO",   0.0,    UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS.UDMM_TEMP  )
        };
        #endregion

        #region /* ListOfPictures */
        /// <summary>
        /// Sprite catalogue. Each entry gives a rectangle in the item sheet, the point where it is
        /// drawn on the window bitmap, and, for entries that get a handler, the area that reacts to
        /// the mouse. Five-argument entries are drawn at the coordinates they are cut from. Hit
        /// testing walks this array in order, so earlier entries win where areas overlap. BCKG is
        /// drawn at (21, 8), and DRAG has an empty sheet rectangle, so it only supplies its region.
        /// </summary>
        private PICPOS_STR[] myPicItems = new PICPOS_STR[] {
            //                                    X,   Y,  W,  H
            new PICPOS_STR('A',                   0, 760, 40, 70),
            new PICPOS_STR('B',                  40, 760, 40, 70),
            new PICPOS_STR('C',                  80, 760, 40, 70),
            new PICPOS_STR('D',                 120, 760, 40, 70),
            new PICPOS_STR('E',                 160, 760, 40, 70),
            new PICPOS_STR('F',                 200, 760, 40, 70),
            new PICPOS_STR('G',                 240, 760, 40, 70),
            new PICPOS_STR('H',                 280, 760, 40, 70),
            new PICPOS_STR('I',                 320, 760, 14, 70),
            new PICPOS_STR('J',                 334, 760, 40, 70),
            new PICPOS_STR('K',                 374, 760, 40, 70),
            new PICPOS_STR('L',                 414, 760, 40, 70),
            new PICPOS_STR('M',                 454, 760, 40, 70),
            new PICPOS_STR('N',                 494, 760, 40, 70),
            new PICPOS_STR('O',                 534, 760, 40, 70),
            new PICPOS_STR('P',                 574, 760, 40, 70),
            new PICPOS_STR('Q',                   0, 831, 40, 70),
            new PICPOS_STR('R',                  40, 831, 40, 70),
            new PICPOS_STR('S',                  80, 831, 40, 70),
            new PICPOS_STR('T',                 120, 831, 40, 70),
            new PICPOS_STR('U',                 160, 831, 40, 70),
            new PICPOS_STR('V',                 200, 831, 40, 70),
            new PICPOS_STR('W',                 240, 831, 40, 70),
            new PICPOS_STR('X',                 280, 831, 40, 70),
            new PICPOS_STR('Y',                 320, 831, 40, 70),
            new PICPOS_STR('Z',                 360, 831, 40, 70),
            new PICPOS_STR('a',                 400, 831, 34, 70),
            new PICPOS_STR('b',                 434, 831, 34, 70),
            new PICPOS_STR('c',                 468, 831, 34, 70),
            new PICPOS_STR('d',                 502, 831, 34, 70),
            new PICPOS_STR('e',                 536, 831, 34, 70),
            new PICPOS_STR('f',                 570, 831, 27, 70),
            new PICPOS_STR('g',                 597, 831, 34, 70),
            new PICPOS_STR('h',                   0, 902, 34, 70),
            new PICPOS_STR('i',                  34, 902, 14, 70),
            new PICPOS_STR('j',                  48, 902, 27, 70),
            new PICPOS_STR('k',                  75, 902, 34, 70),
            new PICPOS_STR('l',                 109, 902, 21, 70),
            new PICPOS_STR('m',                 130, 902, 40, 70),
            new PICPOS_STR('n',                 170, 902, 34, 70),
            new PICPOS_STR('o',                 204, 902, 34, 70),
            new PICPOS_STR('p',                 238, 902, 34, 70),
            new PICPOS_STR('q',                 272, 902, 34, 70),
            new PICPOS_STR('r',                 306, 902, 34, 70),
            new PICPOS_STR('s',                 340, 902, 34, 70),
            new PICPOS_STR('t',                 374, 902, 27, 70),
            new PICPOS_STR('u',                 401, 902, 34, 70),
            new PICPOS_STR('v',                 435, 902, 34, 70),
            new PICPOS_STR('w',                 469, 902, 40, 70),
            new PICPOS_STR('x',                 509, 902, 40, 70),
            new PICPOS_STR('y',                 549, 902, 34, 70),
            new PICPOS_STR('z',                 583, 902, 40, 70),
            new PICPOS_STR('0',                   0, 973, 40, 70),
            new PICPOS_STR('1',                  40, 973, 40, 70),
            new PICPOS_STR('2',                  80, 973, 40, 70),
            new PICPOS_STR('3',                 120, 973, 40, 70),
            new PICPOS_STR('4',                 160, 973, 40, 70),
            new PICPOS_STR('5',                 200, 973, 40, 70),
            new PICPOS_STR('6',                 240, 973, 40, 70),
            new PICPOS_STR('7',                 280, 973, 40, 70),
            new PICPOS_STR('8',                 320, 973, 40, 70),
            new PICPOS_STR('9',                 360, 973, 40, 70),
            new PICPOS_STR('+',                 406, 973, 28, 70),
            new PICPOS_STR('-',                 446, 973, 28, 70),
            new PICPOS_STR(PICPOS_CODES.SPEC_START,  485, 973, 55, 70),
            new PICPOS_STR(PICPOS_CODES.MICRO, 562, 973, 40, 70),
            new PICPOS_STR(' ',                 613, 973, 28, 70),
            new PICPOS_STR('.',                   0,1044, 14, 70),
            new PICPOS_STR(',',                  14,1044, 21, 70),
            new PICPOS_STR(':',                  35,1044, 14, 70),
            new PICPOS_STR(';',                  49,1044, 21, 70),
            new PICPOS_STR('"',                  70,1044, 27, 70),
            new PICPOS_STR('\'',                 97,1044, 14, 70),
            new PICPOS_STR('!',                 111,1044, 14, 70),
            new PICPOS_STR('?',                 125,1044, 40, 70),
            new PICPOS_STR('@',                 165,1044, 54, 70),
            new PICPOS_STR('#',                 219,1044, 40, 70),
            new PICPOS_STR('$',                 259,1044, 40, 70),
            new PICPOS_STR('%',                 305,1044, 34, 70),
            new PICPOS_STR('&',                 339,1044, 40, 70),
            new PICPOS_STR('*',                 379,1044, 40, 70),
            new PICPOS_STR('{',                 419,1044, 27, 70),
            new PICPOS_STR('(',                 446,1044, 27, 70),
            new PICPOS_STR('/',                 473,1044, 40, 70),
            new PICPOS_STR('|',                 526,1044, 14, 70),
            new PICPOS_STR('\\',                547,1044, 40, 70),
            new PICPOS_STR(')',                 587,1044, 27, 70),
            new PICPOS_STR('}',                 614,1044, 27, 70),
            new PICPOS_STR(PICPOS_CODES.DEGR,   622, 760, 26, 70),
            new PICPOS_STR(PICPOS_CODES.BCKG,    21,  388,744, 363,  21, 8),
            new PICPOS_STR(PICPOS_CODES.DRAG,     0,    0,  0,   0,   0, 0,          new Rectangle(14, 0, 758,  33)), // transparent - region definition only
            new PICPOS_STR(PICPOS_CODES.VTXT,    76,   70,341,  73),
            new PICPOS_STR(PICPOS_CODES.RTXT,    91,  242,204,  49),

            new PICPOS_STR(PICPOS_CODES.RNG_UP,  315, 217, 56, 44),
            new PICPOS_STR(PICPOS_CODES.RNG_DN,  315, 260, 56, 49),

            new PICPOS_STR(PICPOS_CODES.LED_Y,   701,  69, 48, 44),
            new PICPOS_STR(PICPOS_CODES.LED_G,   701, 113, 48, 41),
            new PICPOS_STR(PICPOS_CODES.LED_R,   704, 222, 48, 44),

            new PICPOS_STR(PICPOS_CODES.LOGO,    487,  48,195, 50),

            new PICPOS_STR(PICPOS_CODES.HOURGLASS,   484, 157, 159, 163),

            new PICPOS_STR(PICPOS_CODES.SHORT,  21,  115, 46, 148),

            new PICPOS_STR( PICPOS_CODES.SEL_VDC,  801,   0, 278, 232, 423, 110, new Point[]{new Point(498,343), new Point(446,300), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_VAC, 1087,   0, 278, 232, 423, 110, new Point[]{new Point(446,300), new Point(428,258), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_VAD, 1373,   0, 278, 232, 423, 110, new Point[]{new Point(428,258), new Point(430,203), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_DIO,  801, 242, 278, 232, 423, 110, new Point[]{new Point(430,203), new Point(453,162), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_OHM, 1087, 242, 278, 232, 423, 110, new Point[]{new Point(453,162), new Point(492,130), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_SHO, 1373, 242, 278, 232, 423, 110, new Point[]{new Point(492,130), new Point(538,115), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_HZ,   801, 484, 278, 232, 423, 110, new Point[]{new Point(538,115), new Point(587,117), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_CAP, 1087, 484, 278, 232, 423, 110, new Point[]{new Point(587,117), new Point(633,137), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_TMP, 1373, 484, 278, 232, 423, 110, new Point[]{new Point(633,137), new Point(664,170), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_ADC,  801, 726, 278, 232, 423, 110, new Point[]{new Point(664,170), new Point(691,215), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_AAC, 1087, 726, 278, 232, 423, 110, new Point[]{new Point(691,215), new Point(687,266), new Point(563,237)}),
            new PICPOS_STR( PICPOS_CODES.SEL_OFF, 1373, 726, 278, 232, 423, 110, new Point[]{new Point(687,266), new Point(685,329), new Point(604,335), new Point(563,237)})
        };
        /// <summary>
        /// Maps a character code below 256 to its index in myPicItems, or -1 where the sheet has no
        /// glyph. getCharSrcRect then falls back to the space glyph.
        /// </summary>
        private int[]              IndexChars= new int[256];
        /// <summary>
        /// Maps the special codes 1000..1026 to myPicItems indexes after subtracting SPEC_START.
        /// That is why it has 27 slots, which is SPEC_END - SPEC_START (1027 - 1000).
        /// </summary>
        private int[]              IndexItems= new int[27];
        #endregion

        /// <summary>
        /// Window shape bitmap. It also becomes the form's BackgroundImage, so setDisplayPicture
        /// draws straight into it and the form shows the result once the area is invalidated.
        /// </summary>
        private Bitmap             bitmapWnd = null;
        /// <summary>
        /// Sheet holding every glyph, control, LED and selector picture. drawItem with useMask
        /// turns one colour of it transparent for all later draws.
        /// </summary>
        private Bitmap             bitmapItems;
        /// <summary>
        /// Window pixels per bitmap pixel, used by scaleDestRect. FormPanel_Load sets it from the
        /// form width divided by the window bitmap width.
        /// </summary>
        private double             ScaleFactor = 1.0;

        /// <summary>
        /// Poller started in FormPanel_Load. IsBackground keeps it from holding the process open.
        /// </summary>
        Thread                     threadDevReading = null;
        /// <summary>
        /// Wakes the poller early. Only FormPanel_FormClosing sets it and nothing resets it, so
        /// after closing each wait returns at once and the loop exits on fullStopReading.
        /// </summary>
        static ManualResetEvent    DevReadingEvent = new ManualResetEvent(false);
        /// <summary>
        /// Serialises device calls and the isInitialized, isMeasuringOn and current-mode state
        /// between the UI thread and the poller. setMMode holds it for a whole mode change, so the
        /// poller waits until that change is finished.
        /// </summary>
        private object             devAccessLocker = new object();
        /// <summary>
        /// Guards the setCriticalError flag together with criticalErrorString. Both are written by
        /// setMMode and the poller and consumed by timer1_Tick.
        /// </summary>
        private object             setCriticalErrorLocker = new object();
        /// <summary>
        /// Guards readingTimeStart. The poller stamps it around each pass, and timer1_Tick reads it
        /// to decide when to show the hourglass.
        /// </summary>
        private object             readingTimeLocker = new object();
        /// <summary>
        /// Guards the disp* values and the LED and blink fields that both the poller and the UI
        /// thread change.
        /// </summary>
        private object             dispDataLocker = new object();
        /// <summary>
        /// Set before closing, so the poller leaves its loop after its current wait or pass.
        /// </summary>
        bool                       fullStopReading = false;
        /// <summary>
        /// Raised from background work instead of showing an error directly. timer1_Tick consumes
        /// it and runs CriticalError on the UI thread.
        /// </summary>
        bool                       setCriticalError = false;
        /// <summary>
        /// Message for the next CriticalError. An empty value makes CriticalError take the
        /// library's last error text instead.
        /// </summary>
        string                     criticalErrorString = string.Empty;

        /// <summary>
        /// Looping beep for the continuity range. It is started and stopped only through SetBeep.
        /// </summary>
        SoundPlayer                beepPlayer;
        /// <summary>
        /// Tracks whether the loop is playing. SetBeep therefore calls PlayLooping and Stop only on
        /// a change of state, and repeated calls with the same value do nothing.
        /// </summary>
        private bool               beepPlayerOn = false;
        private object             beepSetLocker = new object();

        /// <summary>
        /// Time the poller began its current pass, or DateTime(0) while it is idle between passes.
        /// </summary>
        DateTime                   readingTimeStart = new DateTime(0);
        /// <summary>
        /// Whole seconds of the current pass, as seen at the previous tick. A smaller value on the
        /// next tick means a new pass began.
        /// </summary>
        int                        lastReadSpanDTime = 0;

        /// <summary>
        /// Read from the ini key T_InfoWnd in the constructor. The value "1" shows the
        /// internal-temperature text box and makes the poller fill dispInternalTemp.
        /// </summary>
        bool                       showInternalTempInfoWindow = false;

        /// <summary>
        /// Shared by all three LEDs. A blinking LED turns OFF once Environment.TickCount passes
        /// BlinkStart + BlinkTime, so the latest setBlinkLed or ShowCommLed call sets the timeout
        /// for every blinking LED.
        /// </summary>
        long                       BlinkTime = 0;
        long                       BlinkStart = 0;

        /// <summary>
        /// Tick count of the last valid reading. It is compared against NoValueTimeout before the
        /// value frame falls back to "---".
        /// </summary>
        long                       LastValueTime = 0;
        /// <summary>
        /// Intro fade state: 0 before the first draw, a positive start tick while fading, and -1
        /// once the fade is over. A start tick of 0 is bumped to 1 to keep the first two apart. The
        /// value -1 also switches timer1 to its 300 ms blinking rate.
        /// </summary>
        long                       FirstDrawTime = 0;

        /// <summary>
        /// Arguments and results passed to and from the helper threads that setMMode starts, since
        /// those thread bodies take no parameters and return nothing.
        /// </summary>
        string                     initializeCommunicationDevIDN = string.Empty;
        UDmmLib.UDmmLibClass.StartMeasurementResult startMeasurement_Res;
        UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS startMeasurement_Type;
        double                     startMeasurement_mRange;

        /// <summary>
        /// Values the next setDisplayPicture draws. The poller writes the value text and LEDs under
        /// dispDataLocker, while mouse handlers and setMMode write the rest from the UI thread.
        /// </summary>
        private string             dispInternalTemp = string.Empty;
        private string             dispValueText = string.Empty;
        private string             dispRangeText = string.Empty;
        private LED_Y_STATE        dispLedY = LED_Y_STATE.OFF;
        private LED_Y_STATE        dispLedG = LED_Y_STATE.OFF;
        private LED_Y_STATE        dispLedR = LED_Y_STATE.OFF;
        private PICPOS_CODES       dispMode = PICPOS_CODES.SEL_OFF;
        private bool               dispRngUp = false;
        private bool               dispRngDn = false;
        private bool               dispLogo = false;
        /// <summary>
        /// Alpha of the hourglass overlay. 0 hides it, and a positive value makes setDisplayPicture
        /// grow it by dispHourglassStep per normal redraw.
        /// </summary>
        private double             dispHourglass = 0.0;

        /// <summary>
        /// Hourglass alpha at the last redraw. A change invalidates the hourglass area on every
        /// step of its fade.
        /// </summary>
        private double             prevHourglass = 0.0;
        /// <summary>
        /// Set and cleared together with the beep in SetBeep, so the short-circuit picture shows
        /// while the beep loop plays.
        /// </summary>
        private bool               dispShort = false;

        /// <summary>
        /// Last drawn copies of the displayed values. setDisplayPicture returns without drawing
        /// when every compared pair matches, and otherwise invalidates just the areas whose pair
        /// differs.
        /// </summary>
        private string             prevValueText = string.Empty;
        private string             prevRangeText = string.Empty;
        private LED_Y_STATE        prevLedY = LED_Y_STATE.OFF;
        private LED_Y_STATE        prevLedG = LED_Y_STATE.OFF;
        private LED_Y_STATE        prevLedR = LED_Y_STATE.OFF;
        /// <summary>
        /// NONE differs from the initial dispMode SEL_OFF, so the first setDisplayPicture never
        /// takes the early return.
        /// </summary>
        private PICPOS_CODES       prevMode = PICPOS_CODES.NONE;
        private bool               prevRngUp = false;
        private bool               prevRngDn = false;
        private bool               prevLogo = false;
        private bool               prevShort = false;

        

        /// <summary>
        /// Gesture captured at a left-button press: the pressed item's handler, the press point and
        /// the item code. MouseMove and MouseUp pass their events to this handler until the
        /// release.
        /// </summary>
        private MouseHandler        lastMouseHandler = null;
        private Point               lastMouseStart;
        private PICPOS_CODES        lastMouseCode = PICPOS_CODES.NONE;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.TextBox textBoxMousePos;
        private System.Windows.Forms.TextBox textBoxInternalTemp;


        #region /* Constructor */
        /// <summary>
        /// Order matters here. The handler and index tables must exist before any draw. The
        /// transparency colour is read from the window bitmap's top-left pixel, so that pixel's
        /// colour defines the form's see-through area.
        /// </summary>
        public FormPanel() {
            string readedStr;

            // initialize all global variables values
            isMeasuringOn = false;
            isInitialized = false;
            currentModeTab = null;
            currentModeCode = PICPOS_CODES.SEL_OFF;
            currentModeRng = 0;            
            components = null;
            
            // create communication structure
            MyUDmm = new UDmmLib.UDmmLibClass();
            // A non-empty last-error text after constructing the library is shown to the user, and
            // construction continues either way.
            readedStr = MyUDmm.GetLastErrStr();
            if (readedStr != string.Empty)
                MessageBoxExType(readedStr, Utils.MessageBoxEx.MessageBoxExButtons.Ok);
            showInternalTempInfoWindow = (MyUDmm.GetIniValue("T_InfoWnd") == "1");

            // create main picture
            InitializeComponent();
            InitItemHandles();
            InitInxTables();
            // Working copies of the resources, so drawing into them and MakeTransparent act on
            // these copies.
            bitmapWnd = new Bitmap(global::UDmmPanel.Properties.Resources.wnd);
            bitmapItems = new Bitmap(global::UDmmPanel.Properties.Resources.all);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            // Using the same colour as TransparencyKey and BackColor makes every pixel of that
            // colour see-through and click-through. This gives the borderless form the bitmap's
            // outline.
            Color transparent = bitmapWnd.GetPixel(0, 0);
            bitmapWnd.MakeTransparent(transparent);
            this.BackgroundImage = bitmapWnd;
            this.TransparencyKey = transparent;
            this.BackColor = transparent;
            textBoxMousePos.Visible = false;
            textBoxInternalTemp.Visible = showInternalTempInfoWindow;
            
            // create beep
            beepPlayer = new SoundPlayer(global::UDmmPanel.Properties.Resources.beep);
        }
        #endregion

        #region /* Event_Handlers */

        /// <summary>
        /// On form load event.
        /// </summary>
        private void FormPanel_Load(object sender, EventArgs e) {
            // Sizes the form to the window bitmap and centres it in the working area. For example,
            // an 800-pixel-wide bitmap in a 1920-pixel working area gives left = (1920 - 800) / 2
            // = 560.
            this.Width = bitmapWnd.Width;
            this.Height = bitmapWnd.Height;
            int left = (SystemInformation.WorkingArea.Width - this.Width) / 2;
            int top = (SystemInformation.WorkingArea.Height - this.Height) / 2;
            this.Location = new Point(left, top);
            ScaleFactor = (double)this.Width / (double)bitmapWnd.Width;
            // The first draw starts the intro fade, and the timer keeps it going in 50 ms steps.
            // The poller starts last, after the display exists.
            setDisplayPicture();
            timer1.Enabled = true;

            // start device reading thread
            fullStopReading = false;
            threadDevReading = new Thread(new ThreadStart(DevReadingThreadProc));
            threadDevReading.IsBackground = true;
            threadDevReading.Start();
        }

        /// <summary>
        /// On form closing event.
        /// </summary>
        private void FormPanel_FormClosing(object sender, FormClosingEventArgs e) {
            // The flag is set first, so the poller exits after any pass it is in. Taking the lock
            // waits for that pass to finish before the device is stopped and closed. The event
            // then wakes the poller from its 400 ms wait at once.
            fullStopReading = true;
            lock (devAccessLocker) {
                MyUDmm.StopMeasurement();
                myCloseCommunication();
            }
            DevReadingEvent.Set();
        }

        #region /* Support_routines */

        /// <summary>
        /// Inits system.
        /// </summary>
        #region < InitItemHandles </summary>
        private void InitItemHandles() {
            // Only these 16 items get a handler, and GetClickedItem ignores items without one, so
            // glyphs, LEDs and frames never react to the mouse. The two range buttons share one
            // handler, and so do the twelve selector sectors. They tell the items apart by
            // lastMouseCode or itemCode.
            myPicItemsAddHandle(PICPOS_CODES.DRAG,     new MouseHandler(mouseHandler_wndDrag));
            myPicItemsAddHandle(PICPOS_CODES.RNG_DN,   new MouseHandler(mouseHandler_rangeUpDn));
            myPicItemsAddHandle(PICPOS_CODES.RNG_UP,   new MouseHandler(mouseHandler_rangeUpDn));
            myPicItemsAddHandle(PICPOS_CODES.LOGO,     new MouseHandler(mouseHandler_LOGO));
            myPicItemsAddHandle(PICPOS_CODES.SEL_VDC,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_VAC,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_VAD,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_ADC,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_AAC,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_OHM,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_SHO,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_CAP,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_HZ,   new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_DIO,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_TMP,  new MouseHandler(mouseHandler_SEL));
            myPicItemsAddHandle(PICPOS_CODES.SEL_OFF,  new MouseHandler(mouseHandler_SEL));
        }
        /// <summary>
        /// Attaches the handler to the first item with the code and returns; an unknown code
        /// changes nothing. Writing through myPicItems[i] changes the array element itself, which a
        /// copy of the struct in a local would not.
        /// </summary>
        private void myPicItemsAddHandle(PICPOS_CODES _code, MouseHandler _mouseHandler) {
            for (int i = 0; i < myPicItems.Length; i++)
                if (myPicItems[i].code == _code) {
                    myPicItems[i].mouseHandler = _mouseHandler;
                    return;
                }
        }
        #endregion

        /// <summary>
        /// Make index tables for symbols and bitmap items for faster correlation.
        /// </summary>
        #region < InitInxTables </summary>
        private void InitInxTables() {
            // Builds the lookup tables. Every slot starts at -1. Each item's code then goes to
            // IndexChars when it lies in 1..255, or to IndexItems when it lies in 1000..1026. A
            // later item with the same code would overwrite the earlier one. For example, '0' has
            // code 48 and sits at index 52 of myPicItems, so IndexChars[48] = 52.
            int i;
            int idx;
            for (i = 0; i < IndexChars.Length; i++)
                IndexChars[i] = -1;
            for (i = 0; i < IndexItems.Length; i++)
                IndexItems[i] = -1;
            for (i = 0; i < myPicItems.Length; i++) {
                idx = (int)myPicItems[i].code;
                if ((idx > 0) && (idx < IndexChars.Length))
                    IndexChars[idx] = i;
                else if ((idx >= (int)PICPOS_CODES.SPEC_START) && (idx < (int)PICPOS_CODES.SPEC_END))
                    IndexItems[idx - (int)PICPOS_CODES.SPEC_START] = i;
            }
        }
        #endregion

        /// <summary>
        /// Gets index of myPicItems array that has given item code.
        /// </summary>
        private int GetItemInx(char ch) {
            // Casting a char to PICPOS_CODES keeps its code point. The characters Ϩ, ϩ and Ϫ that
            // drawText substitutes (1000, 1001, 1002) therefore land on the OHM, MICRO and DEGR
            // items.
            return GetItemInx((PICPOS_CODES)ch);
        }
        /// <summary>
        /// Codes 1..255 are looked up in IndexChars and 1000..1026 in IndexItems. NONE (0), any
        /// other value and unfilled slots give -1, which callers treat as "skip" or use a fallback
        /// for.
        /// </summary>
        private int GetItemInx(PICPOS_CODES code) {            
            int inx = (int)code;
            if ((inx > 0) && (inx < IndexChars.Length))
                return IndexChars[inx];
            else if ((inx >= (int)PICPOS_CODES.SPEC_START) && (inx < (int)PICPOS_CODES.SPEC_END))
                return IndexItems[inx - (int)PICPOS_CODES.SPEC_START];
            else
                return -1;            
        }

        /// <summary>
        /// Unknown characters are drawn as the space glyph. The 1×1 rectangle is returned only if
        /// even the space is missing.
        /// </summary>
        private Rectangle getCharSrcRect(char ch) {
            int inx;
            inx = GetItemInx(ch);
            if (inx < 0)
                inx = GetItemInx(' ');
            if (inx >= 0)
                return myPicItems[inx].srcPlace;
            else
                return new Rectangle(0, 0, 1,1);
        }

        /// <summary>
        /// Destination rectangle in unscaled window-bitmap coordinates: the item's drawing position
        /// with the size of its sheet rectangle. drawText uses it for the VTXT and RTXT frames.
        /// </summary>
        private Rectangle getItemDstRect(PICPOS_CODES code) {
            int index;
            index = GetItemInx(code);
            if (index >= 0)
                return new Rectangle(myPicItems[index].dstPos, myPicItems[index].srcPlace.Size);
            else
                return new Rectangle(0, 0, 1, 1);
        }

        private Rectangle scaleDestRect(Rectangle rec, Point pos) {
            return scaleDestRect(rec, pos.X, pos.Y, 1.0);
        }

        private Rectangle scaleDestRect(Rectangle rec, Point pos, double resize) {
            return scaleDestRect(rec, pos.X, pos.Y, resize);
        }

        private Rectangle scaleDestRect(Rectangle rec, int offsetX, int offsetY) {
            return scaleDestRect(rec, offsetX, offsetY, 1.0);
        }

        /// <summary>
        /// Scales the position by ScaleFactor and the size by ScaleFactor × resize, rounding each
        /// to the nearest integer. For example, a 40-pixel glyph with resize 0.671 at ScaleFactor
        /// 1.0 gets (int)(26.84 + 0.5) = 27 pixels.
        /// </summary>
        private Rectangle scaleDestRect(Rectangle rec, int offsetX, int offsetY, double resize) {
            return new Rectangle(
                (int)(offsetX * ScaleFactor + 0.5),
                (int)(offsetY * ScaleFactor + 0.5),
                (int)(rec.Width * ScaleFactor * resize + 0.5),
                (int)(rec.Height * ScaleFactor * resize + 0.5)
                );
        }

        /// <summary>
        /// Process critical error.
        /// </summary>
        private void CriticalError() {
            // Runs on the UI thread from timer1_Tick. It switches the display to the OFF sector
            // with the red LED blinking for 4 s. Then, under devAccessLocker, it stops and closes
            // the device, so the poller falls back to polling for a device. The message box comes
            // last, after the lock is released and the panel is redrawn.
            lock (dispDataLocker) {
                dispLedY = LED_Y_STATE.OFF;
                dispMode = PICPOS_CODES.SEL_OFF;
            }
            ShowCommLed(false);
            setBlinkLed(ref dispLedR, 4000);
            lock (devAccessLocker) {
                isInitialized = false;
                // Keeps a message already supplied with the error flag. Only when none was given
                // is the library's last error text used.
                if (criticalErrorString == string.Empty)
                    criticalErrorString = MyUDmm.GetLastErrStr();
                myStopMeasurement();
                myCloseCommunication();
            }
            setDisplayPicture();
            if (criticalErrorString != string.Empty)
                MessageBoxExType(criticalErrorString, Utils.MessageBoxEx.MessageBoxExButtons.Ok);            
            // Clearing the message lets the next error supply its own text.
            criticalErrorString = string.Empty;
        }

        /// <summary>
        /// Also clears isInitialized, so the next setMMode opens communication again before
        /// starting a measurement.
        /// </summary>
        private void myCloseCommunication() {
            MyUDmm.CloseCommunication();
            isInitialized = false;
        }

        /// <summary>
        /// Every caller holds devAccessLocker. Clearing currentModeTab and both texts leaves the
        /// panel without a value or range until setMMode starts a new measurement.
        /// </summary>
        private void myStopMeasurement() {
            lock (beepSetLocker) {
                SetBeep(false);
            }
            isMeasuringOn = false;
            MyUDmm.StopMeasurement();
            currentModeTab = null;
            dispValueText = string.Empty;
            dispRangeText = string.Empty;
        }

        /// <summary>
        /// Thread bodies for setMMode. Each runs one blocking library call off the UI thread and
        /// leaves its result in a field that setMMode reads after the thread ends.
        /// </summary>
        private void initializeCommunicationThreadProc() {
            initializeCommunicationDevIDN = MyUDmm.InitializeCommunication(0);
        }

        private void startMeasurementThreadProc() {
            startMeasurement_Res = MyUDmm.StartMeasurement(startMeasurement_Type, startMeasurement_mRange);
        }

        /// <summary>
        /// Sets device to given mode.
        /// </summary>
        #region < setMMode > 
        private void setMMode(UDmmPanel.FormPanel.RANGES_STR[] modeTab, int modeRng) {
            // Called on the UI thread by the selector and range handlers with a table and an
            // index. The whole change runs under devAccessLocker, so the poller cannot read
            // between stopping, initialising and starting. Errors are not shown here; they are
            // raised through setCriticalError for timer1_Tick.
            Thread libCallThread;
            UDmmLib.UDmmLibClass.ERROR_CODE commandErr;

            lock (devAccessLocker) {

                // is there any change?
                if (modeRng < 0 || modeRng >= modeTab.Length)
                    return;
                // A running measurement is stopped only when the table or index differs. For the
                // same range it keeps running, and StartMeasurement is called again.
                if (isMeasuringOn && !((modeTab == currentModeTab) && (modeRng == currentModeRng)))
                    myStopMeasurement();

                // Communication is opened on demand: on the first mode selection, or after a
                // close.
                if (!isInitialized) {
                    ShowCommLed(true);
                    initializeCommunicationDevIDN = string.Empty;
                    // The library call runs on a helper thread while this loop redraws every 100
                    // ms with blinking LEDs and a fading hourglass. The loop pumps no messages, so
                    // the Invalidate and Update in setDisplayPicture are what keep the panel
                    // repainting.
                    libCallThread = new Thread(initializeCommunicationThreadProc);
                    libCallThread.Start();
                    dispHourglass = dispHourglassStep;
                    while (libCallThread.IsAlive) {
                        Thread.Sleep(100);
                        switchBlinkLeds();
                        setDisplayPicture();
                    }
                    // Failure is either a library error code or a null identification string. Both
                    // abandon the mode change and leave the message to CriticalError.
                    commandErr = MyUDmm.GetLastErrCode();
                    dispHourglass = 0.0;
                    ShowCommLed(false);
                    if ((commandErr != UDmmLib.UDmmLibClass.ERROR_CODE.ERR_OK) || (initializeCommunicationDevIDN == null)) {
                        lock (setCriticalErrorLocker) {
                            setCriticalError = true;
                            criticalErrorString = MyUDmm.GetLastErrStr();
                        }
                        return;
                    }
                    // An empty identification without an error code also counts as failure. A
                    // non-empty one marks the device ready, with "---" shown until the first
                    // reading.
                    if (initializeCommunicationDevIDN != String.Empty) {
                        dispLedY = LED_Y_STATE.ON;
                        isInitialized = true;
                        dispValueText = "---";
                        dispRangeText = string.Empty;
                    } else {
                        lock (setCriticalErrorLocker) {
                            setCriticalError = true;
                            criticalErrorString = MyUDmm.GetLastErrStr();
                        }
                        return;
                    }
                }

                if (isInitialized) {
                    startMeasurement_Type = modeTab[modeRng].mType;
                    startMeasurement_mRange = modeTab[modeRng].mRange;

                    // Single-pass block. Its early returns leave setMMode with currentModeTab and
                    // currentModeRng unchanged.
                    do {
                        ShowCommLed(true);
                        libCallThread = new Thread(startMeasurementThreadProc);
                        libCallThread.Start();
                        dispHourglass = dispHourglassStep;
                        while (libCallThread.IsAlive) {
                            Thread.Sleep(100);
                            switchBlinkLeds();
                            setDisplayPicture();
                        }
                        dispHourglass = 0.0;
                        ShowCommLed(false);
                        if (startMeasurement_Res == UDmmLib.UDmmLibClass.StartMeasurementResult.MSTAT_ERR) {
                            lock (setCriticalErrorLocker) {
                                setCriticalError = true;
                                criticalErrorString = MyUDmm.GetLastErrStr();
                            }
                            return;
                        }
                        // A high voltage on the input refuses the mode and the user is told
                        // directly. The raised flag with an empty message makes CriticalError shut
                        // the device down, using the library's last error text if it has one.
                        if (startMeasurement_Res == UDmmLib.UDmmLibClass.StartMeasurementResult.MSTAT_INPHV) {
                            MessageBoxExType("Hight voltage is applied to the multimeter's input. Cannot proceed with the selected measurement.", Utils.MessageBoxEx.MessageBoxExButtons.Ok);
                            lock (setCriticalErrorLocker) {
                                setCriticalError = true;
                                criticalErrorString = string.Empty;
                            }
                            return;
                        }
                    } while (false);

                    // Only now are the new table and index recorded, so the range buttons and the
                    // poller's beep check follow the mode that actually started.
                    currentModeTab = modeTab;
                    currentModeRng = modeRng;
                    dispRangeText = modeTab[modeRng].displayRange;
                    isMeasuringOn = true;
                }
            } // lock (devAccessLocker)
            setDisplayPicture();
        }
        #endregion
        #endregion

        /// <summary>
        /// Application timer call back routine.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e) {

            // The timer is paused during the tick because CriticalError can open a modal box, and
            // its message loop would otherwise deliver further ticks into this one.
            timer1.Enabled = false;

            bool doCriticalError;
            lock (setCriticalErrorLocker) {
                doCriticalError = setCriticalError;
                setCriticalError = false;
            }
            // outside that lock: CriticalError takes devAccessLocker, which the reading thread holds while it sets the flag
            if (doCriticalError)
                CriticalError();

            // 50 ms while the intro fade runs (FirstDrawTime 0 or positive), then 300 ms. Each
            // later tick also flips blinking LEDs between lit and dark.
            if (FirstDrawTime >= 0) {
                timer1.Interval = 50;
            } else {
                switchBlinkLeds();
                timer1.Interval = 300;
            }

            // Turns a long pass into a visible hourglass. For example, a pass that started 4.7 s
            // ago gives span = 4, which is above 3, so a hidden hourglass starts fading in. When
            // the next pass begins, span drops below the stored value and the hourglass is hidden.
            // DateTime(0) means the poller is between passes, which also hides it.
            lock (readingTimeLocker) {
                if (readingTimeStart.CompareTo(new DateTime(0)) == 0)
                    dispHourglass = 0.0;
                else {
                    TimeSpan resp = DateTime.Now.Subtract(readingTimeStart);
                    // Whole seconds of the elapsed time, the same as truncating TotalSeconds for a
                    // positive span.
                    int span = resp.Seconds + resp.Minutes * 60 + resp.Hours * 3600 + resp.Days*24*3600;
                    if (span < lastReadSpanDTime)
                        dispHourglass = 0.0;
                    lastReadSpanDTime = span;                    
                    if (span > 3 && dispHourglass == 0.0) {
                        dispHourglass = dispHourglassStep;
                    }
                }
            }            

            setDisplayPicture();
            
            timer1.Enabled = true;
        }

        /// <summary>
        /// Poller loop: wait up to 400 ms, stamp the start time, do one device pass under
        /// devAccessLocker, then clear the stamp. A pass either reads a measurement or, when
        /// nothing is measuring, asks whether a device answers, so the yellow LED reflects its
        /// presence.
        /// </summary>
        void DevReadingThreadProc() {
            while (fullStopReading == false) {
                DevReadingEvent.WaitOne(400, false);
                if (fullStopReading)
                    break;

                string deviceDescription;
                UDmmLib.UDmmLibClass.MeasurementResult resultValue;
                UDmmLib.UDmmLibClass.ERROR_CODE errCode;
                int i;
                double minV, maxV;

                lock (readingTimeLocker) {
                    readingTimeStart = DateTime.Now;
                }

                lock (devAccessLocker) {
                    if (isMeasuringOn && isInitialized) {
                        // Renewing the red and green blink on every reading pass keeps them
                        // blinking while reads continue. They go dark about 2 s after the last
                        // renewal.
                        setBlinkLed(ref dispLedR,2000);
                        setBlinkLed(ref dispLedG,2000);
                        resultValue = MyUDmm.GetMeasurement(0);
                        errCode = MyUDmm.GetLastErrCode();
                        deviceDescription = MyUDmm.GetLastErrStr();
                        // A calibration-temperature error is shown on the panel and does not stop
                        // the measurement.
                        if (errCode == UDmmLib.UDmmLibClass.ERROR_CODE.ERR_CALTEMP) {
                            lock (dispDataLocker) {
                                dispValueText = "CAL ERR";
                                if (showInternalTempInfoWindow)
                                    dispInternalTemp = "CAL error";
                                dispLedY = LED_Y_STATE.ON;
                            }
                        } else {
                            // Any other error text, or a missing result object, ends the
                            // measurement through the error flag. The beep is silenced here at
                            // once instead of waiting for the timer.
                            if (deviceDescription != string.Empty || resultValue == null) {
                                lock (setCriticalErrorLocker) {
                                    setCriticalError = true;
                                    criticalErrorString = deviceDescription;
                                }
                                lock (beepSetLocker) {
                                    SetBeep(false);
                                }
                            } else if (resultValue.valueOK) {
                                lock (dispDataLocker) {
                                    dispValueText = resultValue.ValueString;
                                    if (showInternalTempInfoWindow)
                                        dispInternalTemp = string.Format("int={0:F2}°C probe={1}mV / {2}°C tElem={3}°C", resultValue.TempIntCelsius, resultValue.TempProbeVolts == UDmmLib.UDmmLibClass.VAL_OL ? "---" : string.Format("{0:F3}", resultValue.TempProbeVolts * 1000.0), resultValue.TempProbeCelsius == UDmmLib.UDmmLibClass.VAL_OL ? "---" : string.Format("{0:F2}",resultValue.TempProbeCelsius), resultValue.TempTElemCelsius == UDmmLib.UDmmLibClass.VAL_OL ? "---" : string.Format("{0:F2}", resultValue.TempTElemCelsius));
                                    // The range frame already names the unit, so the value keeps
                                    // only what precedes the first space. For example, "1.234 kHz"
                                    // becomes "1.234". A space at index 0 leaves the text
                                    // unchanged.
                                    if (currentModeTab == rangesHZ) { // remove units from hz display                                        
                                        i = dispValueText.IndexOf(' ');
                                        if (i > 0)
                                            dispValueText = dispValueText.Substring(0, i);
                                    }
                                    dispLedY = LED_Y_STATE.ON;
                                }

                                LastValueTime = Environment.TickCount; // refresh for display value

                                // Beeping applies only to ranges with beepMin ≠ beepMax, which in
                                // these tables is the continuity range. A value from 0 to 20
                                // inclusive starts the loop, and any other value stops it.
                                if (currentModeTab != null) {
                                    minV = currentModeTab[currentModeRng].beepMin;
                                    maxV = currentModeTab[currentModeRng].beepMax;
                                    if (minV != maxV) {
                                        lock (beepSetLocker) {
                                            SetBeep(resultValue.Value >= minV && resultValue.Value <= maxV);
                                        }
                                    }
                                }

                            } else {
                                lock (dispDataLocker) {
                                    // For example, after a good reading at tick 10 000, the value
                                    // stays until the tick count passes 13 000, and only then does
                                    // "---" appear.
                                    if (Environment.TickCount > LastValueTime + NoValueTimeout)
                                        dispValueText = "---";
                                    dispLedY = LED_Y_STATE.ON;
                                }
                            }
                        }
                    } else {
                        // Without a measurement, the pass only asks for a device description. A
                        // non-empty answer lights the yellow LED. Null or an empty string turns it
                        // off only if it is steadily ON, leaving a blinking state alone.
                        deviceDescription = MyUDmm.CheckDeviceVersion(0);
                        if (deviceDescription == null) {
                            lock (dispDataLocker) {
                                if (dispLedY == LED_Y_STATE.ON)
                                    dispLedY = LED_Y_STATE.OFF;
                            }                                    
                        } else if (deviceDescription != String.Empty) {
                            lock (dispDataLocker) {
                                dispLedY = LED_Y_STATE.ON;
                            }
                        } else {
                            lock (dispDataLocker) {
                                if (dispLedY == LED_Y_STATE.ON)
                                    dispLedY = LED_Y_STATE.OFF;
                            }
                        }
                    }
                } // lock (devAccessLocker)

                lock (readingTimeLocker) {
                    readingTimeStart = new DateTime(0);
                }
            }

        }
        #endregion

        #region /* Drawing */
        #region < setDisplayPicture >
        /// <summary>
        /// Starts blinking unless the LED already blinks, in which case its phase is kept. Either
        /// way the shared blink window restarts now and lasts blinkTime ms for every blinking LED.
        /// </summary>
        private void setBlinkLed(ref LED_Y_STATE dispLed, long blinkTime) {
            lock (dispDataLocker) {
                if (dispLed != LED_Y_STATE.BLINK_OFF && dispLed != LED_Y_STATE.BLINK)
                    dispLed = LED_Y_STATE.BLINK;
                BlinkStart = Environment.TickCount;
                BlinkTime = blinkTime;
            }
        }

        /// <summary>
        /// Called from timer1_Tick and from the wait loops in setMMode. Each call flips the blink
        /// phase once, so the calling rate sets the blink rate.
        /// </summary>
        private void switchBlinkLeds() {
            switchBlinkLed(ref dispLedY);
            switchBlinkLed(ref dispLedG);
            switchBlinkLed(ref dispLedR);
        }

        /// <summary>
        /// Expiry is checked before toggling, so an expired LED ends OFF rather than being flipped.
        /// BLINK and BLINK_OFF are the values at or above BLINK, which is why the enum order
        /// matters.
        /// </summary>
        private void switchBlinkLed(ref LED_Y_STATE dispLed) {
            lock (dispDataLocker) {
                if (dispLed >= LED_Y_STATE.BLINK && Environment.TickCount > BlinkStart + BlinkTime)
                    dispLed = LED_Y_STATE.OFF;

                if (dispLed == LED_Y_STATE.BLINK)
                    dispLed = LED_Y_STATE.BLINK_OFF;
                else if (dispLed == LED_Y_STATE.BLINK_OFF)
                    dispLed = LED_Y_STATE.BLINK;
            }
        }

        /// <summary>
        /// Marks device traffic. Red and green blink under a 10-second window while a library call
        /// runs and go off when it ends, and the redraw shows the change at once.
        /// </summary>
        private void ShowCommLed(bool ledsON) {
            lock (dispDataLocker) {
                if (ledsON) {
                    dispLedR = dispLedG = LED_Y_STATE.BLINK;
                    BlinkStart = Environment.TickCount;
                    BlinkTime = 10000; // 10s watchdog to display RED/Green leds
                } else {
                    dispLedR = dispLedG = LED_Y_STATE.OFF;
                }
            }
            setDisplayPicture();
        }
        /// <summary>
        /// For elements drawn every time. An unchanged element gets prevVis equal to currVis, so
        /// nothing is invalidated, while a changed one adds its area.
        /// </summary>
        private void drawItem(Graphics grfx, PICPOS_CODES code, ref Region invRegion, bool changed) {
            drawItem(grfx, code, ref invRegion, !changed, true);
        }
        /// <summary>
        /// Draws the item only when visible, but invalidates its scaled area whenever visibility
        /// changed. A hidden item disappears because the background painted beneath it shows
        /// through again.
        /// </summary>
        private void drawItem(Graphics grfx, PICPOS_CODES code, ref Region invRegion, bool prevVis, bool currVis) {
            int index;
            Rectangle scaled;

            index = GetItemInx(code);
            if (index >= 0) {
                PICPOS_STR item = myPicItems[index];
                scaled = scaleDestRect(item.srcPlace, item.dstPos);
                if (currVis)
                    grfx.DrawImage(bitmapItems, scaled, item.srcPlace, GraphicsUnit.Pixel);
                if (prevVis != currVis)
                    invRegion.Union(scaled);
            }
        }
        /// <summary>
        /// Alpha variant. Alpha is clamped to 0..1 and applied through the colour matrix's alpha
        /// entry, while the other diagonal entries stay 1. With useMask, the colour of the item's
        /// top-left sheet pixel is made transparent in bitmapItems itself, which persists for later
        /// draws. The area is invalidated whenever alpha changed since the last draw.
        /// </summary>
        private void drawItem(Graphics grfx, PICPOS_CODES code, ref Region invRegion, double prevAlpha, double curAlpha, bool useMask) {
            int index;
            float drawAlpha;
            Rectangle scaled;

            index = GetItemInx(code);
            if (index >= 0) {                
                if (curAlpha <= 0.0)
                    drawAlpha = 0;
                else if (curAlpha >= 1.0)
                    drawAlpha = 1;
                else
                    drawAlpha = (float)curAlpha;
                PICPOS_STR item = myPicItems[index];
                scaled = scaleDestRect(item.srcPlace, item.dstPos);
                if (drawAlpha > 0) {
                    ColorMatrix grayMatrix = new ColorMatrix();
                    grayMatrix.Matrix00 = grayMatrix.Matrix11 = grayMatrix.Matrix22 = grayMatrix.Matrix44 = 1.0F;
                    grayMatrix.Matrix33 = drawAlpha;
                    ImageAttributes wndDrawAttributes = new ImageAttributes();
                    wndDrawAttributes.SetColorMatrix(grayMatrix);
                    if (useMask) {
                        Color mColor = bitmapItems.GetPixel(item.srcPlace.X, item.srcPlace.Y);
                        bitmapItems.MakeTransparent(mColor);
                    }
                    grfx.DrawImage(bitmapItems, scaled,
                        item.srcPlace.X, item.srcPlace.Y, item.srcPlace.Width, item.srcPlace.Height,
                        GraphicsUnit.Pixel, wndDrawAttributes);
                    wndDrawAttributes.Dispose();
                }
                if (prevAlpha != curAlpha)
                    invRegion.Union(scaled);
            }
        }

        /// <summary>
        /// Unconditional draw with no invalidation. It is used for the background, which is
        /// repainted under all other items on every normal redraw.
        /// </summary>
        private void drawItem(Graphics grfx, PICPOS_CODES code) {
            int index;
            Rectangle scaled;

            index = GetItemInx(code);
            if (index >= 0) {
                PICPOS_STR item = myPicItems[index];
                scaled = scaleDestRect(item.srcPlace, item.dstPos);
                grfx.DrawImage(bitmapItems, scaled, item.srcPlace, GraphicsUnit.Pixel);
            }
        }
        /// <summary>
        /// A LED is lit in ON and BLINK and dark in OFF and BLINK_OFF. When the state changed,
        /// passing !isVis as the previous visibility forces invalidation. For example, BLINK →
        /// BLINK_OFF gives isVis false and prevVis true, so the LED area is repainted dark.
        /// </summary>
        private void drawLED(Graphics grfx, PICPOS_CODES code, ref Region invRegion, LED_Y_STATE prevStat, LED_Y_STATE currStat) {
            bool isVis = (currStat == LED_Y_STATE.ON) || (currStat == LED_Y_STATE.BLINK);
            drawItem(grfx, code, ref invRegion, (prevStat != currStat) ? !isVis : isVis, isVis);
        }
        /// <summary>
        /// Lays text out in sheet glyphs inside a frame, scaled so glyphs of VTXT's height fit the
        /// frame's height. Texts not starting with a sign or space get a leading space, so positive
        /// and negative values line up. A glyph that would reach the frame's right edge is dropped,
        /// along with everything after it. Centring example for RTXT (204 × 49): scale is 49/73 ≈
        /// 0.671, "5 V" becomes " 5 V" with widths 19+27+19+27 = 92, so drawing starts (204 − 92) /
        /// 2 = 56 pixels in.
        /// </summary>
        private void drawText(Graphics grfx, PICPOS_CODES frameCode, ref Region invRegion, string prevText, string dispText, bool center) {
            // Unit symbols become single characters whose codes hit the OHM, MICRO and DEGR
            // glyphs. An empty text stays empty and draws nothing.
            string useText = dispText.Replace("Ohm", "Ϩ");
            if (useText.Length > 0) {
                useText = useText.Replace("µ", "ϩ");
                useText = useText.Replace("°", "Ϫ");
                if (!(useText[0] == '-' || useText[0] == '+' || useText[0] == ' '))
                    useText = " " + useText;
            }

            Rectangle FrameRect = getItemDstRect(frameCode);
            Rectangle CharRect = getItemDstRect(PICPOS_CODES.VTXT);
            
            // scale that fonts to the requested height
            // value font
            double scaleF = (double)FrameRect.Height / (double)CharRect.Height;
            int curPos = 0;
            if (center) {                
                for (int i = 0; i < useText.Length; i++) {
                    Rectangle src = getCharSrcRect(useText[i]);
                    curPos += (int)(src.Width * scaleF + 0.5);
                }
                curPos = (FrameRect.Width - curPos) / 2;
            }
            for (int i = 0; i < useText.Length; i++) {
                Rectangle src = getCharSrcRect(useText[i]);
                int srcWidth = (int)(src.Width * scaleF + 0.5);
                if (curPos + srcWidth >= FrameRect.Width)
                    break;
                grfx.DrawImage(bitmapItems, scaleDestRect(src, FrameRect.X + curPos, FrameRect.Y, scaleF), src, GraphicsUnit.Pixel);
                curPos += srcWidth;
            }
            // The whole frame is invalidated when the text changed, so leftover glyphs of a longer
            // previous text vanish under the redrawn background.
            if (prevText!=dispText)
                invRegion.Union(FrameRect);
        }

        /// <summary>
        /// Every caller runs on the UI thread. Shared values are snapshotted under dispDataLocker.
        /// If nothing compared has changed, it returns. Otherwise the whole panel is redrawn into
        /// the background bitmap and only the changed elements are invalidated.
        /// </summary>
        private void setDisplayPicture() {
            Graphics wndGraphics = Graphics.FromImage(this.BackgroundImage);
            try {
                LED_Y_STATE ledStateY, ledStateG, ledStateR;
                string valueText;

                lock (dispDataLocker) {
                    ledStateY = dispLedY;
                    ledStateG = dispLedG;
                    ledStateR = dispLedR;
                    valueText = dispValueText;

                    if (showInternalTempInfoWindow) {
                        if (textBoxInternalTemp.Text != dispInternalTemp)
                            textBoxInternalTemp.Text = dispInternalTemp;
                    }
                }

                // Early exit when every compared value matches its last drawn copy. During the
                // intro fade the copies are not updated, so this check never cuts the fade short.
                if ((prevValueText == valueText) && (prevRangeText == dispRangeText) &&
                    (prevLedY == ledStateY) && (prevLedG == ledStateG) && (prevLedR == ledStateR) &&
                    (prevMode == dispMode) && (prevRngUp == dispRngUp) && (prevRngDn == dispRngDn) &&
                    (prevLogo == dispLogo) && (prevHourglass == dispHourglass))
                    return;

                Region needInvalidate = new Region();
                needInvalidate.MakeEmpty();

                wndGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                wndGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                
                // initial effect
                if (FirstDrawTime == 0) {                    
                    // first redraw datetime
                    FirstDrawTime = Environment.TickCount;
                    if (FirstDrawTime == 0)
                        FirstDrawTime = 1;
                }
                if (Environment.TickCount >= FirstDrawTime + FirstDrawAnimTime - 600) // leave the last frame to be drawn by normal code
                    FirstDrawTime = -1;

                // Fade example: at 1500 ms, z = 0.5 and alpha is 0.25. At 2400 ms, FirstDrawTime
                // becomes -1 and that same call takes the normal path, painting the background
                // fully opaque.
                if (FirstDrawTime >= 0) {
                    // magnify
                    double z = (Environment.TickCount - FirstDrawTime) / (double)FirstDrawAnimTime;
                    z = Math.Pow(z, 2);
                    drawItem(wndGraphics, PICPOS_CODES.BCKG, ref needInvalidate, 0, z, false);
                } else {
                    // background
                    drawItem(wndGraphics, PICPOS_CODES.BCKG);
                    // texts
                    drawItem(wndGraphics, dispMode, ref needInvalidate, dispMode != prevMode);
                    // LEDs
                    drawLED(wndGraphics, PICPOS_CODES.LED_Y, ref needInvalidate, prevLedY, ledStateY);
                    drawLED(wndGraphics, PICPOS_CODES.LED_G, ref needInvalidate, prevLedG, ledStateG);
                    drawLED(wndGraphics, PICPOS_CODES.LED_R, ref needInvalidate, prevLedR, ledStateR);
                    // Up & Down button
                    drawItem(wndGraphics, PICPOS_CODES.RNG_UP, ref needInvalidate, prevRngUp, dispRngUp);
                    drawItem(wndGraphics, PICPOS_CODES.RNG_DN, ref needInvalidate, prevRngDn, dispRngDn);
                    // logo link
                    drawItem(wndGraphics, PICPOS_CODES.LOGO, ref needInvalidate, prevLogo, dispLogo);
                    // value
                    drawText(wndGraphics, PICPOS_CODES.VTXT, ref needInvalidate, prevValueText, valueText, false);
                    // range
                    drawText(wndGraphics, PICPOS_CODES.RTXT, ref needInvalidate, prevRangeText, dispRangeText, true);
                    // hourglass
                    drawItem(wndGraphics, PICPOS_CODES.HOURGLASS, ref needInvalidate, prevHourglass, dispHourglass, true);
                    // shot circuit
                    drawItem(wndGraphics, PICPOS_CODES.SHORT, ref needInvalidate, prevShort, dispShort);

                    // Recorded only after a normal redraw, so the next call can skip drawing when
                    // nothing changed.
                    prevValueText = valueText;
                    prevRangeText = dispRangeText;
                    prevLedY = ledStateY;
                    prevLedG = ledStateG;
                    prevLedR = ledStateR;
                    prevMode = dispMode;
                    prevRngUp = dispRngUp;
                    prevRngDn = dispRngDn;
                    prevLogo = dispLogo;
                    prevHourglass = dispHourglass;
                    prevShort=dispShort;

                    // Advances the hourglass fade one step per normal redraw. Once it reaches 1.0
                    // it stays there until timer1_Tick or setMMode resets it to 0.
                    if (dispHourglass > 0.0 && dispHourglass < 1.0)
                        dispHourglass += dispHourglassStep;


                }
                // Invalidate followed by Update repaints the changed areas synchronously. This
                // matters in setMMode's wait loop, where no message loop runs.
                if (!needInvalidate.IsEmpty(wndGraphics)) {
                    this.Invalidate(needInvalidate);
                    this.Update();
                }
                needInvalidate.Dispose();
            } finally {
                if (wndGraphics!=null)
                    wndGraphics.Dispose();                
            }
            return;
        }

        #endregion

        #region < SetBeep >

        /// <summary>
        /// Every caller holds beepSetLocker, since both threads switch the beep.
        /// </summary>
        private void SetBeep(bool on) {
            if (beepPlayer == null)
                return;
            if (on && !beepPlayerOn) {
                beepPlayerOn = true;
                beepPlayer.PlayLooping();
                dispShort = true;
            } else if (!on && beepPlayerOn) {
                beepPlayerOn = false;
                beepPlayer.Stop();
                dispShort = false;
            }
        }

        #endregion
        #endregion

        #region /* Mouse */

        /// <summary>
        /// Hit test in form coordinates against the unscaled item regions. The stored region is
        /// copied before Intersect, because Intersect changes the region it is called on. Returns
        /// the first item in array order whose area contains the point, or -1.
        /// </summary>
        private int GetClickedItem(Point mousePoint) {
            Rectangle mouseRect = new Rectangle(mousePoint, new Size(1, 1));

            Graphics wndGraphics = this.CreateGraphics();
            try {
                for (int index = 0; index < myPicItems.Length; index++) {
                    PICPOS_STR item = myPicItems[index];
                    if (item.mouseHandler != null) {
                        using (Region testClick = new Region(item.mouseRegion.GetRegionData())) {
                            testClick.Intersect(mouseRect);
                            if (!testClick.IsEmpty(wndGraphics))
                                return index;
                        }
                    }
                }
            } finally {
                if (wndGraphics != null)
                    wndGraphics.Dispose();
            }
            return -1;
        }

        /// <summary>
        /// On mouse button down event.
        /// </summary>
        private void FormPanel_MouseDown(object sender, MouseEventArgs e) {
            int hitIndex;

            // Only the left button starts a gesture. The pressed item's code stays in
            // lastMouseCode for the whole gesture, while later events pass the item under the
            // cursor.
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            hitIndex = GetClickedItem(new Point(e.X, e.Y));
            if (hitIndex >= 0) {
                lastMouseHandler = myPicItems[hitIndex].mouseHandler;
                lastMouseStart = new Point(e.X, e.Y);
                lastMouseCode = myPicItems[hitIndex].code;

                lastMouseHandler(MOUSE_STATE.DOWN, e, lastMouseCode);
                setDisplayPicture();
            }
        }

        /// <summary>
        /// Phase of a gesture, passed to a MouseHandler.
        /// </summary>
        private enum MOUSE_STATE {
            MOVE,
            UP,
            DOWN
        }

        /// <summary>
        /// itemCode is the item under the cursor for this event, or NONE when there is none.
        /// </summary>
        private delegate void MouseHandler(MOUSE_STATE state, MouseEventArgs e, PICPOS_CODES itemCode);

        /// <summary>
        /// On mouse move event.
        /// </summary>
        private void FormPanel_MouseMove(object sender, MouseEventArgs e) {
            // Moves are forwarded only during a captured gesture. Moving the cursor over items
            // without one changes nothing.
            if (lastMouseHandler != null) {
                PICPOS_CODES curMouseCode = PICPOS_CODES.NONE;
                int hitIndx = GetClickedItem(new Point(e.X, e.Y));
                if (hitIndx >= 0)
                    curMouseCode = myPicItems[hitIndx].code;

                lastMouseHandler(MOUSE_STATE.MOVE, e, curMouseCode);
                setDisplayPicture();
            }
        }

        /// <summary>
        /// On mouse button up event.
        /// </summary>
        private void FormPanel_MouseUp(object sender, MouseEventArgs e) {
            // A release of another button is ignored and leaves the gesture open. A left release
            // always ends it, even over no item.
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            if (lastMouseHandler != null) {
                PICPOS_CODES curMouseCode = PICPOS_CODES.NONE;
                int hitIndx = GetClickedItem(new Point(e.X, e.Y));
                if (hitIndx >= 0) {
                    curMouseCode = myPicItems[hitIndx].code;
                }

                lastMouseHandler(MOUSE_STATE.UP, e, curMouseCode);
            }

            lastMouseHandler = null;
        }

        #endregion

        /// <summary>
        /// Mouse events for the 'Window drag' event.
        /// </summary>
        private void mouseHandler_wndDrag(MOUSE_STATE state, MouseEventArgs e, PICPOS_CODES itemCode) {
            // lastMouseStart stays at the press point in form coordinates. Moving the form by the
            // cursor's offset from it puts that point back under the cursor. For example, pressed
            // at (100, 10) with the cursor now at (105, 12), the form moves 5 right and 2 down.
            if (state == MOUSE_STATE.MOVE) {
                Left += e.X - lastMouseStart.X;
                Top += e.Y - lastMouseStart.Y;
            }
        }

        private void mouseHandler_LOGO(MOUSE_STATE state, MouseEventArgs e, PICPOS_CODES itemCode) {
            // The logo is highlighted while the cursor is over it during a press. Releasing over
            // it asks before opening a web address through the shell, and releasing elsewhere just
            // drops the highlight.
            bool isHover = (itemCode == PICPOS_CODES.LOGO);

            if (state == MOUSE_STATE.UP) {
                dispLogo = false;
                if (isHover) {
                    if (MessageBoxExType("Do you want to visit the DraveRen site?", Utils.MessageBoxEx.MessageBoxExButtons.Yes)) {
                        System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo("www.draveren.example");
                        System.Diagnostics.Process.Start(sInfo);
                    }
                }
            } else
                dispLogo = isHover;
            setDisplayPicture();
        }

        private void mouseHandler_SEL(MOUSE_STATE state, MouseEventArgs e, PICPOS_CODES itemCode) {
            RANGES_STR[] mode;

            // During a press, the selector picture follows the sector under the cursor as a
            // preview. It returns to the running mode's sector when the cursor is off all sectors.
            if (itemCode >= PICPOS_CODES.SEL_FIRST && itemCode <= PICPOS_CODES.SEL_LAST)
                dispMode = itemCode;
            else
                dispMode = currentModeCode;

            // Only a release over a sector acts, and it acts on the sector under the cursor, which
            // need not be the one pressed.
            if (state == MOUSE_STATE.UP && itemCode >= PICPOS_CODES.SEL_FIRST && itemCode <= PICPOS_CODES.SEL_LAST) {
                // OFF stops and closes the device before asking. Answering No leaves the panel
                // open with no measurement until another sector is chosen.
                if (itemCode == PICPOS_CODES.SEL_OFF) {
                    lock (devAccessLocker) {
                        myStopMeasurement();
                        myCloseCommunication();
                    }
                    if (MessageBoxExType("Do you want to stop the program?", Utils.MessageBoxEx.MessageBoxExButtons.Yes)) {
                        this.Close();
                    }                    
                } else {
                    currentModeCode = itemCode;
                    // Starting from the current table means an unmatched code leaves mode equal to
                    // currentModeTab, so nothing starts. A selected mode always begins at entry 0,
                    // so switching back to a mode does not restore its earlier range.
                    mode = currentModeTab;
                    switch (itemCode) {
                        case PICPOS_CODES.SEL_VDC:
                            mode = rangesVDC;
                            break;
                        case PICPOS_CODES.SEL_VAC:
                            mode = rangesVAC;
                            break;
                        case PICPOS_CODES.SEL_VAD:
                            mode = rangesVAD;
                            break;
                        case PICPOS_CODES.SEL_ADC:
                            mode = rangesADC;
                            break;
                        case PICPOS_CODES.SEL_AAC:
                            mode = rangesAAC;
                            break;
                        case PICPOS_CODES.SEL_OHM:
                            mode = rangesOHM;
                            break;
                        case PICPOS_CODES.SEL_SHO:
                            mode = rangesSHO;
                            break;
                        case PICPOS_CODES.SEL_CAP:
                            mode = rangesCAP;
                            break;
                        case PICPOS_CODES.SEL_HZ:
                            mode = rangesHZ;
                            break;
                        case PICPOS_CODES.SEL_DIO:
                            mode = rangesDIO;
                            break;
                        case PICPOS_CODES.SEL_TMP:
                            mode = rangesTMP;
                            break;
                    }

                    if (mode != currentModeTab)
                        setMMode(mode, 0);
                }
            }
            setDisplayPicture();            
        }

        private void mouseHandler_rangeUpDn(MOUSE_STATE state, MouseEventArgs e, PICPOS_CODES itemCode) {
            // isHover compares with the pressed button, so the highlight and the step belong to
            // the button that was pressed.
            bool isHover = (itemCode == lastMouseCode);

            if (state == MOUSE_STATE.UP) {
                if (lastMouseCode == PICPOS_CODES.RNG_DN)
                    dispRngDn = false;
                else
                    dispRngUp = false;
                // A release over the pressed button steps one range. For example, in rangesOHM at
                // index 0 (AUTO), UP starts index 1, "500 Ohm". At either end of the table the
                // step is skipped, just as the highlight was.
                if (isHover && currentModeTab != null) {
                    if (lastMouseCode == PICPOS_CODES.RNG_DN && currentModeRng > 0) {
                        setMMode(currentModeTab, currentModeRng - 1);
                    }
                    if (lastMouseCode == PICPOS_CODES.RNG_UP && currentModeRng < currentModeTab.Length - 1) {
                        setMMode(currentModeTab, currentModeRng + 1);
                    }
                }
            } else {
                // While pressed, a button lights only if a step in its direction exists, so at
                // index 0 the down button stays dark.
                if (lastMouseCode == PICPOS_CODES.RNG_DN)
                    dispRngDn = (currentModeTab != null && currentModeRng > 0) ? isHover : false;
                else
                    dispRngUp = (currentModeTab != null && currentModeRng < currentModeTab.Length - 1) ? isHover : false;
            }
            setDisplayPicture();
        }

        /// <summary>
        /// Shows a modal box owned by the form. It returns true only when the returned button text
        /// equals the name of the expected button: Yes in Yes mode, Ok otherwise. For example,
        /// pressing No in Yes mode returns false.
        /// </summary>
        private bool MessageBoxExType(string msg, Utils.MessageBoxEx.MessageBoxExButtons alertMode) {
            MessageBoxEx MyMessageBox = MessageBoxExManager.CreateMessageBox(null);
            MyMessageBox.Caption = "UDMM";
            MyMessageBox.Text = msg;
            MyMessageBox.TextColor = Color.FromArgb(0,228,255);
                        
            MyMessageBox.AllowSaveResponse = false;
            MyMessageBox.SaveResponseText = "";

            MessageBoxExButtons retButton = MessageBoxExButtons.Ok;
            
            if (alertMode == MessageBoxExButtons.Yes) {
                MyMessageBox.AddButton(MessageBoxExButtons.Yes);
                MyMessageBox.AddButton(MessageBoxExButtons.No);
                MyMessageBox.Icon = MessageBoxExIcon.Question;
                retButton = MessageBoxExButtons.Yes;
            } else if (alertMode == MessageBoxExButtons.Cancel) {
                MyMessageBox.AddButton(MessageBoxExButtons.Ok);
                MyMessageBox.AddButton(MessageBoxExButtons.Cancel);
                MyMessageBox.Icon = MessageBoxExIcon.Exclamation;
                retButton = MessageBoxExButtons.Ok;
            } else if (alertMode == MessageBoxExButtons.OkInfo) { 
                MyMessageBox.AddButton(MessageBoxExButtons.Ok);
                MyMessageBox.Icon = MessageBoxExIcon.Information;
                retButton = MessageBoxExButtons.Ok;
            } else {
                MyMessageBox.AddButton(MessageBoxExButtons.Ok);
                MyMessageBox.Icon = MessageBoxExIcon.Stop;
                retButton = MessageBoxExButtons.Ok;
            }

            // Set the background color
            MyMessageBox.BackgroundColor = Color.FromArgb(45, 104, 132);

            string ret = MyMessageBox.Show(this);
            return ret == retButton.ToString();

        }

        /// <summary>
        /// Disposes the components container, which owns timer1.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPanel));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.textBoxMousePos = new System.Windows.Forms.TextBox();
            this.textBoxInternalTemp = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // textBoxMousePos
            // 
            this.textBoxMousePos.Location = new System.Drawing.Point(3, 5);
            this.textBoxMousePos.Name = "textBoxMousePos";
            this.textBoxMousePos.Size = new System.Drawing.Size(117, 20);
            this.textBoxMousePos.TabIndex = 0;
            // 
            // textBoxInternalTemp
            // 
            this.textBoxInternalTemp.Location = new System.Drawing.Point(3, 26);
            this.textBoxInternalTemp.Name = "textBoxInternalTemp";
            this.textBoxInternalTemp.Size = new System.Drawing.Size(556, 20);
            this.textBoxInternalTemp.TabIndex = 1;
            // 
            // FormPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(564, 145);
            this.Controls.Add(this.textBoxInternalTemp);
            this.Controls.Add(this.textBoxMousePos);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormPanel";
            this.Text = "FormPanel";
            this.Load += new System.EventHandler(this.FormPanel_Load);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FormPanel_MouseUp);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormPanel_MouseDown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormPanel_FormClosing);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormPanel_MouseMove);
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        #endregion

        /// <summary>
        /// One selectable range. displayRange is drawn in the range frame, and mRange and mType are
        /// passed to StartMeasurement. The beep window is active only when beepMin and beepMax
        /// differ.
        /// </summary>
        private struct RANGES_STR {
            public string displayRange;
            public double mRange;
            public double beepMin;
            public double beepMax;
            public UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS mType;

            /// <summary>
            /// Sets both beep limits to 0, which leaves beeping off for the range.
            /// </summary>
            public RANGES_STR(string _displayRange, double _mRange, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS _mType) {
                displayRange = _displayRange;
                mRange = _mRange;
                mType = _mType;
                beepMin = 0;
                beepMax = 0;
            }
            public RANGES_STR(string _displayRange, double _mRange, UDmmLib.UDmmLibClass.UDMM_MEASUREMENTS _mType, double _beepMin, double _beepMax) {
                displayRange = _displayRange;
                mRange = _mRange;
                mType = _mType;
                beepMin = _beepMin;
                beepMax = _beepMax;
            }
        }

        /// <summary>
        /// The order matters: switchBlinkLed treats every value from BLINK upward as blinking.
        /// BLINK_ON is another name for BLINK.
        /// </summary>
        private enum LED_Y_STATE {
            OFF=0,
            ON=1,
            BLINK=2, BLINK_ON = BLINK,
            BLINK_OFF=3
        }

        #region /* PICTURE */
        /// <summary>
        /// Values below 256 are character codes of glyph items. Values from 1000 to 1026
        /// (SPEC_START to SPEC_END − 1) are graphic items stored in IndexItems. SEL_FIRST..SEL_LAST
        /// bound the selector sectors checked by mouseHandler_SEL. OHM shares 1000 with SPEC_START,
        /// so the item entered as SPEC_START is the ohm glyph.
        /// </summary>
        private enum PICPOS_CODES {
            NONE                = 0,
            SPEC_START          = 1000,
            OHM                 = 1000,
            MICRO               = 1001,
            DEGR                = 1002,
            BCKG                = 1003, // background
            DRAG                = 1004, // window drag region
            VTXT                = 1005, // value text frame
            RTXT                = 1006, // range text frame
            RNG_UP              = 1007,
            RNG_DN              = 1008,
            LED_Y               = 1009,
            LED_G               = 1010,
            LED_R               = 1011,
            LOGO                = 1012,
            HOURGLASS           = 1013,
            SHORT               = 1014,

            SEL_FIRST           = 1015,
            SEL_VDC             = SEL_FIRST,    // DC Voltage
            SEL_VAC             = 1016,    // AC Voltage
            SEL_VAD             = 1017,    // AC+DC Voltage (TrueRMS)
            SEL_DIO             = 1018,    // Diode test
            SEL_OHM             = 1019,    // Resistance measurement
            SEL_SHO             = 1020,    // Short circuit test
            SEL_HZ              = 1021,    // Frequency measurement
            SEL_CAP             = 1022,    // Capacitity measurement
            SEL_TMP             = 1023,    // Temperature measurement
            SEL_ADC             = 1024,    // DC Current
            SEL_AAC             = 1025,    // AC Current
            SEL_OFF             = 1026,
            SEL_LAST            = SEL_OFF,

            SPEC_END            = 1027
        }
        /// <summary>
        /// srcPlace is cut from the sheet and dstPos is where it is drawn. mouseRegion is where the
        /// item reacts once a handler is set. As a struct, an element must be changed in place in
        /// the array.
        /// </summary>
        private struct PICPOS_STR {
            public PICPOS_CODES code;
            public Rectangle srcPlace; // position in symbols-file
            public Point dstPos; // position in destination picture
            public MouseHandler mouseHandler;
            public Region mouseRegion;
            /// <summary>
            /// Glyph entry: drawn at its sheet position, with its sheet rectangle as the hit area.
            /// </summary>
            public PICPOS_STR(char _code, int x, int y, int w, int h) {
                code = (PICPOS_CODES)_code;
                srcPlace = new Rectangle(x, y, w, h);
                dstPos = new Point(x, y);
                mouseRegion = new Region(new Rectangle(x, y, w, h));
                mouseHandler = null;
            }
            public PICPOS_STR(PICPOS_CODES _code, int x, int y, int w, int h) {
                code = _code;
                srcPlace = new Rectangle(x, y, w, h);
                dstPos = new Point(x, y);
                mouseRegion = new Region(new Rectangle(x, y, w, h));
                mouseHandler = null;
            }
            /// <summary>
            /// Drawn away from its sheet position. The hit area has the sheet rectangle's size at
            /// the drawing position.
            /// </summary>
            public PICPOS_STR(PICPOS_CODES _code, int x, int y, int w, int h, int dstX, int dstY) {
                code = _code;
                srcPlace = new Rectangle(x, y, w, h);
                dstPos = new Point(dstX, dstY);
                mouseRegion = new Region(new Rectangle(dstX, dstY, w, h));
                mouseHandler = null;
            }
            /// <summary>
            /// Explicit hit rectangle. DRAG uses it with an empty sheet rectangle, so it only
            /// defines the drag area.
            /// </summary>
            public PICPOS_STR(PICPOS_CODES _code, int x, int y, int w, int h, int dstX, int dstY, Rectangle rect) {
                code = _code;
                srcPlace = new Rectangle(x, y, w, h);
                dstPos = new Point(dstX, dstY);
                mouseRegion = new Region(rect);
                mouseHandler = null;
            }
            /// <summary>
            /// The points are joined in order, and CloseFigure adds the edge back to the first
            /// point. The selector entries pass a wedge with its corner at (563, 237), and SEL_OFF
            /// passes a four-point outline.
            /// </summary>
            public PICPOS_STR(PICPOS_CODES _code, int x, int y, int w, int h, int dstX, int dstY, Point[] points) {
                code = _code;
                srcPlace = new Rectangle(x, y, w, h);
                dstPos = new Point(dstX, dstY);
                using (GraphicsPath triangle = new GraphicsPath()) {
                    for (int i = 0; i < points.Length - 1; i++)
                        triangle.AddLine(points[i], points[i + 1]);
                    triangle.CloseFigure();
                    mouseRegion = new Region(triangle);
                }
                mouseHandler = null;
            }
        }
        #endregion
    }
}
