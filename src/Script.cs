using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Library
{
    /// <summary>
    /// One word of a script line: its text and whether it stood in double quotes.
    /// </summary>
    public class TextParseWord
    {
        public string Text;
        public bool Quoted;
    }

    /// <summary>
    /// A script command. A quoted word or a number is a literal; any other word names a value of the bank.
    /// </summary>
    public abstract class ScriptCommand
    {
        public abstract string Keyword { get; }

        public abstract object Process(Packet bank, ArrayList words);

        private static bool IsLiteral(TextParseWord word)
        {
            return word.Quoted || !(AutoType.Data(word.Text) is string);
        }

        protected string GetString(TextParseWord word, Packet bank)
        {
            return IsLiteral(word) ? word.Text : bank.GetString(word.Text);
        }

        protected object GetObject(TextParseWord word, Packet bank)
        {
            if (word.Quoted)
            {
                return word.Text;
            }
            var r = AutoType.Data(word.Text);
            return r is string ? bank[word.Text] : r;
        }

        protected void SetVariable(TextParseWord word, Packet bank, object value)
        {
            if (IsLiteral(word))
            {
                throw new Exception("Variable expected, not " + word.Text);
            }
            bank[word.Text] = value;
        }
    }

    public class ScriptEngine
    {
        private readonly Dictionary<string, ScriptCommand> c = new Dictionary<string, ScriptCommand>();

        public void Command(ScriptCommand command)
        {
            c[command.Keyword] = command;
        }

        /// <summary>
        /// Runs the script a line at a time: a keyword and its words, separated by spaces or tabs.
        /// </summary>
        public void Process(string script, Packet bank)
        {
            foreach (var a in script.Split('\n'))
            {
                var w = new ArrayList();
                foreach (Match m in Regex.Matches(a, "\"([^\"]*)\"|[^ \t\r]+"))
                {
                    w.Add(new TextParseWord { Text = m.Groups[1].Success ? m.Groups[1].Value : m.Value, Quoted = m.Groups[1].Success });
                }
                if (w.Count == 0)
                {
                    continue;
                }

                var k = ((TextParseWord)w[0]).Text;
                w.RemoveAt(0);
                ScriptCommand x;
                if (!c.TryGetValue(k, out x))
                {
                    throw new Exception("Unknown command \"" + k + "\"");
                }
                x.Process(bank, w);
            }
        }
    }
}
