/*
 * Declares the entry points of eradll.dll and keeps, in public static fields, the state that
 * callers share with it. AddComHandler and DelComHandler pass a handle back through an out
 * parameter, and every other import takes a handle as its first argument, so a handle must exist
 * before any of them is called. The load methods copy a byte buffer into the static fields:
 * loadUSER reinterprets the bytes as a packed struct, loadUSER_3G reads them word by word, and
 * each loadMEM method copies 512 bytes. Because the fields are static, every reader sees the
 * latest load.
 */
using System;
using System.Runtime.InteropServices;

namespace TestEra
{
    /// <summary>
    /// The board's link library (eradll.dll) and the state the form shares with it: the handler,
    /// the link counters, the version and the user blocks read from the board.
    /// </summary>
    public static class eradll
    {
        public enum TBoardType
        {
            BOARDTYPE_A1001
        }

        /// <summary>
        /// The largest maxFrenoPos.
        /// </summary>
        public const int MAX_FRENO_LIMITE = 31;
        public const int MAX_DRV_STEPS = 64;

        /// <summary>
        /// The tests expect this handle to be accepted by CheckComHandler while the form is open,
        /// and to be IntPtr.Zero once the form has closed.
        /// </summary>
        public static IntPtr h;
        public static UInt32 cntTX, cntRX, cntTO, cntCRC, EmergencyList, emergencyExt;
        /// <summary>
        /// The link test shows it stays true through two unanswered timer ticks and turns false
        /// only on the third; Rig.Open clears it so that each test starts unlinked.
        /// </summary>
        public static bool fLink;
        public static short appv1, appv2, appv3, SviluppoRuota;
        public static int ver2_0;
        public static short[] posF = new short[MAX_FRENO_LIMITE];
        public static userdata user;
        public static userdata3G user3G;
        public static userbackup user_bu;
        /// <summary>
        /// Each block is exactly 512 bytes, the count its loadMEM method copies, so resizing an
        /// array changes how much its loader reads.
        /// </summary>
        public static byte[] memSTP = new byte[512];
        public static byte[] memDAT = new byte[512];
        public static byte[] memRUN = new byte[512];

        /// <summary>
        /// The user block at address 0, as the board sends it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct userdata
        {
            /// <summary>
            /// The 28 ushort fields are packed with no gaps, which makes the struct 56 bytes;
            /// adding, removing or reordering a field shifts every later value that loadUSER takes
            /// from the buffer.
            /// </summary>
            public ushort statoauto, StatoFreno, numF, hr, Cadenza, Velocita, Potenza, PotenzaDebug,
                temperatura, Spazio, Tempo, motore, timer, timerP, DeviceNumBP, DeviceNumHRM,
                DeviceNumBSC, DeviceNumBC, DeviceNumBS, DeviceNumCTRL, wRif, VersionWifi_major,
                VersionWifi_minor, VersionWifi_patch, VersionWifi_build, VersionWifi_bootloader,
                VersionWifi_tcpip, VersionWifi_hw;
        }

        /// <summary>
        /// The 3G user block at address 1000000: the 27 fields from offset 0, then padding.
        /// </summary>
        public struct userdata3G
        {
            public ushort statoauto;
            /// <summary>
            /// This field is signed, unlike its neighbours: loadUSER_3G casts word 1 to short, so a
            /// board value of 0xFFFF reads as -1.
            /// </summary>
            public short StatoFreno;
            public ushort numF, HeartRate, Cadenza, Velocita, Potenza, PotenzaDebug, temperatura,
                GiriRuota, TimeAllenamento, Motore, timerR, timerP, DeviceNumBP, DeviceNumHRM,
                DeviceNumBSC, DeviceNumBC, DeviceNumBS, wattRif, VersionWifi_major,
                VersionWifi_minor, VersionWifi_patch, VersionWifi_build, VersionWifi_bootloader,
                VersionWifi_tcpip, VersionWifi_hw;
            /// <summary>
            /// The array fields make this a managed struct, so it cannot be filled by a pointer
            /// cast as userdata is. loadUSER_3G never assigns these arrays.
            /// </summary>
            public ushort[] dummy_user_Serial, dummy_user;
        }

        /// <summary>
        /// The backup block; the form allocates its arrays.
        /// </summary>
        public struct userbackup
        {
            public short[] Freno_Pos;
            public UInt16[] Tab_WattDiff;
            public Int16[] Tab_Inc, Tab_Dec;
            public ushort[] dummy;
            public Char[] btName;
        }

        /// <summary>
        /// Copies sizeof(userdata), which is 56 bytes, in the machine's own byte order, so buff
        /// must point to at least 56 readable bytes. On a little-endian machine each field's low
        /// byte comes first, matching how the tests' Words helper writes them.
        /// </summary>
        public static unsafe void loadUSER(byte* buff)
        {
            user = *(userdata*)buff;
        }

        /// <summary>
        /// Reads the 27 fields, two bytes each, low byte first; the padding is not read.
        /// </summary>
        public static unsafe void loadUSER_3G(byte* buff)
        {
            ushort* w = (ushort*)buff;
            user3G.statoauto = w[0];
            user3G.StatoFreno = (short)w[1];
            user3G.numF = w[2];
            user3G.HeartRate = w[3];
            user3G.Cadenza = w[4];
            user3G.Velocita = w[5];
            user3G.Potenza = w[6];
            user3G.PotenzaDebug = w[7];
            user3G.temperatura = w[8];
            user3G.GiriRuota = w[9];
            user3G.TimeAllenamento = w[10];
            user3G.Motore = w[11];
            user3G.timerR = w[12];
            user3G.timerP = w[13];
            user3G.DeviceNumBP = w[14];
            user3G.DeviceNumHRM = w[15];
            user3G.DeviceNumBSC = w[16];
            user3G.DeviceNumBC = w[17];
            user3G.DeviceNumBS = w[18];
            user3G.wattRif = w[19];
            user3G.VersionWifi_major = w[20];
            user3G.VersionWifi_minor = w[21];
            user3G.VersionWifi_patch = w[22];
            user3G.VersionWifi_build = w[23];
            user3G.VersionWifi_bootloader = w[24];
            user3G.VersionWifi_tcpip = w[25];
            user3G.VersionWifi_hw = w[26];
        }

        public static unsafe void loadMEM_STP(byte* buff)
        {
            // Overwrites the whole 512-byte array, so buff must hold at least 512 bytes.
            Marshal.Copy((IntPtr)buff, memSTP, 0, memSTP.Length);
        }

        public static unsafe void loadMEM_DAT(byte* buff)
        {
            Marshal.Copy((IntPtr)buff, memDAT, 0, memDAT.Length);
        }

        public static unsafe void loadMEM_RUN(byte* buff)
        {
            Marshal.Copy((IntPtr)buff, memRUN, 0, memRUN.Length);
        }

        /// <summary>
        /// With no CharSet given, name is marshalled as ANSI text and the bool result as a 4-byte
        /// Win32 BOOL. The new handle comes back through h.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern bool AddComHandler(TBoardType type, string name, out IntPtr h);

        /// <summary>
        /// Because the handle is passed as out, the library writes back into the caller's variable.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern bool DelComHandler(out IntPtr h);

        [DllImport("eradll.dll")]
        public static extern bool CheckComHandler(IntPtr h);

        [DllImport("eradll.dll")]
        public static extern void SetStats(IntPtr h);

        [DllImport("eradll.dll")]
        public static extern void GetStats(IntPtr h, out UInt32 tx, out UInt32 rx, out UInt32 to, out UInt32 crc);

        [DllImport("eradll.dll")]
        public static extern void SetDecimals(IntPtr h, int decimals);

        [DllImport("eradll.dll")]
        public static extern void GetBoardVersion(IntPtr h);

        /// <summary>
        /// The version GetBoardVersion read, as ANSI text.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern IntPtr GetVerSoft(IntPtr h);

        [DllImport("eradll.dll")]
        public static extern int GetLastErrorCode(IntPtr h);

        /// <summary>
        /// The link parameters, as ANSI text.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern IntPtr GetLinkParam(IntPtr h);

        /// <summary>
        /// ext is a raw pointer, so a caller needs unsafe code and a UInt32 whose address it can
        /// pass to receive the second value.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern unsafe UInt32 GetEmergencyList(IntPtr h, UInt32* ext);

        [DllImport("eradll.dll")]
        public static extern UInt32 GetBoardLinked(IntPtr h);

        [DllImport("eradll.dll")]
        public static extern void SetBoardLinked(IntPtr h);

        /// <summary>
        /// buff must hold at least length bytes. The tests use address 0 and address 1000000 for
        /// user blocks, 2000000 for the table, and 3000000 to 5000000 for the three memory blocks.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern unsafe bool RecvDataUser(IntPtr h, void* buff, int address, int length);

        [DllImport("eradll.dll")]
        public static extern unsafe bool SendDataUser(IntPtr h, void* buff, int address, int length);

        /// <summary>
        /// The backup test expects a failed table read to end an update before this step.
        /// </summary>
        [DllImport("eradll.dll")]
        public static extern void SetBoardBooting(IntPtr h);
    }
}
