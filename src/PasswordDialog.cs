/*
 * Builds a modal password prompt. Its heading and message are worded for a first attempt or a
 * retry, and it has a masked input, a show-password toggle and Cancel and Unlock buttons; the
 * caller reads Password after the dialog closes.
 */
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace QZips
{
    /// <summary>Prompt for an archive password when none is given.</summary>
    class PasswordDialog : ThemedForm
    {
        readonly InputBox box;
        public PasswordDialog(string archiveName, bool retry)
            : base("Password required", 440)
        {
            Y = App.S(22);
            Label(retry ? "That password didn't work" : "This archive is protected", false, 4, 11.5f, true);
            Label((retry ? "Check the password and try again for " : "Enter the password for ") + archiveName, true, 14, 9.5f, true);
            box = Add(new InputBox(true) { Placeholder = "Password", LeadingGlyph = Glyph.Lock }, App.S(38), 8, -1, -1);
            Check show = Add(new Check("Show password", false), App.S(26), 6, -1, -1);
            // Checking the box unmasks the input; unchecking masks it again.
            show.CheckedChanged += (s, e) => box.Password = !show.Checked;
            FlatButton ok = new FlatButton("Unlock", true) { DialogResult = DialogResult.OK };
            FlatButton cancel = new FlatButton("Cancel", false) { DialogResult = DialogResult.Cancel };
            Buttons(cancel, ok);
            AcceptButton = ok;
            CancelButton = cancel;
            Finish();
            // Focus moves to the inner text box once the form is shown, so the user can type
            // immediately.
            Shown += (s, e) => box.Box.Focus();
        }
        public string Password { get { return box.Text; } }
    }
}
