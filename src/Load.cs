/*
 * Reads ZIP packages by "package|entry" address and calls a module's static Invoke by reflection.
 * Each ResLoad call opens the archive, hands the entry to a delegate and closes it before
 * returning. Extract keeps the entry's stored write time in Date.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Library
{
    /// <summary>
    /// Reads a package, a ZIP archive. An address is "package|entry".
    /// </summary>
    public class ResLoad
    {
        public DateTime Date;

        private T Entry<T>(string address, Func<ZipArchiveEntry, T> f)
        {
            // The split is at the first '|'. For "C:\p\StartUp.NETRes|data\a.bin" the archive is
            // "C:\p\StartUp.NETRes" and the entry is "data\a.bin".
            var i = address.IndexOf('|');
            using (var a = new ZipArchive(File.OpenRead(address.Substring(0, i))))
            {
                // GetEntry gives null for a missing entry, and Exists turns that into false.
                return f(a.GetEntry(address.Substring(i + 1)));
            }
        }

        public bool Exists(string address)
        {
            return Entry(address, e => e != null);
        }

        public string LoadString(string address)
        {
            return Entry(address, e =>
            {
                using (var r = new StreamReader(e.Open(), Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            });
        }

        public void Extract(string address, string target)
        {
            Date = Entry(address, e =>
            {
                using (var s = e.Open())
                using (var t = File.Create(target))
                {
                    s.CopyTo(t);
                }
                // The stored time comes back as a DateTimeOffset, and .DateTime keeps its clock
                // time without the offset.
                return e.LastWriteTime.DateTime;
            });
        }
    }

    public static class ExternalLoad
    {
        /// <summary>
        /// Calls the public static Invoke(Packet, string) of the module's exported class.
        /// </summary>
        public static void Invoke(string path, string name, Packet bank, string data)
        {
            // Path and name are joined as they are, so path must end in a separator.
            foreach (var t in Assembly.LoadFrom(path + name).GetExportedTypes())
            {
                // The first exported type, in the order the assembly lists them, with a public
                // static Invoke(Packet, string) is used.
                var m = t.GetMethod("Invoke", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Packet), typeof(string) }, null);
                if (m != null)
                {
                    m.Invoke(null, new object[] { bank, data });
                    return;
                }
            }
            throw new Exception("External module \"" + name + "\" has no Invoke");
        }
    }
}
