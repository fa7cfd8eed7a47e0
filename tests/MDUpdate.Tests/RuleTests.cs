/*
 * Tests one rule at a time. These cover ManagementINI's section and key handling, the 402-byte row
 * layout that saveTAB writes and loadTAB reads, and what the board's version text decides: the row
 * count, the image, which update sequence starts, and how wifi chunks are numbered. The error and
 * reconnection tests force a failure by setting the Board to stop answering. They then check the
 * message, the phase field, and whether the timer keeps running. UserBlockTests check which user
 * block each major version reads, and from which address.
 */
using System;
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
    /// The INI write that the port scan makes (the scan itself needs WMI).
    /// </summary>
    public class ManagementIniTests
    {
        [Fact]
        public void WriteFile_CreatesTheFileWithTheSection()
        {
            // GetTempFileName creates the file, so it is deleted first to test WriteFile on a
            // missing file.
            string path = Path.GetTempFileName();
            File.Delete(path);
            new ManagementINI(path).WriteFile("MD", "COM", "7");
            Assert.Equal(new[] { "[MD]", "COM=7" }, File.ReadAllLines(path));
            File.Delete(path);
        }

        [Fact]
        public void WriteFile_AddsToTheExistingSectionAndReplacesTheOldValue()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "[MD]", "COM=3", "SPEED=9600", "[OTHER]", "COM=1" });
            var ini = new ManagementINI(path);
            // COM is removed and its new line is inserted at the same index, so the line order is
            // kept. PORT is not found before [OTHER], so it goes just before that header.
            // [OTHER]'s COM=1 stays because the search stops at the next header.
            ini.WriteFile("MD", "COM", "7");
            ini.WriteFile("MD", "PORT", "2");
            Assert.Equal(new[] { "[MD]", "COM=7", "SPEED=9600", "PORT=2", "[OTHER]", "COM=1" }, File.ReadAllLines(path));
            File.Delete(path);
        }
    }

    /// <summary>
    /// The table layout: 402 bytes a row, Numero and Velocita repeated, Potenza by row.
    /// </summary>
    public class TableLayoutTests
    {
        [Fact]
        public unsafe void SaveTab_WritesEachRowAsNumeroThenVelocitaPotenzaPairs()
        {
            using (new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // Numero and Velocita are set once but must appear in all three rows, while
                // Potenza[j, i] goes to row j. For row 1 and i = 2, this puts 0x0302 at offset 412
                // and 0x2002 at offset 414.
                Form1.tab[0].Numero = 0x0102;
                for (int i = 0; i < 100; i++)
                {
                    Form1.tab[0].Velocita[i] = (short)(0x0300 + i);
                    for (int j = 0; j < 3; j++)
                        Form1.tab[0].Potenza[j, i] = (short)(0x1000 * (j + 1) + i);
                }
                byte[] buffer = new byte[402 * 3];
                // fixed pins the buffer so that saveTAB can write through the pointer. The count 3
                // must keep the write within 3 × 402 bytes.
                fixed (byte* b = buffer)
                    form.saveTAB(b, 3);

                byte[] expected = new byte[402 * 3];
                for (int j = 0; j < 3; j++)
                {
                    JobTests.Put(expected, 402 * j, 0x0102);
                    for (int i = 0; i < 100; i++)
                    {
                        JobTests.Put(expected, 402 * j + 2 + 4 * i, 0x0300 + i);
                        JobTests.Put(expected, 402 * j + 4 + 4 * i, 0x1000 * (j + 1) + i);
                    }
                }
                Assert.Equal(expected, buffer);
            }
        }

        /// <summary>
        /// Numero must come from row 1. Velocita must come from row 30 when there are 31 rows, but
        /// from row 1 when there are 10. With npos = 31, this gives Numero 51, Velocita[99] = 30099
        /// and Potenza[30, 7] = 0x1E07.
        /// </summary>
        [Theory]
        [InlineData(31, 30)]
        [InlineData(10, 1)]
        public unsafe void LoadTab_TakesNumeroFromRow1AndVelocitaByRowCount(int npos, int velocitaRow)
        {
            using (new Board("04.00.C38"))
            {
                Rig.Open();
                byte[] buffer = new byte[402 * npos];
                for (int j = 0; j < npos; j++)
                {
                    JobTests.Put(buffer, 402 * j, 50 + j);
                    for (int i = 0; i < 100; i++)
                    {
                        JobTests.Put(buffer, 402 * j + 2 + 4 * i, 1000 * j + i);
                        JobTests.Put(buffer, 402 * j + 4 + 4 * i, 0x0100 * j + i);
                    }
                }
                fixed (byte* b = buffer)
                    Form1.loadTAB(b, npos);

                Assert.Equal(51, Form1.tab[0].Numero);
                Assert.Equal(1000 * velocitaRow + 99, Form1.tab[0].Velocita[99]);
                Assert.Equal(0x0100 * (npos - 1) + 7, Form1.tab[0].Potenza[npos - 1, 7]);
            }
        }
    }

    /// <summary>
    /// What the board's version decides: the table's rows, the image, and which steps run.
    /// </summary>
    public class VersionRuleTests
    {
        /// <summary>
        /// Major 1 gives 10 rows. Majors 2 and 3 with letter A give 26, while letter B on major 3
        /// and letter D on major 4 give 31.
        /// </summary>
        [Theory]
        [InlineData("02.00.A10", 26)]
        [InlineData("03.00.A41", 26)]
        [InlineData("03.00.B41", 31)]
        [InlineData("04.00.D38", 31)]
        [InlineData("01.00.A10", 10)]
        public void MaxFrenoPos_FollowsMajorAndLetter(string version, int rows)
        {
            using (new Board(version))
            {
                Form1 form = Rig.Open();
                Assert.Equal(rows, Rig.Get<int>(form, "maxFrenoPos"));
            }
        }

        [Theory]
        [InlineData("03.00.A41", "fase_upd03", "aggiorna_firmware_03", "firmware_03_xx_A41")]
        [InlineData("03.00.B41", "fase_upd03", "aggiorna_firmware_03", "firmware_03_xx_B41")]
        [InlineData("04.00.C41", "fase_upd04", "aggiorna_firmware_04", "firmware_04_xx_C41")]
        [InlineData("04.00.D41", "fase_upd04", "aggiorna_firmware_04", "firmware_04_xx_D41")]
        public void Update_WritesTheImageThatTheLetterPicks(string version, string phase, string sequence, string image)
        {
            using (var board = new Board(version))
            {
                Form1 form = Rig.Open();
                // driveMD ends in a separator because the image path is driveMD followed by
                // firmware.era. A single call at phase 20 must write the image.
                Rig.Set(form, "driveMD", board.Dir + "/");
                Rig.Set(form, phase, (short)20);
                Rig.Call(form, sequence);
                Assert.Equal(Rig.Resource(image), File.ReadAllBytes(Path.Combine(board.Dir, "firmware.era")));
            }
        }

        [Theory]
        [InlineData("03.00.A41", "fase_upd03", false)]
        [InlineData("03.00.A38", "fase_upd03", true)]
        [InlineData("03.00.A42", null, false)]
        [InlineData("04.00.C36", "fase_upd04", false)]
        [InlineData("04.00.C35", "fase_upd04", true)]
        [InlineData("04.00.C42", null, false)]
        [InlineData("04.01.C30", null, false)]
        public void UpdateButton_StartsTheSequenceThatTheVersionAllows(string version, string phase, bool ble)
        {
            using (new Board(version))
            {
                Form1 form = Rig.Open();
                var texts = Rig.Answering(DialogResult.Yes, () => Rig.Call(form, "button5_Click", null, EventArgs.Empty));

                // Only the expected phase moves from -1 to 0. A38 and C35 also set aggBLE, while
                // A41 and C36 do not; A42, C42 and 04.01.C30 start nothing.
                Assert.Equal(phase == "fase_upd03" ? 0 : -1, Rig.Get<short>(form, "fase_upd03"));
                Assert.Equal(phase == "fase_upd04" ? 0 : -1, Rig.Get<short>(form, "fase_upd04"));
                Assert.Equal(ble, Rig.Get<bool>(form, "aggBLE"));
                // Every version shows one box, and only 04.01.C30 adds a second.
                Assert.Equal(version == "04.01.C30" ? 2 : 1, texts.Count);
                if (version == "04.01.C30")
                    Assert.Equal("Firmware Not Compatible !", texts[1]);
            }
        }

        [Fact]
        public void WifiChunks_GoWithoutNumbersBelowBuild10()
        {
            using (var board = new Board("04.00.C09"))
            {
                Form1 form = Rig.Open();
                // Build 09 is below 10, so the chunks go without numbers and the stored bytes must
                // equal the image exactly.
                Rig.Set(form, "fase_updwifi", (short)35);
                Rig.Call(form, "aggiorna_wifi");
                Assert.Equal(Rig.Resource("wifi_1_3_0_85"), board.Read(0x1000000D));
            }
        }

        /// <summary>
        /// Replaces the generated resource manager for one image name, supplying 300 × 128 bytes.
        /// That splits into exactly 300 full chunks, enough to pass chunk 255.
        /// </summary>
        sealed class LargerWifiImage : System.Resources.ResourceManager
        {
            public readonly byte[] Image = Enumerable.Range(0, 300 * 128).Select(i => (byte)(i * 7)).ToArray();

            public override object GetObject(string name, System.Globalization.CultureInfo culture)
            {
                return name == "wifi_1_3_0_85" ? Image : null;
            }
        }

        [Fact]
        public void WifiChunks_PastChunk255_CarryIntoTheHighByte()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // resourceMan is the generated Resources class's cached manager, so once it is
                // set, the class's properties read through LargerWifiImage.GetObject. The finally
                // block puts the shipped manager back for later tests.
                FieldInfo manager = typeof(Form1).Assembly.GetType("MDUpdate.Properties.Resources").GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
                object shipped = manager.GetValue(null);
                var larger = new LargerWifiImage();
                manager.SetValue(null, larger);
                try
                {
                    Rig.Set(form, "fase_updwifi", (short)35);
                    Rig.Call(form, "aggiorna_wifi");
                }
                finally
                {
                    manager.SetValue(null, shipped);
                }
                byte[] sent = board.Read(0x1000000D);
                Assert.Equal(300 * 130, sent.Length);
                foreach (int k in new[] { 0, 254, 255, 299 })
                {
                    Assert.Equal(larger.Image.Skip(128 * k).Take(128), sent.Skip(130 * k).Take(128));
                    // Numbers are big-endian and start at 1. Chunk 254 carries 0, 255; chunk 255
                    // carries 1, 0 (256); chunk 299 carries 1, 44 (300 = 0x012C).
                    Assert.Equal(new[] { (byte)((k + 1) >> 8), (byte)(k + 1) }, sent.Skip(130 * k + 128).Take(2));
                }
            }
        }
    }

    /// <summary>
    /// The ways an update stops early.
    /// </summary>
    public class UpdateErrorTests
    {
        [Fact]
        public void FailedBackup_StopsBeforeTheBoardIsPutIntoBooting()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // With no board answering, the table read at phase 0 fails: one message box
                // appears and the sequence ends at -1.
                board.Answering = false;
                Rig.Set(form, "fase_upd04", (short)0);
                var texts = Rig.Answering(DialogResult.OK, () => Rig.Call(form, "aggiorna_firmware_04"));
                Assert.Equal(new[] { "Loading Data Table ERROR" }, texts);
                Assert.Equal(-1, Rig.Get<short>(form, "fase_upd04"));
            }
        }

        [Theory]
        [InlineData("fase_updble", 85, "Error...BLE 1")]
        [InlineData("fase_updwifi", 90, "Error...WIFI 1")]
        public void FailedModuleSend_EndsTheStepAndTheSequences(string step, int state, string error)
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                board.Answering = false;
                Rig.Set(form, "fase_upd04", (short)state);
                // fase_upd04 is at 85 or 90 with the module step at 5. The first call must set the
                // error label; the second must end both the step and the sequence at -1 and keep
                // the label.
                Rig.Set(form, step, (short)5);
                Rig.Call(form, "aggiorna_firmware_04");
                Assert.Equal(error, Rig.Get<Label>(form, "label1").Text);
                Rig.Call(form, "aggiorna_firmware_04");
                Assert.Equal(-1, Rig.Get<short>(form, step));
                Assert.Equal(-1, Rig.Get<short>(form, "fase_upd04"));
                Assert.Equal(error, Rig.Get<Label>(form, "label1").Text);
            }
        }
    }

    /// <summary>
    /// A reconnection whose re-read version does not parse.
    /// </summary>
    public class ReconnectionTests
    {
        /// <summary>
        /// Three unanswered ticks drop the link, as the link test traces. Answering is then turned
        /// back on so that the next tick is a reconnection.
        /// </summary>
        static void Drop(Form1 form, Board board)
        {
            board.Answering = false;
            for (int n = 0; n < 3; n++)
                Rig.Tick(form);
            Assert.False(eradll.fLink);
            board.Answering = true;
        }

        [Fact]
        public void BuildThatDoesNotParse_WarnsAndTheTimerRunsOn()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // A build of "XY" does not parse, so the reconnecting tick must show one box and
                // timer1 must stay enabled.
                board.Version = "04.00.CXY";
                Drop(form, board);
                var texts = Rig.Answering(DialogResult.OK, () => Rig.Tick(form));
                Assert.Equal(new[] { "Errore Lettura versione Firmware" }, texts);
                Assert.True(Rig.Get<Timer>(form, "timer1").Enabled);
            }
        }

        [Fact]
        public void ReadThatThrows_IsMadeAgainOnTheNextTick()
        {
            using (var board = new Board("04.00.C38"))
            {
                Form1 form = Rig.Open();
                // "C4" is one character short of the build format. After the version file is
                // corrected, the following tick must still reconnect and show C40 in the title.
                board.Version = "04.00.C4";
                Drop(form, board);
                Rig.Tick(form);
                board.Version = "04.00.C40";
                Rig.Tick(form);
                Assert.Equal("MAGNETIC DAYS Update - firmware v.04.00.C40", form.Text);
            }
        }
    }

    /// <summary>
    /// The user blocks that the first tick after a connection reads.
    /// </summary>
    public class UserBlockTests
    {
        static ushort[] Fields(int count)
        {
            // Field n gets 0x0101 × n, so the values are distinct and non-zero: field 1 gives
            // 0x0101 and field 27 gives 0x1B1B.
            return Enumerable.Range(1, count).Select(n => (ushort)(0x100 * n + n)).ToArray();
        }

        [Fact]
        public void Major3_ReadsUserdataFromAddress0()
        {
            using (var board = new Board("03.00.A41"))
            {
                board.Write(0, JobTests.Words(Fields(28)));
                Rig.Tick(Rig.Open());
                Assert.Equal(Fields(28), typeof(eradll.userdata).GetFields().Select(f => Convert.ToUInt16(f.GetValue(eradll.user))));
            }
        }

        [Fact]
        public void LaterMajors_Read27FieldsOfThe3GBlock()
        {
            using (var board = new Board("04.00.C38"))
            {
                // 27 words followed by 229 zeros make a 512-byte block. Only the scalar fields are
                // compared, and StatoFreno, being short, goes through Convert.ToInt16 before the
                // cast back.
                board.Write(1000000, JobTests.Words(Fields(27).Concat(new ushort[229]).ToArray()));
                Rig.Tick(Rig.Open());
                var fields = typeof(eradll.userdata3G).GetFields().Where(f => !f.FieldType.IsArray);
                Assert.Equal(Fields(27), fields.Select(f => (ushort)Convert.ToInt16(f.GetValue(eradll.user3G))));
            }
        }
    }
}
