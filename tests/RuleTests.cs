/*
 * Checks the rules behind the jobs without the window: parsing the engine's technical listing into
 * an ArchiveModel, which archives may be changed, the name and path helpers, argument quoting, the
 * engine arguments built for a new archive, the saved settings, and how a RunResult reads the
 * engine's outcome. Most checks are pure calls on strings, but the quoting, unique-path and
 * settings tests touch real files, and one passes an odd name through the engine itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QZips.Tests
{
    // the rules that the jobs rest on
    public class RuleTests
    {
        /// <summary>
        /// A technical listing: the block after "--" holds the archive's own properties, the one
        /// after "----------" holds entries, and blank lines separate entries; Method appears
        /// twice, and folder e appears only inside c.txt's path.
        /// </summary>
        const string Listing = "7-Zip [64] 16.02\n\nListing archive: x.7z\n\n--\nPath = x.7z\nType = 7z\nMethod = LZMA2\n" +
            "Method = Copy\n\n----------\nPath = d/e/c.txt\nSize = 5\nPacked Size = 9\nModified = 2026-01-02 03:04:05.123\n" +
            "Encrypted = +\n\nPath = d\nSize = 0\nAttributes = D drwxr-xr-x\nModified = 2026-01-01 00:00:00\n\n" +
            "Path = a.txt\nSize = 7\nPacked Size = 3\nEncrypted = -";

        [Fact]
        public void ParseBuildsTheFolderTreeAndRollsSizesUp()
        {
            ArchiveModel m = ArchiveModel.Parse("x.7z", Listing);
            // The later Method line wins.
            Assert.Equal("Copy", m.Prop("Method"));
            Assert.Equal(new[] { "d", "a.txt" }, m.ChildrenOf("").Select(e => e.Name));
            // Folder lookup ignores case, and e exists only because it is implied by d/e/c.txt.
            Assert.Equal(new[] { "e" }, m.ChildrenOf("D").Select(e => e.Name));
            Entry d = m.Dirs["d"];
            // d rolls up its one file, c.txt, with 5 bytes and encrypted, yet keeps its own listed
            // date.
            Assert.Equal(5, d.Size);
            Assert.Equal(1, d.Files);
            Assert.True(d.Encrypted);
            Assert.Equal(new System.DateTime(2026, 1, 1), d.Modified);
            // The .123 milliseconds are dropped, so only whole seconds remain.
            Assert.Equal(new System.DateTime(2026, 1, 2, 3, 4, 5), m.All[0].Modified);
            Assert.Equal(2, m.FileCount);
            // Two folders: d as listed and e as implied; 12 is 5 + 7 bytes.
            Assert.Equal(2, m.DirCount);
            Assert.Equal(12, m.TotalSize);
            Assert.True(m.AnyEncrypted);
            Assert.True(m.CanModify);
            Assert.Empty(m.ChildrenOf("nowhere"));
            // Engine error text instead of a listing gives null.
            Assert.Null(ArchiveModel.Parse("x.txt", "ERROR: x.txt : Cannot open the file as archive"));
        }

        [Fact]
        public void OnlySevenZipZipAndTarInOneVolumeCanBeChanged()
        {
            // A gzip archive cannot be changed.
            Assert.False(ArchiveModel.Parse("x.gz", "--\nType = gzip\n----------\n").CanModify);
            // a split archive lists the Split block first; the 7z block after it wins, but Volumes stays
            ArchiveModel split = ArchiveModel.Parse("x.7z.001",
                "--\nType = Split\nPhysical Size = 100\nVolumes = 3\n----\nSize = 250\n--\nType = 7z\nPhysical Size = 250\n----------\n");
            Assert.Equal("7z", split.Type);
            // 250 is the 7z block's size, not the Split block's 100.
            Assert.Equal(250, split.PhysicalSize);
            // Volumes = 3 from the Split block keeps it unchangeable; with Volumes = 1, a zip can
            // still be changed.
            Assert.False(split.CanModify);
            Assert.True(ArchiveModel.Parse("x.zip", "--\nType = zip\nVolumes = 1\n----------\n").CanModify);
        }

        [Theory]
        [InlineData("/a/x.y.part1.rar", "x.y")]
        [InlineData("/a/x.y.7z.001", "x.y")]
        [InlineData("/a/x.y.tar.gz", "x.y")]
        [InlineData("/a/x.y.zip", "x.y")]
        [InlineData("/a/.7z", "archive")]
        public void BaseNameDropsArchiveSuffixes(string path, string name)
        {
            // Archive suffixes such as .part1.rar, .7z.001 and .tar.gz come off whole while the
            // inner dot stays; a name left empty becomes "archive".
            Assert.Equal(name, Util.BaseName(path));
        }

        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        [InlineData("my dir\\", "\"my dir\\\\\"")]
        public void QQuotesOneArgument(string arg, string quoted)
        {
            // Empty becomes "", and spaces wrap the argument in quotes; a backslash before a quote
            // is doubled and the quote escaped, so a\"b becomes "a\\\"b"; a trailing backslash is
            // doubled before the closing quote.
            Assert.Equal(quoted, Util.Q(arg));
        }

        [Fact]
        public void QKeepsOddNamesWholeOnTheWayToTheEngine()
        {
            string d = Ui.Temp();
            string odd = Path.Combine(d, "it's.txt");
            File.WriteAllText(odd, "x");
            // The apostrophe must reach the engine intact, so the stored name equals the file
            // name.
            RunResult r = SevenZip.Run("a " + Util.Q(Path.Combine(d, "o.7z")) + " " + Util.Q(odd), null, null);
            Assert.True(r.Ok, r.Message);
            Assert.Equal(new[] { "it's.txt" }, Ui.Names(Path.Combine(d, "o.7z")));
        }

        [Fact]
        public void UniquePathCountsPastFilesAndFolders()
        {
            string d = Ui.Temp();
            string a = Path.Combine(d, "a.zip");
            // A free path comes back unchanged.
            Assert.Equal(a, Util.UniquePath(a, false));
            File.WriteAllText(a, "");
            Directory.CreateDirectory(Path.Combine(d, "a (2).zip"));
            // Both a file (a.zip) and a folder (a (2).zip) count as taken, so the count moves on
            // to 3.
            Assert.Equal(Path.Combine(d, "a (3).zip"), Util.UniquePath(a, false));
            // With true, the counter goes after the whole name instead of before the extension.
            Assert.Equal(Path.Combine(d, "a.zip (2)"), Util.UniquePath(a, true));
        }

        [Fact]
        public void CreateArgsFollowTheFormat()
        {
            CreateOptions o = new CreateOptions { Output = "/o/x.7z", Password = "p w", Split = "10b", Sfx = true, DeleteAfter = true };
            string a = Ops.BuildCreateArgs(o, "/l.txt");
            // The defaults give 7z at level 5; the password is quoted together with -p because it
            // has a space, and names are encrypted unless turned off.
            Assert.StartsWith("a -t7z -mx5 \"-pp w\" -mhe=on -v10b " + Util.Q("-sfx" + SevenZip.SfxModule) + " -sdel -ssw ", a);
            Assert.EndsWith(" /o/x.7z @/l.txt", a);
            o.EncryptNames = false;
            Assert.DoesNotContain("-mhe", Ops.BuildCreateArgs(o, "/l.txt"));
            o.Format = "zip";
            a = Ops.BuildCreateArgs(o, "/l.txt");
            // Zip uses AES-256 and cannot take the self-extracting module; tar gets no level.
            Assert.Contains("-mem=AES256", a);
            Assert.DoesNotContain("-sfx", a);
            o.Format = "tar";
            Assert.DoesNotContain("-mx", Ops.BuildCreateArgs(o, "/l.txt"));
        }

        [Fact]
        public void SuggestedNameComesFromTheItemOrItsFolder()
        {
            string d = Ui.Sample();
            Assert.Equal(Path.Combine(d, "a.zip"), Ops.SuggestName(new[] { Path.Combine(d, "a.txt") }, ".zip"));
            // A folder path with a trailing slash still gives the folder's name.
            Assert.Equal(Path.Combine(d, "d.7z"), Ops.SuggestName(new[] { Path.Combine(d, "d") + "/" }, ".7z"));
            Assert.Equal(Path.Combine(d, Path.GetFileName(d) + ".7z"),
                Ops.SuggestName(new[] { Path.Combine(d, "a.txt"), Path.Combine(d, "d") }, ".7z"));
            // Several items whose parent is the root have no folder name to borrow, so Archive.7z
            // is used.
            Assert.Equal("/Archive.7z", Ops.SuggestName(new[] { "/a.txt", "/b.txt" }, ".7z"));
        }

        [Fact]
        public void SettingsComeBackAsSaved()
        {
            Settings.Dark = true;
            Settings.Format = "zip";
            Settings.Level = 9;
            Settings.Recent = new List<string>();
            // Only 10 recent entries are kept; "/X/5.7z" matches "/x/5.7z" without regard to case,
            // replaces it and moves to the front.
            for (int i = 0; i < 12; i++) Settings.AddRecent("/x/" + i + ".7z");
            Settings.AddRecent("/X/5.7z");
            // The in-memory values are overwritten before Load, so they can only come back from
            // the saved file.
            Settings.Dark = false;
            Settings.Format = "7z";
            Settings.Level = 5;
            Settings.Recent = new List<string>();
            Settings.Load();
            Assert.True(Settings.Dark);
            Assert.Equal("zip", Settings.Format);
            Assert.Equal(9, Settings.Level);
            Assert.Equal(10, Settings.Recent.Count);
            Assert.Equal(new[] { "/X/5.7z", "/x/11.7z" }, Settings.Recent.Take(2));
            Assert.DoesNotContain("/x/5.7z", Settings.Recent);
            // Dark is turned off and saved again, so later tests start light.
            Settings.Dark = false;
            Settings.Save();
        }

        [Fact]
        public void SettingsSkipWhatTheyDoNotKnow()
        {
            // Writes the settings file by hand with entries that must be ignored: a format not
            // taken, a level that is not a number, an empty key, a line without "=", an unknown
            // key and an empty recent list.
            string file = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Q-ZIPS", "settings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "format=rar\nlevel=high\n=1\nnoise\nsize=3\nrecent=\n");
            Settings.Format = "7z";
            Settings.Level = 5;
            Settings.Recent = new List<string>();
            Settings.Load();
            Assert.Equal("7z", Settings.Format);
            Assert.Equal(5, Settings.Level);
            Assert.Empty(Settings.Recent);
            Settings.Save();
        }

        [Fact]
        public void RunResultReadsTheEnginesOutcome()
        {
            // Exit code 1 is a warning and still counts as success; 2 is a failure, and a cancel
            // is never Ok.
            Assert.True(new RunResult { ExitCode = 1 }.Ok);
            Assert.True(new RunResult { ExitCode = 1 }.Warning);
            Assert.False(new RunResult { ExitCode = 2 }.Ok);
            Assert.False(new RunResult { Cancelled = true }.Ok);
            // A password error is found in either stream; a data error is not one.
            Assert.True(new RunResult { Out = "ERROR: Wrong password : a.txt" }.PasswordError);
            Assert.True(new RunResult { Err = "ERROR: x.7z : Cannot open encrypted archive. Wrong password?" }.PasswordError);
            Assert.False(new RunResult { Err = "ERROR: Data Error : a.txt" }.PasswordError);
            RunResult r = new RunResult { ExitCode = 2, Out = "7-Zip 26\nScanning the drive\nok\b\b line\nERROR: Data Error : a.txt\n", Err = "ERROR: Data Error : a.txt" };
            // Message is the error line, not the banner, scanning text or backspaced progress.
            Assert.Equal("ERROR: Data Error : a.txt", r.Message);
            // With no error line, the last four lines of output are given.
            Assert.Equal("b\nc\nd\ne", new RunResult { ExitCode = 2, Out = "a\nb\nc\nd\ne" }.Message);
            Assert.Equal("The archive engine reported an error (code 7).", new RunResult { ExitCode = 7 }.Message);
            Assert.Equal("The operation was cancelled.", new RunResult { Cancelled = true }.Message);
        }
    }
}
