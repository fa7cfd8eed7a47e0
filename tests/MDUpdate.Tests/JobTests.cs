/*
 * Drives Form1 end to end through the Rig helpers. Each test creates a Board folder named by
 * ERADLL_BOARD, builds a fresh form with Rig.Open, and then calls the form's private handlers and
 * timer tick by reflection. Message boxes are answered through Rig.Answering. Results are checked
 * in the form's controls, in eradll's static fields, and in the file the Board folder keeps for
 * each address. Put and Words encode test data as 16-bit words with the low byte first, the layout
 * of the tables and user blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QUARIRIX;
using TestEra;
using Xunit;

namespace MDUpdate.Tests
{
    /// <summary>
    /// One test for each job of the program, through Form1 as Program starts it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Start_ConnectsToTheBoardAndEnablesUpdate()
        {
            // The Board sets ERADLL_BOARD and writes a version file, so the form connects while it
            // is being built and takes its title from the version text.
            using (new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                Assert.Equal("MAGNETIC DAYS Update - firmware v.04.00.C38", form.Text);
                Assert.Equal("Press UPDATE to start the update process.", Rig.Get<Label>(form, "label1").Text);
                Assert.True(Rig.Get<Button>(form, "button5").Enabled);
            }
        }

        [Fact]
        public void Start_WithoutBoard_SaysNotFoundAndKeepsUpdateDisabled()
        {
            // With ERADLL_BOARD cleared, no board answers and the form opens a modal box while it
            // is built. Rig.Answering closes that box; without it, Rig.Open would not return.
            Environment.SetEnvironmentVariable("ERADLL_BOARD", null);
            Form1 form = null;
            var texts = Rig.Answering(DialogResult.OK, () => form = Rig.Open());
            Assert.Equal(new[] { "Magnetic Days not found ! \n1" }, texts);
            Assert.False(Rig.Get<Button>(form, "button5").Enabled);
        }

        [Fact]
        public void OsCheck_RefusedVersionWarnsAndTheFirstTickCloses()
        {
            // Overwrites the runtime's private cached OperatingSystem so that the form reads
            // version 6.2. The finally block restores the real object for later tests.
            FieldInfo os = typeof(Environment).GetField("os", BindingFlags.Static | BindingFlags.NonPublic);
            object real = os.GetValue(null);
            os.SetValue(null, new OperatingSystem(((OperatingSystem)real).Platform, new Version(6, 2)));
            try
            {
                using (new Board("04.00.C38"))
                {
                    Form1 form = null;
                    var texts = Rig.Answering(DialogResult.OK, () => form = Rig.Open());
                    Assert.Contains("This Windows version is not compatible", texts.Single());
                    // A refused version leaves connUSB false, and the form closes itself on its
                    // first timer tick rather than at once. That is why Show and one tick are
                    // needed before IsDisposed becomes true.
                    Assert.False(form.connUSB);
                    form.Show();
                    Rig.Tick(form);
                    Assert.True(form.IsDisposed);
                }
            }
            finally
            {
                os.SetValue(null, real);
            }
        }

        [Fact]
        public void LinkMonitor_LampFollowsTheLinkAndReconnectionRereadsVersionAndUserBlock()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                Panel lamp = Rig.Get<Panel>(form, "panel2");
                Rig.Tick(form);
                Assert.Equal(Color.Green, lamp.BackColor);
                Assert.Matches(@"^MD .+ \d+ / \d+ / 0 / 0$", Rig.Get<Label>(form, "label2").Text);

                // Points ERADLL_BOARD at a folder that does not exist. The lamp is yellow after
                // the first and second unanswered ticks while fLink is still true, and turns red
                // with fLink false on the third.
                board.Answering = false;
                Rig.Tick(form);
                Assert.Equal(Color.Yellow, lamp.BackColor);
                Rig.Tick(form);
                Assert.Equal(Color.Yellow, lamp.BackColor);
                Assert.True(eradll.fLink);
                Rig.Tick(form);
                Assert.Equal(Color.Red, lamp.BackColor);
                Assert.False(eradll.fLink);

                // The version and the 3G block change while the link is down, so both re-reads can
                // be seen: the reconnecting tick updates the title, and the next tick fills label5
                // from words 20 to 23.
                board.Version = "04.00.C40";
                var block = new ushort[256];
                block[20] = 1; block[21] = 2; block[22] = 3; block[23] = 4;
                board.Write(1000000, Words(block));
                board.Answering = true;
                Rig.Tick(form);
                Assert.Equal(Color.Green, lamp.BackColor);
                Assert.Equal("MAGNETIC DAYS Update - firmware v.04.00.C40", form.Text);
                Rig.Tick(form);
                Assert.Equal("WIFI Ver: 1.2.3.4", Rig.Get<Label>(form, "label5").Text);
            }
        }

        [Fact]
        public void FirmwareUpdate_WritesTheImageAndRestoresTheTable()
        {
            // Needs a real mounted volume whose label contains IK00. The written image is read
            // back from the path held in driveMD.
            DriveInfo drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.VolumeLabel.Contains("IK00"));
            Assert.True(drive != null, "mount a drive at a path holding IK00, as the README says");
            using (var board = new Board("04.00.C38"))
            {
                // Builds 31 rows of 402 bytes each: word 0 is 7, followed by 100 pairs at offsets
                // 2+4i and 4+4i. For row 2 and i = 5, this writes 1005 at offset 826 and 205 at
                // offset 828.
                byte[] table = new byte[402 * 31];
                for (int j = 0; j < 31; j++)
                {
                    Put(table, j * 402, 7);
                    for (int i = 0; i < 100; i++)
                    {
                        Put(table, j * 402 + 2 + 4 * i, 1000 + i);
                        Put(table, j * 402 + 4 + 4 * i, 100 * j + i);
                    }
                }
                board.Write(2000000, table);
                Form1 form = Rig.Open();
                // The button's question is answered Yes, which starts fase_upd04 at 0. RunSequence
                // then ticks until the phase is -1 again, and fails after 600 ticks.
                Rig.Answering(DialogResult.Yes, () => Rig.Call(form, "button5_Click", null, EventArgs.Empty));
                Rig.RunSequence(form, "fase_upd04");

                Assert.Equal("Updating END ... OK!!!", Rig.Get<Label>(form, "label1").Text);
                Assert.Equal(Rig.Resource("firmware_04_xx_C41"), File.ReadAllBytes(Rig.Get<string>(form, "driveMD") + "firmware.era"));
                // Every row must come back as written except row 0, whose first 16 second words
                // (offsets 4, 8, up to 64) must now hold these values.
                short[] row0 = { 0, 12, 14, 17, 20, 22, 25, 27, 29, 33, 35, 39, 41, 44, 50, 55 };
                for (int i = 0; i < row0.Length; i++)
                    Put(table, 4 + 4 * i, row0[i]);
                Assert.Equal(table, board.Read(2000000));
            }
        }

        [Fact]
        public void BleUpdate_SendsStartImageAndEnd()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // Checking checkBoxBLE and setting fase_updble to 0 runs the BLE step on its own.
                // Each aggiorna_ble call advances it, with up to 20 calls allowed to reach -1.
                Rig.Get<CheckBox>(form, "checkBoxBLE").Checked = true;
                Rig.Set(form, "fase_updble", (short)0);
                for (int n = 0; n < 20 && Rig.Get<short>(form, "fase_updble") != -1; n++)
                    Rig.Call(form, "aggiorna_ble");

                Assert.Equal("Updating Firmware BLE OK !", Rig.Get<Label>(form, "label1").Text);
                // Address 0x2000000B must receive four zero bytes, 0x2000000D the whole BLE113_v7
                // image, and 0x2000000A four bytes of any value.
                Assert.Equal(new byte[4], board.Read(0x2000000B));
                Assert.Equal(Rig.Resource("BLE113_v7"), board.Read(0x2000000D));
                Assert.Equal(4, board.Read(0x2000000A).Length);
            }
        }

        [Fact]
        public void WifiUpdate_OldModuleGetsTheImageInNumberedChunks()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // A module at version 1.2 must take the path that numbers its chunks.
                eradll.user.VersionWifi_major = 1;
                eradll.user.VersionWifi_minor = 2;
                Rig.Set(form, "fase_updwifi", (short)0);
                for (int n = 0; n < 30 && Rig.Get<short>(form, "fase_updwifi") != -1; n++)
                    Rig.Call(form, "aggiorna_wifi");

                Assert.Equal("Updating Firmware WIFI OK !", Rig.Get<Label>(form, "label1").Text);
                byte[] image = Rig.Resource("wifi_1_3_0_85");
                Assert.Equal(1000, image.Length);
                byte[] sent = board.Read(0x1000000D);
                // The 1000-byte image makes seven full 128-byte chunks and a 104-byte last chunk,
                // each followed by a 2-byte number: 7 × 130 + 106 = 1016 bytes.
                Assert.Equal(7 * 130 + 106, sent.Length);
                for (int k = 0; k < 8; k++)
                {
                    int size = k < 7 ? 128 : 104;
                    Assert.Equal(image.Skip(128 * k).Take(size), sent.Skip(130 * k).Take(size));
                    // The number follows the data, high byte first, counting from 1. For example,
                    // chunk k = 7 starts at offset 910 and ends with bytes 0 and 8.
                    Assert.Equal(new byte[] { 0, (byte)(k + 1) }, sent.Skip(130 * k + size).Take(2));
                }
                foreach (int command in new[] { 0x1000000B, 0x1000000C, 0x1000000E, 0x1000000A })
                    Assert.Equal(4, board.Read(command).Length);
            }
        }

        [Fact]
        public void InfoPanel_PictureOpensItAndEscClosesIt()
        {
            using (new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                form.Show();
                Panel panel = Rig.Get<Panel>(form, "panel1");
                // pictureBox1_Click must show panel1 at (12, 9), and button1_Click must hide it.
                // The form is shown first because a control on a hidden form never reports Visible
                // as true.
                Rig.Call(form, "pictureBox1_Click", null, EventArgs.Empty);
                Assert.True(panel.Visible);
                Assert.Equal(new Point(12, 9), panel.Location);
                Rig.Call(form, "button1_Click", null, EventArgs.Empty);
                Assert.False(panel.Visible);
                form.Close();
            }
        }

        [Fact]
        public void ServiceOptions_CtrlDoubleClickOnLabel2ShowsWifiAndBle()
        {
            using (new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                form.Show();
                // A plain double-click must leave checkBox2 hidden.
                Rig.Call(form, "label2_DoubleClick", null, EventArgs.Empty);
                Assert.False(Rig.Get<CheckBox>(form, "checkBox2").Visible);

                Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
                object keyboard = x11.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                byte[] keys = Rig.Get<byte[]>(keyboard, "key_state_table");
                // Marks Ctrl as held (high bit 0x80) in the X11 backend's keyboard state table for
                // this one call. The finally block clears it so that later tests never see Ctrl
                // down.
                keys[(int)Keys.ControlKey] = 0x80;
                try { Rig.Call(form, "label2_DoubleClick", null, EventArgs.Empty); }
                finally { keys[(int)Keys.ControlKey] = 0; }
                Assert.True(Rig.Get<CheckBox>(form, "checkBox2").Visible);
                Assert.True(Rig.Get<CheckBox>(form, "checkBoxBLE").Visible);
                form.Close();
            }
        }

        [Fact]
        public void TestRxData_ReadsTheTableAndTheMemoryBlocks()
        {
            using (var board = new Board("04.00.C38"))
            {
                byte[] table = new byte[402 * 31];
                // Offset 402 + 4 + 4 × 99 = 802 is the second word of pair 99 in row 1, so its
                // value must land in tab[0].Potenza[1, 99].
                Put(table, 402 + 4 + 4 * 99, 4321);
                board.Write(2000000, table);
                // Block k holds i × k in byte i, so the three blocks differ: byte 100 is 100, 200
                // and 44 (300 mod 256) in blocks 1, 2 and 3.
                byte[][] blocks = Enumerable.Range(1, 3).Select(k => Enumerable.Range(0, 512).Select(i => (byte)(i * k)).ToArray()).ToArray();
                board.Write(3000000, blocks[0]);
                board.Write(4000000, blocks[1]);
                board.Write(5000000, blocks[2]);
                Form1 form = Rig.Open();
                Rig.Call(form, "button2_Click", null, EventArgs.Empty);

                Assert.Equal(4321, Form1.tab[0].Potenza[1, 99]);
                Assert.Equal(blocks[0], eradll.memSTP);
                Assert.Equal(blocks[1], eradll.memDAT);
                Assert.Equal(blocks[2], eradll.memRUN);
            }
        }

        [Fact]
        public void Closing_ReleasesTheHandler()
        {
            using (new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                form.Show();
                // The handle is copied before closing because eradll.h is reset, and the old value
                // must then fail CheckComHandler.
                IntPtr handler = eradll.h;
                Assert.True(eradll.CheckComHandler(handler));
                form.Close();
                Assert.Equal(IntPtr.Zero, eradll.h);
                Assert.False(eradll.CheckComHandler(handler));
            }
        }

        /// <summary>
        /// Stores the low 16 bits, low byte first, and drops the rest. For example, 4321 (0x10E1)
        /// becomes 0xE1, 0x10, and -1 becomes 0xFF, 0xFF.
        /// </summary>
        internal static void Put(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        internal static byte[] Words(ushort[] words)
        {
            // Writes two bytes per word in Put's order, so 256 words make a 512-byte user block.
            byte[] bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
                Put(bytes, 2 * i, words[i]);
            return bytes;
        }
    }
}
