using Microsoft.Win32;
using System;
using System.IO;

namespace Library
{
    public enum WorkRegType { CurrentUser }

    public enum WorkRegMode { Reader, Writer }

    /// <summary>
    /// An open registry key. A Writer creates the keys it steps into, a Reader opens them read-only.
    /// </summary>
    public class WorkRegKey
    {
        public RegistryKey Key;
        public WorkRegMode Mode;

        // HKCU is the only type.
        public WorkRegKey(WorkRegType type, WorkRegMode mode)
        {
            Mode = mode;
        }

        internal RegistryKey Open(RegistryKey k, string name)
        {
            return Mode == WorkRegMode.Writer ? k.CreateSubKey(name) : k.OpenSubKey(name);
        }

        public bool StepIn(string name)
        {
            var k = Open(Key, name);
            if (k == null)
            {
                return false;
            }
            Key.Close();
            Key = k;
            return true;
        }

        public void Close()
        {
            Key.Close();
        }
    }

    public static class WorkReg
    {
        public static string PathToBuild(string the_gate, string the_build)
        {
            return "Software\\" + the_gate + "\\" + the_build;
        }

        public static bool KeyPath(WorkRegKey k, string path)
        {
            k.Key = k.Open(Registry.CurrentUser, path);
            return k.Key != null;
        }

        public static bool KeyBuild(WorkRegKey k, string the_gate, string the_build)
        {
            return KeyPath(k, PathToBuild(the_gate, the_build));
        }
    }

    public enum WorkPathType { CurrentUser }

    public static class WorkPath
    {
        /// <summary>
        /// The user's application data folder for the build, created when missing, ending in a backslash.
        /// </summary>
        public static string FolderBuild(WorkPathType type, string the_gate, string the_build)
        {
            var x = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + the_gate + "\\" + the_build + "\\";
            Directory.CreateDirectory(x);
            return x;
        }
    }
}
