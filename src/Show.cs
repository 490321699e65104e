/*
 * Builds a modal dialog from a presentation's lines, with one label for each row and a text box
 * for each row that names a bank value. Each box starts with that value's text. OK writes every
 * box back into DataBank, and Cancel leaves the bank as it was. Captions and texts that are Init
 * tokens show the token's value. UIThunk gives a form matching a WPF window's title and bounds,
 * without showing it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Library
{
    /// <summary>
    /// A presentation: the dialog's caption on the first line, then a row a line, "text" or "text|name".
    /// </summary>
    public class Presentation
    {
        public string[] Lines = new string[0];

        public void FileIn(string path)
        {
            Lines = File.ReadAllLines(path, Encoding.UTF8);
        }
    }

    public class FormShow : Form
    {
        public InitFile Init = new InitFile();
        public string RPath;
        public Presentation TheShow = new Presentation();
        public Packet DataBank = new Packet();

        // A caption or text that is a token of Init shows the token's value.
        private string Token(string t)
        {
            return Init.Exists(t) ? Init.GetString(t) : t;
        }

        public DialogResult DoShow()
        {
            var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
            var b = new List<TextBox>();
            for (var i = 1; i < TheShow.Lines.Length; i++)
            {
                // A count of 2 splits only at the first '|': "Name|Who|x" gives the label "Name"
                // and the value name "Who|x".
                var a = TheShow.Lines[i].Split(new[] { '|' }, 2);
                p.Controls.Add(new Label { Text = Token(a[0]), AutoSize = true });
                if (a.Length == 2)
                {
                    // The box's Name is the bank value name that the OK path writes back to.
                    var t = new TextBox { Name = a[1], Text = DataBank.GetString(a[1]), Width = 240 };
                    p.Controls.Add(t);
                    b.Add(t);
                }
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var q = new FlowLayoutPanel { AutoSize = true };
            q.Controls.Add(ok);
            q.Controls.Add(cancel);
            p.Controls.Add(q);

            Text = Token(TheShow.Lines[0]);
            Controls.Add(p);
            // Enter presses OK and Esc presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;

            var r = ShowDialog();
            if (r == DialogResult.OK)
            {
                foreach (var t in b)
                {
                    // Typed text is converted before it is stored: "7" becomes the int 7, "2.5"
                    // becomes a double, and "Ann" stays text.
                    DataBank[t.Name] = AutoType.Data(t.Text);
                }
            }
            return r;
        }
    }

    public static class UIThunk
    {
        /// <summary>
        /// A form, not shown, standing for the WPF window: its title, place and size.
        /// </summary>
        public static Form WindowToForm(System.Windows.Window w)
        {
            // The casts cut the fractions off the WPF doubles, so a Left of 10.7 becomes 10.
            return new Form
            {
                Text = w.Title,
                StartPosition = FormStartPosition.Manual,
                Left = (int)w.Left,
                Top = (int)w.Top,
                Width = (int)w.ActualWidth,
                Height = (int)w.ActualHeight
            };
        }
    }
}
