using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Library
{
    /// <summary>
    /// The named values a script and a dialog work on. A missing name reads null.
    /// </summary>
    public class Packet
    {
        private readonly Dictionary<string, object> d = new Dictionary<string, object>();

        public object this[string name]
        {
            get
            {
                object v;
                return d.TryGetValue(name, out v) ? v : null;
            }
            set { d[name] = value; }
        }

        public string GetString(string name)
        {
            return MyConvert.ToString(this[name]);
        }

        public void Import(Packet p)
        {
            foreach (var a in p.d)
            {
                d[a.Key] = a.Value;
            }
        }

        public void Reset()
        {
            d.Clear();
        }
    }

    public static class MyConvert
    {
        public static DateTime ToDateTime(object o)
        {
            if (o == null)
            {
                return new DateTime(0);
            }
            // RegistryKey.SetValue stores a DateTime as its text in the current culture.
            return o is DateTime ? (DateTime)o : DateTime.Parse(o.ToString());
        }

        public static int ToInt32(object o)
        {
            return o == null ? 0 : Convert.ToInt32(o);
        }

        public static string ToString(object o)
        {
            return o == null ? string.Empty : Convert.ToString(o, CultureInfo.InvariantCulture);
        }
    }

    public static class AutoType
    {
        /// <summary>
        /// An int where the text is an integer, a double where it is a number with a '.', else the text.
        /// </summary>
        public static object Data(string s)
        {
            int i;
            double f;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            {
                return i;
            }
            if (s.Contains(".") && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
            {
                return f;
            }
            return s;
        }
    }

    /// <summary>
    /// A text file of token=value lines. Tokens missing here are asked of Parent.
    /// </summary>
    public class InitFile
    {
        public InitFile Parent;
        private readonly Dictionary<string, string> d = new Dictionary<string, string>();

        public void FileLoad(string path)
        {
            foreach (var a in File.ReadAllLines(path))
            {
                var i = a.IndexOf('=');
                if (i > -1)
                {
                    d[a.Substring(0, i)] = a.Substring(i + 1);
                }
            }
        }

        public void FileSave(string path)
        {
            File.WriteAllLines(path, d.Select(a => a.Key + "=" + a.Value));
        }

        public bool Exists(string token)
        {
            return d.ContainsKey(token) || (Parent != null && Parent.Exists(token));
        }

        public string GetString(string token)
        {
            string v;
            if (d.TryGetValue(token, out v))
            {
                return v;
            }
            return Parent != null ? Parent.GetString(token) : string.Empty;
        }

        public void TokenSet(string token, string value)
        {
            d[token] = value;
        }
    }
}
