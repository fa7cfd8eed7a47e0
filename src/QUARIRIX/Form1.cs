/*
 * Connects to the board through the TestEra.eradll COM handler, reads its firmware version, and on
 * request reflashes the board along with its BLE and Wi-Fi modules. The constructor finds the
 * serial port and calls connectBoard, which parses the version into ver2, ver2_2 and maxFrenoPos;
 * every later step relies on these values. timer1 ticks every 500 ms and does all further work: it
 * watches the link through EmergencyList, re-reads the version and user data when the link comes
 * back, and advances the active update sequence by one state. A sequence reads the stored table
 * into tab[0], switches the board to boot mode, writes an embedded image as firmware.era onto the
 * drive labelled IK00, ejects that drive, waits for the COM link, writes the table back, and then
 * chains the BLE and Wi-Fi sequences. All transfers share the static USERT buffer, so its contents
 * hold only until the next transfer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TestEra;
using System.Management;
using Microsoft.Win32;
using System.Linq;



namespace QUARIRIX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Incremented once per timer tick. As a short it wraps to negative after 32767 ticks,
        /// which is about four and a half hours at the 500 ms interval.
        /// </summary>
        short TimeLifeMonitor = 0;

        /// <summary>
        /// Set to true by connectBoard once the board has answered.
        /// </summary>
        public bool connUSB = false;
        /// <summary>
        /// Number of table rows for the connected firmware, chosen by connectBoard. It is static
        /// because it sizes every table transfer at 402 bytes per row.
        /// </summary>
        private static int maxFrenoPos;
        public bool firstTIME = true;
        /// <summary>
        /// Port name taken from the constructor's WMI scan, such as "COM5", or empty when no port
        /// matched.
        /// </summary>
        public string bcom = String.Empty;

        public struct itemtab
        {
            public short Velocita;
            public short Potenza;
        }

        /// <summary>
        /// The constructor allocates 100 entries for Velocita and MAX_FRENO_LIMITE by 100 for
        /// Potenza; the inline sizes noted on these fields are not the ones allocated.
        /// </summary>
        public struct usertab
        {
            public short Numero;
            public short[] Velocita; //[25]
            public short[,] Potenza; //[10, 25]

        }

        

        /// <summary>
        /// Overlays an Int32 with its four bytes. b4 is the byte at offset 0 and b1 the byte at
        /// offset 3, so on a little-endian machine b4 is the lowest byte.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct InvDW
        {
            [FieldOffset(0)]
            public Int32 tmp;

            [FieldOffset(0)]
            public Byte b4;

            [FieldOffset(1)]
            public Byte b3;

            [FieldOffset(2)]
            public Byte b2;

            [FieldOffset(3)]
            public Byte b1;
        }

        /// <summary>
        /// Overlays an Int16 with its two bytes, which lets a value be split into bytes and rebuilt
        /// from them. On a little-endian machine b2 at offset 0 is the low byte, so writing b2 and
        /// then b1 gives low-byte-first order: 0x1234 becomes 0x34, 0x12.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct InvW
        {
            [FieldOffset(0)]
            public Int16 tmp;

            [FieldOffset(0)]
            public Byte b2;

            [FieldOffset(1)]
            public Byte b1;
        }

        /// <summary>
        /// Numeric first field of the version. ver2_2 holds the two digits that follow the first
        /// character of the third field.
        /// </summary>
        private int ver2_0 = 0;
        private int ver2_1 = 0;
        private int ver2_2 = 0;

        /// <summary>
        /// Only tab[0] is read or written in this class. Its arrays are allocated in the
        /// constructor before any load or save.
        /// </summary>
        public static usertab[] tab = new usertab[3];
        public static int cntEject = 0;

        /// <summary>
        /// Shared buffer for every SendDataUser and RecvDataUser call, pinned with fixed each time.
        /// Each read overwrites it, so data must be parsed before the next transfer. The largest
        /// table shown is 402 x 31 = 12462 bytes, which fits in its 14336 bytes.
        /// </summary>
        public static Byte[] USERT = new Byte[14336];

        /// <summary>
        /// Consecutive ticks with bit 31 of EmergencyList set, held at 2 once the link is marked
        /// down. cntAdbg counts every such tick, and cntAdbg2 counts drops from linked to unlinked.
        /// </summary>
        int cntA = 0;
        int cntAdbg = 0;
        int cntAdbg2 = 0;
        string nomeMD = "";
        /// <summary>
        /// Root of the drive whose volume label contains IK00, such as "E:\". Its first character
        /// is the letter passed to EjectDrive.
        /// </summary>
        string driveMD = "";
        /// <summary>
        /// Incremented once per drive enumerated in the polling states.
        /// </summary>
        Int16 nDrive = -1;

        /// <summary>
        /// Current state of each tick-driven sequence, where -1 means idle. button5_Click starts
        /// one firmware sequence at 0, and the firmware sequences start the BLE and Wi-Fi ones.
        /// </summary>
        Int16 fase_upd03 = -1;
        Int16 fase_upd04 = -1;
        Int16 fase_updble = -1;
        Int16 fase_updwifi = -1;

        bool esci = false;
        /// <summary>
        /// Ticks spent in the current wait state. The drive and link waits give up once it passes
        /// 40, which is about 20 seconds at 500 ms per tick.
        /// </summary>
        long waitMD = 0;
        /// <summary>
        /// Set by button5_Click for older builds so that the BLE step runs.
        /// </summary>
        bool aggBLE = false;

        /// <summary>
        /// Counter values captured in state 50 so that state 55 can tell new traffic from old.
        /// </summary>
        UInt32 oldcntTX;
        UInt32 oldcntRX;

        /// <summary>
        /// Result of the latest Wi-Fi transfer in aggiorna_wifi.
        /// </summary>
        bool ret1wifi = false;
        /// <summary>
        /// Set by the constructor when the OS check fails; the first tick then closes the form.
        /// </summary>
        bool chiudi = false;
        /// <summary>
        /// Set by loaddataupd once the table has been read. savedataupd writes the table back only
        /// while this is set.
        /// </summary>
        bool fdataupd = false;

        /// <summary>
        /// Firmware version string from GetVerSoft and its dot-separated parts. Most checks compare
        /// ver2[0] and ver2[1] as text, so "04" and "4" do not match.
        /// </summary>
        public String ver = "";
        public String[] ver2 = new String[3];
        /// <summary>
        /// Serializes npos rows of 402 bytes each. Every row holds the two bytes of tab[0].Numero,
        /// then, for each of the 100 columns, the speed followed by that row's power, low byte
        /// first. The same Numero and speeds are repeated in every row. For npos 31 this fills
        /// 12462 bytes, matching the 402 * maxFrenoPos length given to SendDataUser.
        /// </summary>
        public unsafe void saveTAB(Byte* buff, short npos)
        {
            InvW wt = new InvW();
            for (int j = 0; j < npos; j++)
            {
                wt.tmp = tab[0].Numero;
                *buff++ = wt.b2;
                *buff++ = wt.b1;
                // Speed and power alternate, so column i of row j starts at byte offset j*402 + 2
                // + i*4; for example, row 1 column 3 starts at 416.
                for (int i = 0; i < 100; i++)
                {
                    wt.tmp = tab[0].Velocita[i];
                    *buff++ = wt.b2;
                    *buff++ = wt.b1;
                    wt.tmp = tab[0].Potenza[j, i];
                    *buff++ = wt.b2;
                    *buff++ = wt.b1;
                }
            }
        }

        /// <summary>
        /// Uses the same layout as the other overload, with the row count taken from maxFrenoPos.
        /// </summary>
        public unsafe void saveTAB(Byte* buff)
        {
            InvW wt = new InvW();
            int npos = maxFrenoPos;
            for (int j = 0; j < npos; j++)
            {
                wt.tmp = tab[0].Numero;
                *buff++ = wt.b2;
                *buff++ = wt.b1;
                for (int i = 0; i < 100; i++)
                {
                    wt.tmp = tab[0].Velocita[i];
                    *buff++ = wt.b2;
                    *buff++ = wt.b1;
                    wt.tmp = tab[0].Potenza[j, i];
                    *buff++ = wt.b2;
                    *buff++ = wt.b1;
                }
            }
        }

        /// <summary>
        /// Reads npos rows in saveTAB's layout from buff into tab[0], so buff must hold 402 * npos
        /// bytes. Numero is kept only from row 1, so a one-row buffer leaves it unchanged. The
        /// power values fill row j of Potenza.
        /// </summary>
        public static unsafe void loadTAB(Byte* buff, int npos)
        {
            InvW wt = new InvW();
            for (int j = 0; j < npos; j++)
            {
                wt.b2 = *buff++;
                wt.b1 = *buff++;
                if (j == 1)
                {
                    tab[0].Numero = wt.tmp;
                }
                for (int i = 0; i < 100; i++)
                {
                    wt.b2 = *buff++;
                    wt.b1 = *buff++;
                    // With 10 rows, only row 1 supplies the speeds. With any other count, each row
                    // overwrites them, so a 26-row read leaves the speeds from row 25.
                    if (npos == 10)
                    {
                        if (j == 1)
                        {
                            tab[0].Velocita[i] = wt.tmp;
                        }
                    }
                    else
                    {
                        tab[0].Velocita[i] = wt.tmp;
                    }
                    wt.b2 = *buff++;
                    wt.b1 = *buff++;
                    tab[0].Potenza[j, i] = wt.tmp;
                }
            }
        }
        /// <summary>
        /// Overwrites columns 0 to 15 of row 0 of the power table with fixed values; columns 16 to
        /// 99 keep what was read. loaddataupd calls this right after loadTAB, so these values are
        /// the ones savedataupd later writes back.
        /// </summary>
        public static unsafe void setFrenoZero()
        {
            tab[0].Potenza[0, 0] = 0;
            tab[0].Potenza[0, 1] = 12;
            tab[0].Potenza[0, 2] = 14;
            tab[0].Potenza[0, 3] = 17;
            tab[0].Potenza[0, 4] = 20;
            tab[0].Potenza[0, 5] = 22;
            tab[0].Potenza[0, 6] = 25;
            tab[0].Potenza[0, 7] = 27;
            tab[0].Potenza[0, 8] = 29;
            tab[0].Potenza[0, 9] = 33;
            tab[0].Potenza[0, 10] = 35;
            tab[0].Potenza[0, 11] = 39;
            tab[0].Potenza[0, 12] = 41;
            tab[0].Potenza[0, 13] = 44;
            tab[0].Potenza[0, 14] = 50;
            tab[0].Potenza[0, 15] = 55;
        }


        /// <summary>
        /// Writes four bytes: SviluppoRuota low byte first, then two zero bytes.
        /// </summary>
        public unsafe void saveDATA(Byte* buff)
        {
            InvW wt = new InvW();
            wt.tmp = TestEra.eradll.SviluppoRuota;
            *buff++ = wt.b2;
            *buff++ = wt.b1;
            *buff++ = 0;
            *buff++ = 0;
        }

        /// <summary>
        /// Reads only the first two bytes, low byte first, into SviluppoRuota and ignores the rest
        /// of a longer read.
        /// </summary>
        public unsafe void loadDATA(Byte* buff)
        {
            InvW wt = new InvW();
            wt.b2 = *buff++;
            wt.b1 = *buff++;
            TestEra.eradll.SviluppoRuota = wt.tmp;
        }

        /// <summary>
        /// Writes maxFrenoPos values of posF at two bytes each, low byte first, so 31 rows take 62
        /// bytes.
        /// </summary>
        public unsafe void savePOSFRENO(Byte* buff)
        {
            InvW wt = new InvW();
            int npos = maxFrenoPos;
            for (int i = 0; i < npos; i++)
            {
                wt.tmp = TestEra.eradll.posF[i];
                *buff++ = wt.b2;
                *buff++ = wt.b1;
            }
        }

        /// <summary>
        /// Reads npos two-byte values into posF, so posF must have at least npos entries.
        /// </summary>
        public unsafe void loadPOSFRENO(Byte* buff, int npos)
        {
            InvW wt = new InvW();
            for (int i = 0; i < npos; i++)
            {
                wt.b2 = *buff++;
                wt.b1 = *buff++;
                TestEra.eradll.posF[i] = wt.tmp;
            }
        }

        public Form1()
        {
            // Replaces this thread's number format with a new NumberFormatInfo whose decimal
            // separator is ".", so formatting and parsing on this thread use a dot whatever the
            // locale. The other number settings come from the new NumberFormatInfo, not from the
            // locale.
            System.Globalization.CultureInfo customCulture =
            new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
            System.Globalization.NumberFormatInfo newNumberFormat =
            new System.Globalization.NumberFormatInfo();
            newNumberFormat.NumberDecimalSeparator = ".";
            customCulture.NumberFormat = newNumberFormat;
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            this.InitializeComponent();
            label1.Text = "Press UPDATE to start the update process.";

            label6.Text = Environment.OSVersion.Version.Major.ToString();
            // Rejects versions 6.2 and up within major 6; 6.0, 6.1 and any other major pass. On
            // rejection the constructor skips connectBoard and only starts the timer, whose first
            // tick closes the form.
            if ((Environment.OSVersion.Version.Major == 6) &&
                 (Environment.OSVersion.Version.Minor > 1))
            {
                MessageBox.Show("   WARNING !!! This Windows version is not compatible !!! \n\n\tUse Windows 7 or 10 to upgrade MD", "WARNING", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                chiudi = true;
            }

            tab[0].Velocita = new short[100];
            // MAX_FRENO_LIMITE rows is the largest maxFrenoPos, and 100 columns match the inner
            // loops of saveTAB and loadTAB.
            tab[0].Potenza = new short[TestEra.eradll.MAX_FRENO_LIMITE, 100];
            // Update and the info icon stay disabled until connectBoard reaches the board.
            button5.Enabled = false;
            pictureBox1.Enabled = false;
            // The arrays inside the TestEra structures are allocated here, before anything
            // connects or loads.
            TestEra.eradll.user_bu.Freno_Pos = new short[TestEra.eradll.MAX_FRENO_LIMITE];
            TestEra.eradll.user_bu.Tab_WattDiff = new UInt16[TestEra.eradll.MAX_DRV_STEPS];
            TestEra.eradll.user_bu.Tab_Inc = new Int16[TestEra.eradll.MAX_DRV_STEPS];
            TestEra.eradll.user_bu.Tab_Dec = new Int16[TestEra.eradll.MAX_DRV_STEPS];
            TestEra.eradll.user_bu.dummy = new ushort[18];
            TestEra.eradll.user_bu.btName = new Char[17];

            TestEra.eradll.user3G.dummy_user_Serial = new ushort[13];
            TestEra.eradll.user3G.dummy_user = new ushort[370];

            label2.Text = "---";

            try
            {
                // Pairs the port names the OS reports with WMI serial ports by DeviceID, giving
                // entries such as "COM5 - caption". For each entry containing "ERA", the text
                // between the first "(" after index 1 and the next ")" becomes bcom. A later
                // matching entry replaces it, and a matching entry without both brackets sets it
                // to empty.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
                {
                    string[] portnames = System.IO.Ports.SerialPort.GetPortNames();
                    var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();

                    var tList = (from n in portnames
                                 join p in ports on n equals p["DeviceID"].ToString()
                                 select n + " - " + p["Caption"]).ToList();


                    foreach (string s in tList)
                    {
                        if (s.Contains("ERA"))
                        {
                            int PFrom = s.IndexOf("(", 1);
                            int PTo = s.IndexOf(")", PFrom + 1);
                            if (PFrom != -1 && PTo != -1)
                            {
                                bcom = s.Substring(PFrom + 1, PTo - PFrom - 1);
                            }
                            else
                            {
                                bcom = "";
                            }
                        }

                    }
                }

                // Stores the port number without its "COM" prefix in MDUpdate.ini next to the
                // executable, so "COM5" gives "5". When bcom is empty, Substring(3) throws, the
                // empty catch swallows the exception and nothing is written; a WMI failure is
                // swallowed the same way.
                ManagementINI ini = new ManagementINI(Path.GetDirectoryName(Application.ExecutablePath) + @"\" + "MDUpdate.ini"); //Filepath is the path of .ini file on your computer.
                ini.WriteFile("MD", "COM", bcom.Substring(3));

            }

            catch { }


            // connectBoard runs only when the OS check passed.
            if (!chiudi)
                connectBoard();
            else
                timer1.Enabled = true;
        }

        /// <summary>
        /// Registers the COM handler, waits for traffic, then reads the firmware version and
        /// derives maxFrenoPos and the appv values. The Update button is enabled only at the end of
        /// the success path, so everything that uses ver2, ver2_2 or maxFrenoPos depends on this
        /// method having succeeded.
        /// </summary>
        public void connectBoard()
        {
            if (!TestEra.eradll.AddComHandler(TestEra.eradll.TBoardType.BOARDTYPE_A1001, "MD", out TestEra.eradll.h))
            {
                MessageBox.Show("Add Handler !", "ERROR...", MessageBoxButtons.OK);
                return;
            }

            TestEra.eradll.SetStats(TestEra.eradll.h);

            // Polls the counters until both TX and RX reach 2 or 5000 ms pass. Subtracting
            // TickCount values keeps the timing correct across the counter's wraparound.
            int tic = Environment.TickCount;
            do
            {
                TestEra.eradll.GetStats(TestEra.eradll.h, out TestEra.eradll.cntTX, out TestEra.eradll.cntRX, out TestEra.eradll.cntTO, out TestEra.eradll.cntCRC);
                if (TestEra.eradll.cntTX >= 2 && TestEra.eradll.cntRX >= 2)
                    break;
            } while (Environment.TickCount - tic < 5000);

            // The handler check and both counters must all pass; otherwise the error box shows the
            // library's last error code and the controls stay disabled.
            if (TestEra.eradll.CheckComHandler(TestEra.eradll.h) && TestEra.eradll.cntTX >= 2 && TestEra.eradll.cntRX >= 2)
            {
                TestEra.eradll.SetDecimals(TestEra.eradll.h, 2);
                TestEra.eradll.GetBoardVersion(TestEra.eradll.h);

                // The version needs at least three dot-separated parts, and the third must have at
                // least three characters, or the indexing and Substring below throw. For
                // "04.00.C41", ver2 is {"04","00","C41"}, ver2_0 is 4 and ver2_2 is 41.
                ver = Marshal.PtrToStringAnsi(TestEra.eradll.GetVerSoft(TestEra.eradll.h));
                ver2 = ver.Split('.');
                this.Text = "MAGNETIC DAYS Update - firmware v." + ver;

                if (!Int32.TryParse(ver2[0], out ver2_0)) ver2_0 = 0;
                // A non-numeric build number shows an error and returns before the timer and the
                // buttons are enabled.
                if (!Int32.TryParse(ver2[2].Substring(1, 2), out ver2_2))
                {
                    MessageBox.Show("Errore Lettura versione Firmware", "ERROR...", MessageBoxButtons.OK);
                    return;
                }
                // Major 02 gives 26 rows. Major 03 gives 26 for an A build and 31 for a B build,
                // and stays at 10 for any other letter. Major 04 gives 31, and anything else gives
                // 10. For example, "03.00.B38" gives 31.
                maxFrenoPos = 10;

                if (ver2[0] == "02")
                {
                    maxFrenoPos = 26;
                }
                else if (ver2[0] == "03")
                {
                    if (ver2[2].StartsWith("A"))
                        maxFrenoPos = 26;
                    else if (ver2[2].StartsWith("B"))
                        maxFrenoPos = 31;
                }
                else if (ver2[0] == "04")
                {
                    maxFrenoPos = 31;
                }

                // Stores the parsed version in TestEra.eradll; appv2 receives ver2_1.
                TestEra.eradll.appv1 = (short)ver2_0;
                TestEra.eradll.appv2 = (short)ver2_1;
                TestEra.eradll.appv3 = (short)ver2_2;

                // Starting the timer begins link monitoring, and the update sequences also run
                // from its ticks.
                timer1.Enabled = true;
                connUSB = true;
                button5.Enabled = true;
                pictureBox1.Enabled = true;
            }
            else
            {
                MessageBox.Show("Magnetic Days not found ! \n" + TestEra.eradll.GetLastErrorCode(TestEra.eradll.h).ToString(), "ERROR...", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Runs every 500 ms and drives everything after connection. It refreshes the status
        /// labels, tracks the link through bit 31 of EmergencyList, re-reads the version and user
        /// data when the link returns, and then advances the active firmware sequence by one state.
        /// </summary>
        private unsafe void timer1_Tick(object sender, EventArgs e)
        {
            // The timer is stopped for the whole tick and restarted at the end. A tick that runs
            // for seconds in the BLE or Wi-Fi loops, or pumps messages with Application.DoEvents,
            // therefore cannot start a nested tick. Any return that skips the final line must
            // re-enable the timer itself, as the version-error path does.
            timer1.Enabled = false;

            TimeLifeMonitor++;

            // This path returns without re-enabling the timer, so it runs once.
            if (chiudi)
            {
                Close();
                return;
            }

            // Labels 7 to 10 show the raw state numbers of the four sequences.
            label7.Text = fase_upd04.ToString();
            label8.Text = fase_upd03.ToString();
            label9.Text = fase_updble.ToString();
            label10.Text = fase_updwifi.ToString();
            if (TestEra.eradll.user.VersionWifi_major > 0)
            {
                label5.Text = "WIFI Ver: "
                            + TestEra.eradll.user.VersionWifi_major.ToString() + "."
                            + TestEra.eradll.user.VersionWifi_minor.ToString() + "."
                            + TestEra.eradll.user.VersionWifi_patch.ToString() + "."
                            + TestEra.eradll.user.VersionWifi_build.ToString();
            }
            else
            {
                label5.Text = " --- ";
            }

            TestEra.eradll.GetStats(TestEra.eradll.h, out TestEra.eradll.cntTX, out TestEra.eradll.cntRX, out TestEra.eradll.cntTO, out TestEra.eradll.cntCRC);

            // Shows the link parameters and the TX / RX / timeout / CRC counters.
            label2.Text = Marshal.PtrToStringAnsi(TestEra.eradll.GetLinkParam(TestEra.eradll.h)) + "     " + TestEra.eradll.cntTX.ToString() + " / " + TestEra.eradll.cntRX.ToString() + " / " + TestEra.eradll.cntTO.ToString() + " / " + TestEra.eradll.cntCRC.ToString();

            try
            {
                uint ext;

                TestEra.eradll.EmergencyList = TestEra.eradll.GetEmergencyList(TestEra.eradll.h, &ext);
                // Only the low byte of ext is kept.
                TestEra.eradll.emergencyExt = ext & 0xff;

                // A set bit 31 turns the indicator yellow for the first two ticks. On the third
                // consecutive tick it turns red and clears fLink, and cntA then stays at 2, so the
                // sequence set, set, set shows yellow, yellow, red.
                if ((TestEra.eradll.EmergencyList & 0x80000000) == 0x80000000)
                {
                    cntAdbg++;
                    if (++cntA > 2)
                    {
                        cntA = 2;
                        if (TestEra.eradll.fLink)
                            cntAdbg2++;
                        TestEra.eradll.fLink = false;
                        panel2.BackColor = Color.Red;
                    }
                    else
                    {
                        panel2.BackColor = Color.Yellow;
                    }
                }
                else
                {
                    // A clear bit resets the count. If the link had been marked down, it is
                    // re-established and the version is re-read, so ver2 and ver2_2 follow
                    // whatever firmware answers after a drop.
                    cntA = 0;
                    panel2.BackColor = Color.Green;
                    if (!TestEra.eradll.fLink)
                    {
                        TestEra.eradll.GetBoardLinked(TestEra.eradll.h);
                        TestEra.eradll.SetBoardLinked(TestEra.eradll.h);
                        TestEra.eradll.fLink = true;

                        TestEra.eradll.GetBoardVersion(TestEra.eradll.h);
                        ver = Marshal.PtrToStringAnsi(TestEra.eradll.GetVerSoft(TestEra.eradll.h));
                        ver2 = ver.Split('.');
                        this.Text = "MAGNETIC DAYS Update - firmware v." + ver;

                        if (!Int32.TryParse(ver2[0], out ver2_0)) ver2_0 = 0;
                        TestEra.eradll.ver2_0 = ver2_0;
                        // On a parse failure the tick restarts the timer and returns with fLink
                        // already true, so user data is not read again until the next drop.
                        if (!Int32.TryParse(ver2[2].Substring(1, 2), out ver2_2))
                        {
                            MessageBox.Show("Errore Lettura versione Firmware", "ERROR...", MessageBoxButtons.OK);
                            timer1.Enabled = true;
                            return;
                        }


                        // Major 3 reads sizeof(userdata) bytes from offset 0 into the older
                        // layout. Majors above 3 read 512 bytes from 1000000 into the 3G layout
                        // and copy them into user, so the Wi-Fi version shown above and checked by
                        // aggiorna_wifi comes from either layout. Majors below 3 read nothing.
                        if (ver2_0 == 3)
                        {
                            fixed (Byte* buff = &USERT[0])
                            {
                                if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 0, sizeof(TestEra.eradll.userdata)))
                                {
                                    TestEra.eradll.loadUSER(buff);
                                }
                            }
                        }
                        else if (ver2_0 > 3)
                        {
                            fixed (Byte* buff = &USERT[0])
                            {
                                if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 1000000, 512))
                                {
                                    TestEra.eradll.loadUSER_3G(buff);
                                    user3G2user();
                                }
                            }
                        }
                    }
                }
            }
            // A re-read that throws leaves fLink false, so the next clear tick reads again.
            catch { TestEra.eradll.fLink = false; }

            // At most one of these sequences is active, because button5_Click starts only one and
            // the abort states clear both.
            if (fase_upd03 > -1) aggiorna_firmware_03();
            if (fase_upd04 > -1) aggiorna_firmware_04();

            timer1.Enabled = true;
        }

        /// <summary>
        /// Releases the COM handler when the form closes.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            TestEra.eradll.DelComHandler(out TestEra.eradll.h);
        }

        /// <summary>
        /// Reads the table from 100000 and then two bytes from 200000 through the same buffer, so
        /// loadTAB must finish before the second read overwrites USERT.
        /// </summary>
        private unsafe void button4_Click(object sender, EventArgs e)
        {
            fixed (Byte* buff = &USERT[0])
            {
                if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 100000, 402 * maxFrenoPos))
                {
                    loadTAB(buff, maxFrenoPos);
                }
                if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 200000, 2))
                {
                    loadDATA(buff);
                }
            }
        }


        /// <summary>
        /// Chooses the sequence from the version read by connectBoard: major 03 or 04 with minor 00
        /// and a build number up to 41. "03.00.B38" sets aggBLE, since 38 is below 39, and starts
        /// fase_upd03 at 0. "04.00.C36" starts fase_upd04 without BLE, which needs a build below
        /// 36. The next timer tick begins the work.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("WARNING !!! NOT upgrade with battery of the PC and NOT disconnect the USB cable during the upgrade for NO REASON !!! \n\n Continue?", "WARNING", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                return;

            // The controls are disabled here and re-enabled by whichever path ends the sequence,
            // so Update cannot be pressed again mid-run.
            button5.Enabled = false;
            pictureBox1.Enabled = false;
            if ((ver2[0] == "03" && ver2_2 <= 41) && ver2[1] == "00")
            {
                if (ver2_2 < 39 && ver2[1] == "00")
                    aggBLE = true;
                fase_upd03 = 0;
            }
            else if ((ver2[0] == "04" && ver2_2 <= 41) && ver2[1] == "00")
            {
                if (ver2_2 < 36 && ver2[1] == "00")
                    aggBLE = true;
                fase_upd04 = 0;
            }
            else
            {
                // A minor other than 00 shows a warning. A build above 41 with minor 00, such as
                // "04.00.C42", only re-enables the controls, with no message.
                if (ver2[1] != "00")
                    MessageBox.Show("Firmware Not Compatible !", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                button5.Enabled = true;
                pictureBox1.Enabled = true;
            }
        }

        /// <summary>
        /// Final step of both firmware sequences. It re-enables the controls and re-reads the
        /// version for the title, ver2 and ver2_2, and returns false only when the build number
        /// does not parse.
        /// </summary>
        private bool endupd()
        {
            bool ret = false;

            label1.Text = "Updating END ... OK!!!";
            button5.Enabled = true;
            pictureBox1.Enabled = true;

            TestEra.eradll.GetBoardVersion(TestEra.eradll.h);

            ver = Marshal.PtrToStringAnsi(TestEra.eradll.GetVerSoft(TestEra.eradll.h));
            ver2 = ver.Split('.');
            this.Text = "MAGNETIC DAYS Update - firmware v." + ver;

            if (!Int32.TryParse(ver2[0], out ver2_0)) ver2_0 = 0;
            if (!Int32.TryParse(ver2[2].Substring(1, 2), out ver2_2))
            {
                MessageBox.Show("Errore Lettura versione Firmware", "ERROR...", MessageBoxButtons.OK);
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Writes the table read by loaddataupd back to address 2000000 as 402 * maxFrenoPos bytes.
        /// It sends only when ver2's major is 04 and fdataupd is set, and otherwise returns true
        /// without sending. timer1_Tick re-reads ver2 after a link drop, so the major checked here
        /// belongs to the firmware that answered last.
        /// </summary>
        private unsafe bool savedataupd()
        {
            bool ret = true;
            fixed (Byte* buff = &USERT[0])
            {
                if (ver2[0] == "04")
                {
                    if (fdataupd)
                    {
                        label1.Text = "Updating Data...";
                        Application.DoEvents();

                        // USERT may have been overwritten since loaddataupd, for example by the
                        // user-data read in timer1_Tick, so the bytes are rebuilt here from
                        // tab[0].
                        saveTAB(buff, (short)maxFrenoPos);

                        ret = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 2000000, (402 * maxFrenoPos));
                        if (!ret)
                        {
                            MessageBox.Show("Saving Data Table ERROR", "Saving Data ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            button5.Enabled = true;
                            pictureBox1.Enabled = true;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the table before flashing, for major 04 with a build up to 41 only. It reads 402 *
        /// maxFrenoPos bytes from 2000000, parses them into tab[0] and applies setFrenoZero. Other
        /// versions return true with nothing read.
        /// </summary>
        private unsafe bool loaddataupd()
        {
            bool ret = true;

            if (ver2[0] == "04" && ver2_2 <= 41)
            {
                fixed (Byte* buff = &USERT[0])
                {
                    if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 2000000, (402 * maxFrenoPos)))
                    {

                        loadTAB(buff, maxFrenoPos);
                        setFrenoZero();

                        fdataupd = true;
                    }
                    else
                    {
                        MessageBox.Show("Loading Data Table ERROR", "Loading Data ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        return false;
                    }
                }
            }
            return ret;
        }



        /// <summary>
        /// State machine for major-03 updates, advanced by one case per timer tick, so each
        /// pass-through state such as 25, 35, 60 and 65 adds one tick (about 500 ms) of delay.
        /// Order: read data, boot mode, wait for the drive, write firmware.era, eject, wait for the
        /// COM link, save data, then BLE, Wi-Fi and endupd. Its drive, link and file errors show a
        /// box, re-enable the controls and set the state to -1.
        /// </summary>
        private void aggiorna_firmware_03()
        {
            switch (fase_upd03)
            {
                case 0:
                    if (loaddataupd())
                        fase_upd03 = 2;
                    else
                        fase_upd03 = -1;
                    break;
                case 2:
                    label1.Text = "Set Board Booting...";
                    // From here on, the sequence waits for a drive instead of sending over the COM
                    // link.
                    TestEra.eradll.SetBoardBooting(TestEra.eradll.h);
                    fase_upd03 = 5;
                    break;
                case 5:
                    label1.Text = "Waiting...";
                    waitMD = 0;
                    fase_upd03 = 10;
                    break;
                case 10:
                    waitMD++;
                    // Polls all drives each tick for a ready volume whose label contains "IK00",
                    // and the first match sets driveMD. After 41 ticks without a match, about 20
                    // seconds, it reports ERROR...1.
                    foreach (System.IO.DriveInfo dInfo in System.IO.DriveInfo.GetDrives())
                    {
                        nDrive++;
                        if (dInfo.IsReady)
                        {
                            if (dInfo.VolumeLabel.Contains("IK00"))
                            {
                                driveMD = dInfo.RootDirectory.ToString();
                                fase_upd03 = 15;
                                break;
                            }
                        }
                    }
                    if (waitMD > 40)
                    {
                        MessageBox.Show("MD not found!", "ERROR...1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...1";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd03 = -1;
                    }
                    break;
                case 15:
                    label1.Text = "Updating Firmware...";
                    // Guards the eject in state 30, which indexes driveMD[0].
                    if (driveMD.Length > 0)
                    {
                        fase_upd03 = 20;
                    }
                    else
                    {
                        MessageBox.Show("MD not found!", "ERROR...2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...2";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd03 = -1;
                    }
                    break;
                case 20:
                    // Deletes any old firmware.era at the drive root, then writes the embedded
                    // image that matches the version. Majors 01 and 02 each have one image, and
                    // major 03 picks by the A or B build letter. For any other combination the
                    // file is created but left empty. Only IOException is caught here.
                    try
                    {
                        if (File.Exists(driveMD + "firmware.era"))
                        {
                            File.Delete(driveMD + "firmware.era");
                        }
                        using (FileStream dest = new FileStream(driveMD + "firmware.era", FileMode.Create,
                            FileAccess.ReadWrite))
                        {
                            if (ver2[0] == "01")
                                dest.Write(MDUpdate.Properties.Resources.firmware6, 0, MDUpdate.Properties.Resources.firmware6.Length);
                            else if (ver2[0] == "02")
                                dest.Write(MDUpdate.Properties.Resources.firmware2_25, 0, MDUpdate.Properties.Resources.firmware2_25.Length);
                            else if (ver2[0] == "03")
                            {
                                if (ver2[2].StartsWith("A"))
                                    dest.Write(MDUpdate.Properties.Resources.firmware_03_xx_A41, 0, MDUpdate.Properties.Resources.firmware_03_xx_A41.Length);
                                else if (ver2[2].StartsWith("B"))
                                    dest.Write(MDUpdate.Properties.Resources.firmware_03_xx_B41, 0, MDUpdate.Properties.Resources.firmware_03_xx_B41.Length);
                            }
                        }
                        fase_upd03 = 25;
                    }
                    catch (IOException)
                    {
                        MessageBox.Show("Writing Firmware ERROR", "ERROR...5", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...5";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd03 = -1;
                    }
                    break;
                case 25:
                    fase_upd03 = 30;
                    break;
                case 30:
                    label1.Text = "    Waiting ...";
                    // Ejects by drive letter, the first character of driveMD, so "E:\" gives 'E'.
                    EjectUSB.EjectDrive(driveMD[0]);
                    fase_upd03 = 35;
                    break;
                case 35:
                    fase_upd03 = 40;
                    break;
                case 40:
                    waitMD = 0;
                    fase_upd03 = 50;
                    break;
                case 45:
                    waitMD++;
                    foreach (System.IO.DriveInfo dInfo in System.IO.DriveInfo.GetDrives())
                    {
                        nDrive++;
                        if (dInfo.IsReady)
                        {
                            if (dInfo.VolumeLabel.Contains("IK00"))
                            {
                                fase_upd03 = 50;
                                break;
                            }
                        }
                    }
                    if (waitMD > 40)
                    {
                        MessageBox.Show("MD not found!", "ERROR...3", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...3";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd03 = -1;
                    }
                    break;
                // Snapshots the counters, which timer1_Tick refreshes every tick, so that state 55
                // can require new traffic in both directions.
                case 50:
                    waitMD = 0;
                    oldcntTX = TestEra.eradll.cntTX;
                    oldcntRX = TestEra.eradll.cntRX;
                    fase_upd03 = 55;
                    break;
                case 55:
                    // Waits for the handler check to pass and for both counters to exceed the
                    // snapshot. It gives up with ERROR...4 after 41 ticks.
                    waitMD++;
                    TestEra.eradll.GetStats(TestEra.eradll.h, out TestEra.eradll.cntTX, out TestEra.eradll.cntRX, out TestEra.eradll.cntTO, out TestEra.eradll.cntCRC);
                    if (TestEra.eradll.CheckComHandler(TestEra.eradll.h) && TestEra.eradll.cntTX > oldcntTX && TestEra.eradll.cntRX > oldcntRX)
                    {
                        fase_upd03 = 60;
                    }
                    else if (waitMD > 40)
                    {
                        MessageBox.Show("MD not found!", "ERROR...4", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...4";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd03 = -1;
                    }
                    break;
                case 60:
                    fase_upd03 = 65;
                    break;
                case 65:
                    fase_upd03 = 70;
                    break;
                case 70:
                    label1.Text = "Updating Firmware OK !";
                    fase_upd03 = 75;
                    break;
                case 75:
                    // Restores the table read before flashing. On failure, savedataupd shows its
                    // own box and the sequence ends.
                    if (savedataupd())
                        fase_upd03 = 80;
                    else
                        fase_upd03 = -1;
                    break;
                // Starts the BLE sequence, which aggiorna_ble then advances from state 85 on the
                // following ticks.
                case 80:
                    fase_upd03 = 85;
                    fase_updble = 0;
                    break;
                // Stays here until aggiorna_ble sets fase_updble back to -1. A failed BLE or Wi-Fi
                // step's state 99 has also set fase_upd03 to -1, and the sequence ends there.
                case 85:
                    aggiorna_ble();
                    if (fase_updble == -1 && fase_upd03 != -1)
                    {
                        fase_upd03 = 90;
                        fase_updwifi = 0;
                    }
                    break;
                // Advances the Wi-Fi sequence once per tick until it returns to -1, then finishes
                // with endupd.
                case 90:
                    aggiorna_wifi();
                    if (fase_updwifi == -1 && fase_upd03 != -1)
                        fase_upd03 = 95;
                    break;
                case 95:
                    // The sequence ends at -1 whether or not the version re-read parses; endupd
                    // has already shown any error.
                    if (endupd())
                        fase_upd03 = -1;
                    else
                        fase_upd03 = -1;
                    break;
            }
        }

        /// <summary>
        /// Has the same states and timing as aggiorna_firmware_03 and chains BLE and Wi-Fi the same
        /// way. It differs in the image choice of state 20 and in pumping messages while state 55
        /// waits.
        /// </summary>
        private void aggiorna_firmware_04()
        {
            switch (fase_upd04)
            {
                case 0:
                    if (loaddataupd())
                        fase_upd04 = 2;
                    else
                        fase_upd04 = -1;
                    break;
                case 2:
                    label1.Text = "Set Board Booting...";
                    TestEra.eradll.SetBoardBooting(TestEra.eradll.h);
                    fase_upd04 = 5;
                    break;
                case 5:
                    label1.Text = "Waiting...";
                    waitMD = 0;
                    fase_upd04 = 10;
                    break;
                case 10:
                    waitMD++;
                    foreach (System.IO.DriveInfo dInfo in System.IO.DriveInfo.GetDrives())
                    {
                        nDrive++;
                        if (dInfo.IsReady)
                        {
                            if (dInfo.VolumeLabel.Contains("IK00"))
                            {
                                driveMD = dInfo.RootDirectory.ToString();
                                fase_upd04 = 15;
                                break;
                            }
                        }
                    }
                    if (waitMD > 40)
                    {
                        MessageBox.Show("MD not found!", "ERROR...1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...1";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd04 = -1;
                    }
                    break;
                case 15:
                    label1.Text = "Updating Firmware...";
                    if (driveMD.Length > 0)
                    {
                        fase_upd04 = 20;
                    }
                    else
                    {
                        MessageBox.Show("MD not found!", "ERROR...2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...2";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd04 = -1;
                    }
                    break;
                case 20:
                    try
                    {
                        if (File.Exists(driveMD + "firmware.era"))
                        {
                            File.Delete(driveMD + "firmware.era");
                        }
                        using (FileStream dest = new FileStream(driveMD + "firmware.era", FileMode.Create,
                            FileAccess.ReadWrite))
                        {
                            // Major 04 images are picked by the C or D build letter; any other
                            // letter leaves firmware.era empty.
                            if (ver2[2].StartsWith("C"))
                                dest.Write(MDUpdate.Properties.Resources.firmware_04_xx_C41, 0, MDUpdate.Properties.Resources.firmware_04_xx_C41.Length);
                            else if (ver2[2].StartsWith("D"))
                                dest.Write(MDUpdate.Properties.Resources.firmware_04_xx_D41, 0, MDUpdate.Properties.Resources.firmware_04_xx_D41.Length);
                        }
                        fase_upd04 = 25;
                    }
                    catch (IOException)
                    {
                        MessageBox.Show("Writing Firmware ERROR", "ERROR...5", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...5";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd04 = -1;
                    }
                    break;
                case 25:
                    fase_upd04 = 30;
                    break;
                case 30:
                    label1.Text = "    Waiting ...";
                    EjectUSB.EjectDrive(driveMD[0]);
                    fase_upd04 = 35;
                    break;
                case 35:
                    fase_upd04 = 40;
                    break;
                case 40:
                    waitMD = 0;
                    fase_upd04 = 50;
                    break;
                case 45:
                    waitMD++;
                    foreach (System.IO.DriveInfo dInfo in System.IO.DriveInfo.GetDrives())
                    {
                        nDrive++;
                        if (dInfo.IsReady)
                        {
                            if (dInfo.VolumeLabel.Contains("IK00"))
                            {
                                fase_upd04 = 50;
                                break;
                            }
                        }
                    }
                    if (waitMD > 40)
                    {
                        MessageBox.Show("MD not found!", "ERROR...3", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...3";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd04 = -1;
                    }
                    break;
                case 50:
                    waitMD = 0;
                    oldcntTX = TestEra.eradll.cntTX;
                    oldcntRX = TestEra.eradll.cntRX;
                    fase_upd04 = 55;
                    break;
                case 55:
                    waitMD++;
                    TestEra.eradll.GetStats(TestEra.eradll.h, out TestEra.eradll.cntTX, out TestEra.eradll.cntRX, out TestEra.eradll.cntTO, out TestEra.eradll.cntCRC);
                    // Lets the window repaint between polls. The timer is stopped during the tick,
                    // so this cannot start a nested tick.
                    Application.DoEvents();
                    if (TestEra.eradll.CheckComHandler(TestEra.eradll.h) && TestEra.eradll.cntTX > oldcntTX && TestEra.eradll.cntRX > oldcntRX)
                    {
                        fase_upd04 = 60;
                    }
                    else if (waitMD > 40)
                    {
                        MessageBox.Show("MD not found!", "ERROR...4", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label1.Text = "Error...4";
                        button5.Enabled = true;
                        pictureBox1.Enabled = true;
                        fase_upd04 = -1;
                    }
                    break;
                case 60:
                    fase_upd04 = 65;
                    break;
                case 65:
                    fase_upd04 = 70;
                    break;
                case 70:
                    label1.Text = "Updating Firmware OK !";
                    fase_upd04 = 75;
                    break;
                case 75:
                    if (savedataupd())
                        fase_upd04 = 80;
                    else
                        fase_upd04 = -1;
                    break;
                case 80:
                    fase_upd04 = 85;
                    fase_updble = 0;
                    break;
                case 85:
                    aggiorna_ble();
                    if (fase_updble == -1 && fase_upd04 != -1)
                    {
                        fase_upd04 = 90;
                        fase_updwifi = 0;
                    }
                    break;
                case 90:
                    aggiorna_wifi();
                    if (fase_updwifi == -1 && fase_upd04 != -1)
                        fase_upd04 = 95;
                    break;
                case 95:
                    if (endupd())
                        fase_upd04 = -1;
                    else
                        fase_upd04 = -1;
                    break;
            }
        }

        /// <summary>
        /// BLE module update, one state per tick. It sends 0x2000000B, then the image in 128-byte
        /// chunks with 0x2000000D, then 0x2000000A. State 99 aborts this and both firmware
        /// sequences, as in aggiorna_wifi.
        /// </summary>
        private unsafe void aggiorna_ble()
        {
            // c is the chunk size, i the offset in the image, l the index within a chunk and h the
            // image length.
            int c, i, l, h;
            bool ret1ble = false;

            switch (fase_updble)
            {
                case 0:
                    // Runs only when button5_Click set aggBLE, or when checkBoxBLE is checked.
                    // checkBoxBLE is shown by Ctrl+double-click on label2.
                    if (aggBLE || checkBoxBLE.Checked)
                        fase_updble = 5;
                    else
                        fase_updble = -1;
                    break;
                case 5:
                    // USERT is zeroed so that the four bytes sent with 0x2000000B are zeros.
                    for (int ii = 0; ii < USERT.Length; ii++)
                        USERT[ii] = 0x00;
                    fixed (Byte* buff = &USERT[0])
                    {
                        ret1ble = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x2000000B, 4);
                    }
                    if (ret1ble)
                    {
                        label1.Text = "Updating Firmware BLE 1";
                    }
                    else
                    {
                        label1.Text = "Error...BLE 1";
                        fase_updble = 99;
                        break;
                    }
                    fase_updble = 10;
                    break;
                case 10:
                    fase_updble = 15;
                    break;
                case 15:
                    // The whole image is sent inside this one tick, in chunks of 128 bytes and a
                    // shorter last one.
                    c = 128;
                    // For example, an image of 300 bytes goes out as chunks of 128, 128 and 44
                    // bytes. A chunk that fails ten times sets state 99 and leaves the loop. The
                    // progress label shows bytes sent out of h.
                    h = MDUpdate.Properties.Resources.BLE113_v7.Length;
                    for (i = 0; i < h; )
                    {
                        if ((i + c) > h) c = h - i;
                        for (l = 0; l < c; l++)
                            USERT[l] = MDUpdate.Properties.Resources.BLE113_v7[i + l];

                        // Up to 10 tries per chunk.
                        for (int tentativo = 0; tentativo < 10; tentativo++)
                        {
                            fixed (Byte* buff = &USERT[0])
                            {
                                ret1ble = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x2000000D, c);
                            }
                            if (ret1ble)
                                break;
                        }
                        if (!ret1ble)
                        {
                            label1.Text = "Error...BLE 2";
                            fase_updble = 99;
                            break;
                        }
                        i += c;
                        label1.Text = "Updating Firmware BLE 2 : " + i.ToString() + "/" + h.ToString();
                        // Keeps the window responsive while the loop runs far longer than one 500
                        // ms tick.
                        Application.DoEvents();
                    }
                    if (fase_updble != 99)
                        fase_updble = 20;
                    break;
                case 20:
                    fase_updble = 25;
                    break;
                case 25:
                    // USERT is not cleared here, so the four bytes sent with 0x2000000A are the
                    // first bytes of the last chunk.
                    fixed (Byte* buff = &USERT[0])
                    {
                        ret1ble = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x2000000A, 4);
                    }
                    if (ret1ble)
                    {
                        label1.Text = "Updating Firmware BLE OK !";
                    }
                    else
                    {
                        label1.Text = "Error...BLE 3";
                        fase_updble = 99;
                        break;
                    }
                    fase_updble = 30;
                    break;
                case 30:
                    fase_updble = -1;
                    break;
                case 99:
                    // Only the label shows the error, since no message box is raised here; Update
                    // comes back enabled.
                    button5.Enabled = true;
                    pictureBox1.Enabled = true;
                    fase_upd03 = -1;
                    fase_upd04 = -1;
                    fase_updble = -1;
                    break;
            }
        }

        /// <summary>
        /// Wi-Fi module update, one state per tick. It sends 0x1000000B, then 0x1000000C, then the
        /// image in numbered chunks with 0x1000000D, then 0x1000000E and 0x1000000A, with one or
        /// two idle ticks between steps. State 99 ends the firmware sequences in the same way as in
        /// aggiorna_ble.
        /// </summary>
        private unsafe void aggiorna_wifi()
        {
            int n, c, i, l, h;

            switch (fase_updwifi)
            {
                case 0:
                    // Runs when the module reports a major above 0 with a minor below 3, or when
                    // checkBox2 is checked. A module at 1.2 is updated and one at 1.3 is not
                    // unless the update is forced.
                    if ((TestEra.eradll.user.VersionWifi_major > 0 && TestEra.eradll.user.VersionWifi_minor < 3) || checkBox2.Checked)
                        fase_updwifi = 5;
                    else
                        fase_updwifi = -1;
                    break;
                case 5:
                    for (int ii = 0; ii < USERT.Length; ii++)
                        USERT[ii] = 0x00;
                    fixed (Byte* buff = &USERT[0])
                    {
                        ret1wifi = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x1000000B, 4);
                    }
                    if (ret1wifi)
                    {
                        label1.Text = "Updating Firmware WIFI 1"; 
                    }
                    else
                    {
                        label1.Text = "Error...WIFI 1";
                        fase_updwifi = 99;
                        break;
                    }
                    fase_updwifi = 10;
                    break;
                case 10:
                    fase_updwifi = 15;
                    break;
                case 15:
                    fase_updwifi = 20;
                    break;
                case 20:
                    // USERT still holds the zeros written in state 5.
                    fixed (Byte* buff = &USERT[0])
                    {
                        ret1wifi = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x1000000C, 4);
                    }
                    if (ret1wifi)
                    {
                        label1.Text = "Updating Firmware WIFI 2";
                    }
                    else
                    {
                        label1.Text = "Error...WIFI 2";
                        fase_updwifi = 99;
                        break;
                    }
                    fase_updwifi = 25;
                    break;
                case 25:
                    fase_updwifi = 30;
                    break;
                case 30:
                    fase_updwifi = 35;
                    break;
                case 35:
                    n = 1;
                    // n numbers the chunks from 1. After the copy, l equals c, so the chunk number
                    // lands at offsets c and c+1; for a last chunk of 44 bytes that is offsets 44
                    // and 45.
                    c = 128;
                    h = MDUpdate.Properties.Resources.wifi_1_3_0_85.Length;
                    for (i = 0; i < h; )
                    {
                        if ((i + c) > h) c = h - i;
                        for (l = 0; l < c; l++)
                            USERT[l] = MDUpdate.Properties.Resources.wifi_1_3_0_85[i + l];
                        // Two bytes of the chunk number follow the data, taken from bits 8-15 and
                        // bits 0-7 of n; chunk 3 appends 0x00, 0x03.
                        USERT[l++] = (byte)((n >> 8) & 0xff);
                        USERT[l++] = (byte)(n & 0xff);
                        n++;

                        for (int tentativo = 0; tentativo < 10; tentativo++)
                        {
                            fixed (Byte* buff = &USERT[0])
                            {
                                // Builds below 10 send only the c data bytes and leave out the
                                // chunk number. Later builds send c + 2 bytes, which is 130 for a
                                // full chunk.
                                if (ver2_2 < 10)
                                    ret1wifi = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x1000000D, c);
                                else
                                    ret1wifi = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x1000000D, c + 2);
                            }
                            // i is advanced before the result is checked and stepped back on
                            // failure. The label therefore counts only accepted bytes, and a retry
                            // resends the same chunk.
                            i += c;
                            if (ret1wifi)
                            {
                                label1.Text = "Updating Firmware WIFI 3 : " + i.ToString() + "/" + MDUpdate.Properties.Resources.wifi_1_3_0_85.Length.ToString();
                                break;
                            }
                            else
                            {
                                i -= c;
                            }
                        }
                        // Ten failures on one chunk set state 99 and leave the loop; the check
                        // after the loop then keeps state 99 instead of moving to 40.
                        if (!ret1wifi)
                        {
                            label1.Text = "Error...WIFI 3";
                            fase_updwifi = 99;
                            break;
                        }
                        Application.DoEvents();
                    }
                    if (fase_updwifi != 99)
                        fase_updwifi = 40;
                    break;
                case 40:
                    fase_updwifi = 45;
                    break;
                case 45:
                    fase_updwifi = 50;
                    break;
                case 50:
                    fixed (Byte* buff = &USERT[0])
                    {
                        ret1wifi = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x1000000E, 4);
                    }
                    if (ret1wifi)
                    {
                        label1.Text = "Updating Firmware WIFI 4";
                    }
                    else
                    {
                        label1.Text = "Error...WIFI 4";
                        fase_updwifi = 99;
                        break;
                    }
                    fase_updwifi = 55;
                    break;
                case 55:
                    fase_updwifi = 60;
                    break;
                case 60:
                    fase_updwifi = 65;
                    break;
                case 65:
                    // As in the BLE end step, USERT still holds the start of the last chunk, and
                    // those four bytes are what goes out with 0x1000000A.
                    fixed (Byte* buff = &USERT[0])
                    {
                        ret1wifi = TestEra.eradll.SendDataUser(TestEra.eradll.h, buff, 0x1000000A, 4);
                    }
                    if (ret1wifi)
                    {
                        label1.Text = "Updating Firmware WIFI OK !";
                    }
                    else
                    {
                        label1.Text = "Error...WIFI 5";
                        fase_updwifi = 99;
                        break;
                    }
                    fase_updwifi = 70;
                    break;
                case 70:
                    fase_updwifi = -1;
                    break;
                case 99:
                    button5.Enabled = true;
                    pictureBox1.Enabled = true;
                    fase_upd03 = -1;
                    fase_upd04 = -1;
                    fase_updwifi = -1;
                    break;
            }

        }

        /// <summary>
        /// Asks for confirmation when the box is checked, and any answer but Yes unchecks it.
        /// Unchecking raises this handler again with Checked false, so no second dialog appears.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox1.Checked)
            {
                if (MessageBox.Show("Selezionare questa opzione SOLO per aggiornare il FIRMWARE\n\nVolete aggiornare anche il FIRMWARE?", "Update Firmware", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    checkBox1.Checked = false;
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            panel1.Visible = false;
        }

        /// <summary>
        /// Moves the info panel from its design position to (12, 9) inside the 447-wide client area
        /// and shows it; button1 hides it again.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            panel1.Location = new Point(12, 12 - 3);
            panel1.Visible = true;
        }

        private void label3_Click(object sender, EventArgs e)
        {

        }

        private void label4_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Copies the 3G user record into the older user record field by field, so code that reads
        /// user works with both layouts. Some fields change name on the way, such as GiriRuota into
        /// Spazio and TimeAllenamento into Tempo, and StatoFreno is cast to ushort.
        /// </summary>
        private void user3G2user()
        {
            TestEra.eradll.user.statoauto = TestEra.eradll.user3G.statoauto;
            TestEra.eradll.user.StatoFreno = (ushort)TestEra.eradll.user3G.StatoFreno;
            TestEra.eradll.user.numF = TestEra.eradll.user3G.numF;
            TestEra.eradll.user.hr = TestEra.eradll.user3G.HeartRate;
            TestEra.eradll.user.Cadenza = TestEra.eradll.user3G.Cadenza;
            TestEra.eradll.user.Velocita = TestEra.eradll.user3G.Velocita;
            TestEra.eradll.user.Potenza = TestEra.eradll.user3G.Potenza;
            TestEra.eradll.user.PotenzaDebug = TestEra.eradll.user3G.PotenzaDebug;
            TestEra.eradll.user.temperatura = TestEra.eradll.user3G.temperatura;
            TestEra.eradll.user.Spazio = TestEra.eradll.user3G.GiriRuota;
            TestEra.eradll.user.Tempo = TestEra.eradll.user3G.TimeAllenamento;
            TestEra.eradll.user.motore = TestEra.eradll.user3G.Motore;
            TestEra.eradll.user.timer = TestEra.eradll.user3G.timerR;
            TestEra.eradll.user.timerP = TestEra.eradll.user3G.timerP;
            TestEra.eradll.user.DeviceNumBP = TestEra.eradll.user3G.DeviceNumBP;
            TestEra.eradll.user.DeviceNumHRM = TestEra.eradll.user3G.DeviceNumHRM;
            TestEra.eradll.user.DeviceNumBSC = TestEra.eradll.user3G.DeviceNumBSC;
            TestEra.eradll.user.DeviceNumBC = TestEra.eradll.user3G.DeviceNumBC;
            TestEra.eradll.user.DeviceNumBS = TestEra.eradll.user3G.DeviceNumBS;
            TestEra.eradll.user.DeviceNumCTRL = TestEra.eradll.user3G.DeviceNumBP;
            TestEra.eradll.user.wRif = TestEra.eradll.user3G.wattRif;
            TestEra.eradll.user.VersionWifi_major = TestEra.eradll.user3G.VersionWifi_major;
            TestEra.eradll.user.VersionWifi_minor = TestEra.eradll.user3G.VersionWifi_minor;
            TestEra.eradll.user.VersionWifi_patch = TestEra.eradll.user3G.VersionWifi_patch;
            TestEra.eradll.user.VersionWifi_build = TestEra.eradll.user3G.VersionWifi_build;
            TestEra.eradll.user.VersionWifi_bootloader = TestEra.eradll.user3G.VersionWifi_bootloader;
            TestEra.eradll.user.VersionWifi_tcpip = TestEra.eradll.user3G.VersionWifi_tcpip;
            TestEra.eradll.user.VersionWifi_hw = TestEra.eradll.user3G.VersionWifi_hw;
        }

        /// <summary>
        /// Diagnostic reads into USERT. For major 04 it reads the table from 2000000 and then three
        /// 512-byte blocks from 3000000, 4000000 and 5000000, parsing each at once because the next
        /// read reuses the buffer. Other versions read the table from 100000, four bytes from
        /// 200000 and 2 * maxFrenoPos bytes of posF values from 500000.
        /// </summary>
        private unsafe void button2_Click(object sender, EventArgs e)
        {
            fixed (Byte* buff = &USERT[0])
            {
                if (ver2[0] == "04")
                {
                    if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 2000000, (402 * maxFrenoPos)))
                    {
                        loadTAB(buff, maxFrenoPos);
                    }
                    TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 3000000, 512);
                    TestEra.eradll.loadMEM_STP(buff);

                    TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 4000000, 512);
                    TestEra.eradll.loadMEM_DAT(buff);

                    TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 5000000, 512);
                    TestEra.eradll.loadMEM_RUN(buff);
                }
                else
                {
                    if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 100000, 402 * maxFrenoPos))
                    {
                        loadTAB(buff, maxFrenoPos);
                    }
                    if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 200000, 4))
                    {
                        loadDATA(buff);
                    }
                    if (TestEra.eradll.RecvDataUser(TestEra.eradll.h, buff, 500000, 2 * maxFrenoPos))
                    {
                        loadPOSFRENO(buff, maxFrenoPos);
                    }
                }
            }
        }

        /// <summary>
        /// Ctrl+double-click shows the checkboxes that force the Wi-Fi and BLE steps whatever the
        /// reported versions.
        /// </summary>
        private void label2_DoubleClick(object sender, EventArgs e)
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                checkBox2.Visible = true;
                checkBoxBLE.Visible = true;
            }
        }
    }
}
