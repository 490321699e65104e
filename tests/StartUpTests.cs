/*
 * Tests StartUp.Run end to end. Each test writes a ZIP package with a StartUp.txt script into a
 * temporary folder, runs it, and checks HKCU values, files in the build's application data folder,
 * the start stats, and what a dialog or external module received. Module is the external module:
 * the test assembly copies itself as Module.dll to serve it.
 */
using Library;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // The module that External calls.
    public static class Module
    {
        /// <summary>
        /// Holds the bank's RName value and the data, joined by '|', for the External test to
        /// check.
        /// </summary>
        public static string Seen;

        public static void Invoke(Packet bank, string data)
        {
            Seen = bank.GetString("RName") + "|" + data;
        }
    }

    // xunit makes a new instance for each test, so each has its own gate and folder.
    public class StartUpTests
    {
        /// <summary>
        /// The gate becomes the key Software\&lt;gate&gt;\1.0 under HKCU, through PathToBuild.
        /// </summary>
        readonly string gate = "Test" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The folder ends in a separator because the code under test adds file names to it
        /// directly.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// ZIP times are kept in two-second steps, so an even second survives the round trip and
        /// can be compared exactly.
        /// </summary>
        readonly DateTime date = new DateTime(2020, 1, 2, 3, 4, 6);
        readonly InitFile init = new InitFile();
        /// <summary>
        /// Set by the timer in Answer from the dialog's caption.
        /// </summary>
        string caption;

        public StartUpTests()
        {
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Who starts as "Bob", so the presentation tests can tell an OK from a Cancel.
        /// </summary>
        bool Start()
        {
            var p = new Packet();
            p["ServiceGate"] = gate;
            p["UpdateBuild"] = "1.0";
            p["Who"] = "Bob";
            return StartUp.Run((Form)null, dir, p, init);
        }

        // Builds StartUp.NETRes from the script and name, text pairs of further entries, then starts.
        bool Run(string script, params string[] entries)
        {
            // The script goes first as StartUp.txt. The rest of the array alternates entry name
            // and entry text.
            entries = new[] { "StartUp.txt", script }.Concat(entries).ToArray();
            using (var z = new ZipArchive(File.Create(dir + "StartUp.NETRes"), ZipArchiveMode.Create))
            {
                for (var i = 0; i < entries.Length; i += 2)
                {
                    var e = z.CreateEntry(entries[i]);
                    // Each entry is given the same date, which ExtractData's test compares with
                    // the file time.
                    e.LastWriteTime = date;
                    using (var w = new StreamWriter(e.Open()))
                    {
                        w.Write(entries[i + 1]);
                    }
                }
            }
            return Start();
        }

        object Reg(string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(WorkReg.PathToBuild(gate, "1.0")))
            {
                return k.GetValue(name);
            }
        }

        StartUpStat Stat()
        {
            var s = new StartUpStat();
            StartUp.StatGet(gate, "1.0", s);
            return s;
        }

        // A timer fills the dialog's box and presses OK or Cancel.
        void Answer(bool ok)
        {
            // A Forms timer ticks through the message loop, so it still fires while ShowDialog
            // runs its modal loop. It polls every 100 ms until the dialog exists.
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.OfType<FormShow>().FirstOrDefault();
                if (f != null)
                {
                    t.Stop();
                    caption = f.Text;
                    // The search includes nested controls, because the box sits inside a
                    // FlowLayoutPanel.
                    f.Controls.Find("Who", true)[0].Text = "Ann";
                    ((Button)(ok ? f.AcceptButton : f.CancelButton)).PerformClick();
                }
            };
            t.Start();
        }

        [Fact]
        public void PackageRunsOnceAndIsDeleted()
        {
            // The script's leading empty line yields no words and is skipped.
            Assert.True(Run("\nRegistrySet \"\" \"Done\" 1\n"));
            Assert.False(File.Exists(dir + "StartUp.NETRes"));
            Assert.Equal(1, Reg("Done"));
            // Once the package is deleted, a second start has nothing to run and returns false.
            Assert.False(Start());
        }

        [Fact]
        public void EveryStartIsCounted()
        {
            Start();
            var a = Stat();
            Start();
            var b = Stat();
            Assert.Equal(1, a.RunCount);
            Assert.Equal(2, b.RunCount);
            // The first start records the same time as both first and last.
            Assert.Equal(a.RunLast, a.RunFirst);
            Assert.Equal(a.RunFirst, b.RunFirst);
            Assert.True(b.RunLast >= a.RunLast && a.RunFirst.Ticks > 0);
        }

        [Fact]
        public void ExtractDataWritesEntryDatedAsStored()
        {
            Run("ExtractData \"data\\a.bin\"", "a.bin", "payload");
            // FolderBuild ends in a backslash, so "data\a.bin" lands in a subfolder of the build
            // folder.
            var x = WorkPath.FolderBuild(WorkPathType.CurrentUser, gate, "1.0") + "data\\a.bin";
            Assert.Equal("payload", File.ReadAllText(x));
            Assert.Equal(date, File.GetLastWriteTime(x));
        }

        [Fact]
        public void InitTokensAreSetAndGot()
        {
            // 2.5 goes into s and is written back as "Copy=2.5". The missing token "None" reads
            // empty into n, which gives "Missing=".
            Run("InitTokenSet \"t.ini\" \"Size\" 2.5\nInitTokenGet \"t.ini\" \"Size\" s\nInitTokenGet \"t.ini\" \"None\" n\n"
                + "InitTokenSet \"t.ini\" \"Copy\" s\nInitTokenSet \"t.ini\" \"Missing\" n");
            var x = WorkPath.FolderBuild(WorkPathType.CurrentUser, gate, "1.0") + "t.ini";
            Assert.Equal(new[] { "Size=2.5", "Copy=2.5", "Missing=" }, File.ReadAllLines(x));
        }

        [Fact]
        public void RegistryValuesAreSetAndGot()
        {
            Run("RegistrySet \"Sub\" \"Count\" 7\nRegistryGet \"Sub\" \"Count\" c\nRegistrySet \"\" \"Copy\" c");
            // Count is read from the Sub key into bank value c, and c is written back under the
            // build key as Copy.
            Assert.Equal(7, Reg("Copy"));
            Assert.Equal(7, Registry.CurrentUser.OpenSubKey(WorkReg.PathToBuild(gate, "1.0") + "\\Sub").GetValue("Count"));
        }

        [Fact]
        public void ExternalCallsModuleWithBankAndData()
        {
            // The test assembly, which holds Module.Invoke, serves as the module.
            File.Copy(typeof(StartUpTests).Assembly.Location, dir + "Module.dll");
            Run("External \"Module.dll | hello\tthere\"");
            // RName holds the package's path, and the quoted tail after '|' reaches the module
            // with its tab kept.
            Assert.Equal(dir + "StartUp.NETRes|hello\tthere", Module.Seen);
        }

        [Fact]
        public void PresentationOkTakesValues()
        {
            init.TokenSet("Title", "Hello");
            Answer(true);
            // The caption "Title" is an init token, so the dialog shows "Hello".
            Run("Presentation \"p\"\nRegistrySet \"\" \"Who\" Who", "p.NETPresent", "Title\nName|Who");
            Assert.Equal("Hello", caption);
            Assert.Equal("Ann", Reg("Who"));
        }

        [Fact]
        public void PresentationCancelLeavesBank()
        {
            // This presentation is a file in the folder, not a package entry, and no init token
            // renames its caption.
            File.WriteAllText(dir + "q.NETPresent", "Title\nName|Who");
            Answer(false);
            Run("Presentation \"q\"\nRegistrySet \"\" \"Who\" Who");
            Assert.Equal("Title", caption);
            Assert.Equal("Bob", Reg("Who"));
        }

        /// <summary>
        /// Each script throws. ExtractData has no address, Nothing is not a command, presentation
        /// "none" does not exist, External gets 5, and RegistryGet's target 5 is a literal, which
        /// SetVariable rejects.
        /// </summary>
        [Theory]
        [InlineData("ExtractData")]
        [InlineData("Nothing 1")]
        [InlineData("Presentation \"none\"")]
        [InlineData("External 5")]
        [InlineData("RegistryGet \"\" \"x\" 5")]
        public void FailingScriptLeavesPackageAndCount(string script)
        {
            Assert.Throws<Exception>(() => Run(script));
            Assert.True(File.Exists(dir + "StartUp.NETRes"));
            // After a failed script the package stays and the start count stays at 0.
            Assert.Equal(0, Stat().RunCount);
        }
    }
}
