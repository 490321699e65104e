/*
 * Runs a one-time startup script shipped in a resource module under r_path and records per-user
 * launch statistics in the registry. Run reads ServiceGate and UpdateBuild from the packet. If
 * StartUp.NETRes exists, Run loads StartUp.txt from it, registers seven script commands on a
 * ScriptEngine, runs the script against a fresh packet, then tries to delete the module. On every
 * return path DoStats reads the Run subkey for that gate and build, updates the count and
 * timestamps, and writes them back. The commands share the gate/build pair, so files and registry
 * values land under the same per-user build folder and key.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;
using System.Windows;

namespace Library
{
    /// <summary>
    /// Launch statistics held in memory between reading and writing the Run registry key.
    /// </summary>
    public class StartUpStat
    {
        public DateTime RunFirst;
        public DateTime RunLast;
        public int RunCount;

        public StartUpStat()
        {
            // Zero ticks marks a first run: DoStats tests RunFirst.Ticks == 0 to decide whether to
            // set RunFirst.
            RunFirst = new DateTime(0);
            RunLast = new DateTime(0);
            RunCount = 0;
        }

        /// <summary>
        /// Reads the three named values from k; how a missing value converts depends on MyConvert.
        /// </summary>
        public void RegistryGet(RegistryKey k)
        {
            RunFirst = MyConvert.ToDateTime(k.GetValue("RunFirst"));
            RunLast = MyConvert.ToDateTime(k.GetValue("RunLast"));
            RunCount = MyConvert.ToInt32(k.GetValue("RunCount"));
        }

        public void RegistryPut(RegistryKey k)
        {
            // Every existing value is removed first, so afterwards the key holds exactly these
            // three values and anything else stored there is lost.
            var t = k.GetValueNames();
            foreach (var a in t)
            {
                k.DeleteValue(a);
            }
            // RegistryKey.SetValue stores a DateTime through its string form and an int as a
            // DWORD, so RegistryGet relies on MyConvert to turn the stored values back.
            k.SetValue("RunFirst", RunFirst);
            k.SetValue("RunLast", RunLast);
            k.SetValue("RunCount", RunCount);
        }
    }

    public class StartUp
    {
        /// <summary>
        /// Opens the per-user gate/build key read-only. If that key or its Run subkey cannot be
        /// reached, s keeps the values it already had (zero ticks and zero count for a new
        /// StartUpStat).
        /// </summary>
        public static void StatGet(string the_gate, string the_build, StartUpStat s)
        {
            var k = new WorkRegKey(WorkRegType.CurrentUser, WorkRegMode.Reader);
            if (WorkReg.KeyBuild(k, the_gate, the_build))
            {
                if (k.StepIn("Run"))
                {
                    s.RegistryGet(k.Key);
                }
                k.Close();
            }
        }

        /// <summary>
        /// Same path in writer mode; if KeyBuild or StepIn fails, nothing is written.
        /// </summary>
        public static void StatSet(string the_gate, string the_build, StartUpStat s)
        {
            var k = new WorkRegKey(WorkRegType.CurrentUser, WorkRegMode.Writer);
            if (WorkReg.KeyBuild(k, the_gate, the_build))
            {
                if (k.StepIn("Run"))
                {
                    s.RegistryPut(k.Key);
                }
                k.Close();
            }
        }

        /// <summary>
        /// Example: on a first launch nothing is read, so RunCount becomes 1 and both dates get the
        /// current time; with a stored RunCount of 4, it becomes 5 and only RunLast moves.
        /// </summary>
        public static void DoStats(string the_gate, string the_build)
        {
            var s = new StartUpStat();
            StatGet(the_gate, the_build, s);

            s.RunCount++;
            s.RunLast = DateTime.Now;
            if (s.RunFirst.Ticks == 0)
            {
                s.RunFirst = s.RunLast;
            }

            StatSet(the_gate, the_build, s);
        }

        /// <summary>
        /// WPF entry point: converts the Window to a Form owner and defers to the Forms overload.
        /// </summary>
        public static bool Run(Window owner, string r_path, Packet data_info, InitFile parent_init)
        {
            var f = UIThunk.WindowToForm(owner);
            return Run(f, r_path, data_info, parent_init);
        }

        /// <summary>
        /// Returns true only when the module existed and its script finished; an exception from
        /// vm.Process propagates and skips both the module deletion and DoStats.
        /// </summary>
        public static bool Run(Form owner, string r_path, Packet data_info, InitFile parent_init)
        {
            var r = false;

            // The gate and build strings select both the per-user folder and the registry key used
            // by the stats and by the script commands.
            var the_gate = data_info.GetString("ServiceGate");
            var the_build = data_info.GetString("UpdateBuild");

            // r_path is concatenated directly, so it must already end with a path separator.
            var x = r_path + "StartUp.NETRes";
            if (File.Exists(x))
            {
                // resource module

                var r_a = new ResLoad();
                var p = string.Empty;
                try
                {
                    // The "file|entry" form addresses an entry inside the resource file; if it
                    // cannot be loaded, p stays empty, the empty script is still processed, the
                    // module is still deleted and true is returned.
                    p = r_a.LoadString(x + "|StartUp.txt");
                }
                catch
                {
                    // StartUp.NETRes found, but no StartUp.txt
                }


                // build scripting engine

                var c = new MyExData();
                {
                    // Each command gets only the context it uses: gate/build for folder and
                    // registry access, r_path for external modules and presentations, and the
                    // module file name for reading entries.
                    c.RPath = r_path;
                    c.RName = x;
                    c.TheGate = the_gate;
                    c.TheBuild = the_build;
                }

                var c1 = new InitTokenGet();
                {
                    c1.TheGate = the_gate;
                    c1.TheBuild = the_build;
                }

                var c2 = new InitTokenSet();
                {
                    c2.TheGate = the_gate;
                    c2.TheBuild = the_build;
                }

                var c3 = new RegistryGet();
                {
                    c3.TheGate = the_gate;
                    c3.TheBuild = the_build;
                }

                var c4 = new RegistrySet();
                {
                    c4.TheGate = the_gate;
                    c4.TheBuild = the_build;
                }

                var c5 = new MyExternal();
                {
                    c5.RPath = r_path;
                }

                var c6 = new MyPresent();
                {
                    c6.Init = parent_init;
                    c6.RPath = r_path;
                    c6.RName = x;
                }

                // Registering a command makes its Keyword callable from the script; all seven are
                // registered before Process runs.
                var vm = new ScriptEngine();
                vm.Command(c);
                vm.Command(c1);
                vm.Command(c2);
                vm.Command(c3);
                vm.Command(c4);
                vm.Command(c5);
                vm.Command(c6);

                // execute script

                var w = new Packet();
                // The script gets a new Packet filled by Import from data_info, plus RName naming
                // the module file.
                w.Import(data_info);
                w["RName"] = x;

                vm.Process(p, w);

                // delete StartUp.NETRes

                try
                {
                    // The read-only flag is cleared first because File.Delete fails on read-only
                    // files; any failure is swallowed, and a module left in place is found and run
                    // again on the next call.
                    if ((File.GetAttributes(x) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(x, File.GetAttributes(x) & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(x);
                }
                catch
                {
                }

                r = true;
            }

            // Runs whether or not a module was found, so every call counts as a launch.
            DoStats(the_gate, the_build);
            return r;
        }

        #region commands

        /// <summary>
        /// ExtractData takes one argument, a path relative to the build folder; the part after the
        /// last backslash is also the entry name inside the module. Example: "data\a.bin" creates
        /// the folder data and extracts entry "a.bin" into it.
        /// </summary>
        protected class MyExData : ScriptCommand
        {
            public string RPath, RName;
            public string TheGate, TheBuild;
            public override string Keyword => "ExtractData";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 1)
                {
                    var x = WorkPath.FolderBuild(WorkPathType.CurrentUser, TheGate, TheBuild) + GetString((TextParseWord)words[0], bank);
                    var w_i = x.LastIndexOf('\\');

                    var r_a = x.Substring(0, w_i);
                    var r_n = x.Substring(w_i + 1);

                    try
                    {
                        Directory.CreateDirectory(r_a);

                        if (File.Exists(x))
                        {
                            // Clearing read-only on an existing copy lets Extract overwrite it.
                            if ((File.GetAttributes(x) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                File.SetAttributes(x, File.GetAttributes(x) & ~FileAttributes.ReadOnly);
                            }
                        }

                        var t = new ResLoad();

                        t.Extract(RName + "|" + r_n, x);

                        // All three file times are set to the date ResLoad reports after the
                        // extract, so the file carries that date rather than the moment of
                        // extraction.
                        File.SetCreationTime(x, t.Date);
                        File.SetLastWriteTime(x, t.Date);
                        File.SetLastAccessTime(x, t.Date);
                    }
                    catch (Exception e)
                    {
                        // Any failure, including folder creation, is rethrown with the entry name,
                        // keeping the original as the inner exception.
                        throw new Exception("Data \"" + r_n + "\" not extracted", e);
                    }
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        /// <summary>
        /// InitTokenGet takes file, token and variable: it reads the token from an init file under
        /// the build folder and stores the converted value in the third word's variable, or null
        /// when the file or token is absent.
        /// </summary>
        protected class InitTokenGet : ScriptCommand
        {
            public string TheGate, TheBuild;
            public override string Keyword => "InitTokenGet";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 3)
                {
                    var x = WorkPath.FolderBuild(WorkPathType.CurrentUser, TheGate, TheBuild);
                    var x_name = x + GetString((TextParseWord)words[0], bank);
                    var x_token = GetString((TextParseWord)words[1], bank);

                    object r = null;
                    if (File.Exists(x_name))
                    {
                        var w = new InitFile();
                        w.FileLoad(x_name);
                        if (w.Exists(x_token))
                        {
                            r = AutoType.Data(w.GetString(x_token));
                        }
                    }

                    SetVariable((TextParseWord)words[2], bank, r);
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        /// <summary>
        /// InitTokenSet takes file, token and value; the file is created when missing, other tokens
        /// already in it are kept because it is loaded first, and the value is stored as its string
        /// form.
        /// </summary>
        protected class InitTokenSet : ScriptCommand
        {
            public string TheGate, TheBuild;
            public override string Keyword => "InitTokenSet";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 3)
                {
                    var x = WorkPath.FolderBuild(WorkPathType.CurrentUser, TheGate, TheBuild);
                    var x_name = x + GetString((TextParseWord)words[0], bank);
                    var x_token = GetString((TextParseWord)words[1], bank);
                    var x_value = GetObject((TextParseWord)words[2], bank);

                    var w = new InitFile();
                    if (File.Exists(x_name))
                    {
                        w.FileLoad(x_name);
                    }
                    w.TokenSet(x_token, MyConvert.ToString(x_value));
                    w.FileSave(x_name);
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        /// <summary>
        /// RegistryGet takes subkey, value name and variable; an empty subkey reads from the build
        /// key itself, and the variable becomes null when the key path cannot be opened.
        /// </summary>
        protected class RegistryGet : ScriptCommand
        {
            public string TheGate, TheBuild;
            public override string Keyword => "RegistryGet";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 3)
                {
                    var a = GetString((TextParseWord)words[0], bank);
                    var b = GetString((TextParseWord)words[1], bank);

                    object r = null;
                    var w = new WorkRegKey(WorkRegType.CurrentUser, WorkRegMode.Reader);
                    var x = WorkReg.PathToBuild(TheGate, TheBuild);
                    if (a.Length > 0) { x += "\\" + a; }
                    if (WorkReg.KeyPath(w, x))
                    {
                        // The value keeps the type the registry returns; Close is only reached
                        // when KeyPath succeeded.
                        r = w.Key.GetValue(b);
                        w.Close();
                    }

                    SetVariable((TextParseWord)words[2], bank, r);
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        /// <summary>
        /// RegistrySet takes subkey, value name and value; the object is passed unchanged to
        /// SetValue, and the write is skipped without error when the key path cannot be opened.
        /// </summary>
        protected class RegistrySet : ScriptCommand
        {
            public string TheGate, TheBuild;
            public override string Keyword => "RegistrySet";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 3)
                {
                    var a = GetString((TextParseWord)words[0], bank);
                    var b = GetString((TextParseWord)words[1], bank);
                    var x = GetObject((TextParseWord)words[2], bank);

                    var w = new WorkRegKey(WorkRegType.CurrentUser, WorkRegMode.Writer);
                    var y = WorkReg.PathToBuild(TheGate, TheBuild);
                    if (a.Length > 0) { y += "\\" + a; }
                    if (WorkReg.KeyPath(w, y))
                    {
                        w.Key.SetValue(b, x);
                        w.Close();
                    }
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        /// <summary>
        /// External takes one string "name|data". Text before the first bar, trimmed, is the module
        /// name and the rest, trimmed, is the data; without a bar the whole string is the name,
        /// untrimmed, and data is empty. Example: "Tool | -x" gives name "Tool" and data "-x".
        /// </summary>
        protected class MyExternal : ScriptCommand
        {
            public string RPath;
            public override string Keyword => "External";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 1)
                {
                    var x = GetObject((TextParseWord)words[0], bank);
                    if (x is string)
                    {
                        var y = (string)x;
                        string name = string.Empty, data = string.Empty;

                        var i = y.IndexOf('|');
                        if (i == -1)
                        {
                            name = y;
                        }
                        else
                        {
                            name = y.Substring(0, i).Trim();
                            data = y.Substring(i + 1).Trim();
                        }

                        ExternalLoad.Invoke(RPath, name, bank, data);
                    }
                    else
                    {
                        throw new Exception("External module - string expected");
                    }
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        /// <summary>
        /// Presentation takes one name and looks for name.NETPresent inside the module first, then
        /// as a file under r_path; if neither exists it throws.
        /// </summary>
        protected class MyPresent : ScriptCommand
        {
            public InitFile Init;
            public string RPath, RName;
            public override string Keyword => "Presentation";

            public override object Process(Packet bank, System.Collections.ArrayList words)
            {
                if (words.Count == 1)
                {
                    var x = GetString((TextParseWord)words[0], bank);

                    var w = new FormShow();
                    w.Init.Parent = Init;
                    w.RPath = RPath;

                    var v = new ResLoad();
                    if (v.Exists(RName + "|" + x + ".NETPresent"))
                    {
                        // The embedded presentation is extracted to a temporary file because
                        // FileIn reads from a path; the finally block removes that file even when
                        // loading throws.
                        var v_a = Path.GetTempFileName();
                        try
                        {
                            v.Extract(RName + "|" + x + ".NETPresent", v_a);
                            w.TheShow.FileIn(v_a);
                        }
                        finally
                        {
                            File.Delete(v_a);
                        }
                    }
                    else if (File.Exists(RPath + x + ".NETPresent"))
                    {
                        w.TheShow.FileIn(RPath + x + ".NETPresent");
                    }
                    else
                    {
                        throw new Exception("Presentation \"" + x + "\" not found");
                    }

                    // The form starts with the script's variables; only an OK result resets the
                    // bank and refills it from the form, so any other result leaves the variables
                    // unchanged.
                    w.DataBank.Import(bank);
                    var t = w.DoShow();
                    if (t == DialogResult.OK)
                    {
                        bank.Reset();
                        bank.Import(w.DataBank);
                    }
                }
                else
                {
                    throw new Exception("Wrong number of parameters");
                }

                return null;
            }
        }

        #endregion
    }
}
