/*
 * Runs the shell verbs through Cli.Run on sample files and answers each dialog they open, then
 * checks the archive or folder on disk and the exit code. The constructor resets the shared static
 * Settings so format, level and overwrite are known; the quick verbs and extract-here must finish
 * with no dialog at all.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QZips.Tests
{
    // the shell commands, through Cli.Run as Program.Main hands them on
    public class ShellTests
    {
        public ShellTests()
        {
            Settings.ShowFolderAfter = false;
            Settings.Format = "7z";
            Settings.Level = 5;
            Settings.Overwrite = 0;
        }

        [Theory]
        [InlineData("/qzip", "zip")]
        [InlineData("/q7z", "7z")]
        public void QuickCompressMakesAnArchiveBesideTheItems(string verb, string type)
        {
            string d = Ui.Sample();
            int code = -1;
            // No dialog appears, and the archive is named after the items' parent folder with the
            // verb's type.
            Assert.Empty(Ui.Run(() => code = Cli.Run(new[] { verb, Path.Combine(d, "a.txt"), Path.Combine(d, "d") }), Ui.Ok));
            Assert.Equal(0, code);
            string arc = Path.Combine(d, Path.GetFileName(d) + "." + type);
            Assert.Equal(new[] { "a.txt", "d/e/c.txt" }, Ui.Names(arc));
            RunResult rr;
            // The engine's own type confirms the format, not just the extension.
            Assert.Equal(type, SevenZip.List(arc, null, out rr).Type.ToLowerInvariant());
        }

        [Fact]
        public void CreateDialogFromTheShellWritesTheArchive()
        {
            string d = Ui.Sample();
            Settings.Level = 4;   // not one of the dialog's levels: it offers Normal
            Assert.Equal(new[] { "Create archive" }, Ui.Run(() => Cli.Run(new[] { "/a", Path.Combine(d, "a.txt") }), f =>
            {
                // Index 3 of the second segmented control is Normal, the level chosen in place of
                // 4.
                Assert.Equal(3, Ui.Find<Segmented>(f)[1].SelectedIndex);
                Ui.Ok(f);
            }));
            Assert.Equal(new[] { "a.txt" }, Ui.Names(Path.Combine(d, "a.7z")));
        }

        [Fact]
        public void CreateDialogRefusesWrongEntries()
        {
            string d = Ui.Sample();
            List<string> seen = Ui.Run(() => Cli.Run(new[] { "/a", Path.Combine(d, "a.txt") }), f =>
            {
                // Msg forms are error messages, which are just acknowledged.
                if (f is Msg) { Ui.Ok(f); return; }
                List<InputBox> boxes = Ui.Find<InputBox>(f);   // save as, password, confirm
                boxes[1].Text = "one";
                boxes[2].Text = "two";
                // The dialog stays open after a refused Ok, so the same call fills it again: first
                // with mismatched passwords, then with a bare name that has no folder, and then
                // dismisses it.
                Ui.Ok(f);
                boxes[2].Text = "one";
                boxes[0].Text = "a.7z";
                Ui.Ok(f);
                Ui.No(f);
            });
            Assert.Equal(new[] { "Create archive", "Passwords don't match", "Choose a location" }, seen);
            // Cancelling after both refusals leaves nothing written.
            Assert.False(File.Exists(Path.Combine(d, "a.7z")));
        }

        [Theory]
        [InlineData("/xhere", "")]
        [InlineData("/xto", "s")]
        public void ExtractsBesideTheArchive(string verb, string folder)
        {
            string arc = Ui.Sample7z();
            // /xhere extracts into the archive's folder, and /xto into a folder named after the
            // archive, "s".
            Assert.Empty(Ui.Run(() => Cli.Run(new[] { verb, arc }), Ui.Ok));
            Assert.Equal("world", File.ReadAllText(Path.Combine(Path.GetDirectoryName(arc), folder, "d", "e", "c.txt")));
        }

        [Fact]
        public void ExtractAskTakesTheChosenFolder()
        {
            string arc = Ui.Sample7z();
            string dest = Path.Combine(Ui.Temp(), "chosen");
            List<string> seen = Ui.Run(() => Cli.Run(new[] { "/xask", arc }), f =>
            {
                Ui.Find<InputBox>(f)[0].Text = dest;
                Ui.Ok(f);
            });
            Assert.Equal(new[] { "Extract files" }, seen);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dest, "a.txt")));
        }

        [Fact]
        public void ExtractAsksForThePasswordOfAnEncryptedArchive()
        {
            string arc = Ui.Sample7z("-psecret");
            // The wrong try is answered first, then the right one; both prompts carry the same
            // title.
            Queue<string> tries = new Queue<string>(new[] { "wrong", "secret" });
            List<string> seen = Ui.Run(() => Cli.Run(new[] { "/xto", arc }), f =>
            {
                Ui.Find<InputBox>(f)[0].Text = tries.Dequeue();
                Ui.Ok(f);
            });
            // the archive lists without it, so it is asked and checked first, then used
            Assert.Equal(new[] { "Password required", "Password required" }, seen);
            Assert.Equal("world", File.ReadAllText(Path.Combine(Path.GetDirectoryName(arc), "s", "d", "e", "c.txt")));
        }

        [Fact]
        public void UnknownVerbsAndMissingItemsAreRefused()
        {
            // An unknown verb and an empty item path both return 1.
            Assert.Equal(1, Cli.Run(new[] { "/nothing" }));
            Assert.Equal(1, Cli.Run(new[] { "/qzip", "" }));
        }
    }
}
