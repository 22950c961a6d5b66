/*
 * Tests the save reader and the program entry point by writing pickled, zlib-compressed persistent
 * saves into a temporary game folder and user folder, then checking the counts, merged fields,
 * seen labels and images, and the refusal messages. Every save is assembled by hand from pickle
 * opcodes through Persistent, Dict, Set, List and Tuple, which all feed Marked and Encode.
 * WriteSave stamps each file's last write time, and the merge test relies on those times to set
 * the order in which files are read. Each test points APPDATA at its own temporary root and clears
 * RENPY_PATH_TO_SAVES, and Dispose undoes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// APPDATA, RENPY_PATH_TO_SAVES and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheGreyDreamTrainer
{
    /// <summary>
    /// Each test gets its own game folder and user folder. Saves are written here as protocol-2
    /// pickles of a renpy.persistent.Persistent object, compressed with zlib.
    /// </summary>
    public sealed class SaveReaderTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps each test's folders apart, so one test's files
        /// never reach another test's reader.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "save-reader-" + Guid.NewGuid().ToString("N"));
        private readonly string _game;
        private readonly string _saves;
        private readonly string _user;

        public SaveReaderTests()
        {
            _game = Path.Combine(_root, "game-folder");
            _saves = Path.Combine(_game, "game", "saves");
            // The user folder sits under APPDATA, then RenPy, then the reader's own directory
            // name, matching the variable set two lines below.
            _user = Path.Combine(_root, "appdata", "RenPy", SaveReader.SaveDirectoryName);
            Directory.CreateDirectory(_saves);
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_root, "appdata"));
            // Clearing the variable keeps a value from the machine's environment from redirecting
            // the user-save fallback.
            Environment.SetEnvironmentVariable("RENPY_PATH_TO_SAVES", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("APPDATA", null);
            Environment.SetEnvironmentVariable("RENPY_PATH_TO_SAVES", null);
            // Recursive delete removes every save the test wrote, including any user and
            // configured folders.
            Directory.Delete(_root, true);
        }

        [Fact]
        public void CountsComeFromTheSavesAndTheDlcFlag()
        {
            // With no save files at all, the first two counts are zero and the last two stay at
            // their fixed totals.
            Assert.Equal(new int[] { 0, 0, 59, 34 }, SaveReader.ReadCounts(_game));

            // helenshower12 fills two gallery slots and unlockedOutro two scenes.
            WriteSave(_saves, "persistent", Persistent("helenshower12", true, "unlockedOutro", true, "sdso", false), 2020);
            Assert.Equal(new int[] { 2, 2, 59, 34 }, SaveReader.ReadCounts(_game));

            // Only the sdso flag changed, from false to true, and the second count goes from 2 to
            // 3.
            WriteSave(_saves, "persistent", Persistent("helenshower12", true, "unlockedOutro", true, "sdso", true), 2020);
            Assert.Equal(new int[] { 2, 3, 59, 34 }, SaveReader.ReadCounts(_game));

            // An empty dlc.flag is enough; the test expects the first count to go from 2 to 36 and
            // the third total from 59 to 93.
            File.WriteAllText(Path.Combine(_game, "game", "dlc.flag"), string.Empty);
            Assert.Equal(new int[] { 36, 3, 93, 34 }, SaveReader.ReadCounts(_game));
        }

        [Fact]
        public void ProgramPrintsCountsOrTheMessage()
        {
            TextWriter oldOut = Console.Out;
            TextWriter oldError = Console.Error;
            StringWriter output = new StringWriter();
            StringWriter error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // Main returns 0 and prints both lines for an existing game folder, and returns 1
                // with a line on standard error when no argument is given or the folder is
                // missing.
                Assert.Equal(0, Program.Main(new string[] { _game }));
                Assert.Equal(1, Program.Main(new string[0]));
                Assert.Equal(1, Program.Main(new string[] { Path.Combine(_root, "missing") }));
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            Assert.Equal("画廊: 0/59" + Environment.NewLine + "场景: 0/34" + Environment.NewLine, output.ToString());
            Assert.Equal("未指定游戏目录。" + Environment.NewLine + Path.Combine(_root, "missing") + Environment.NewLine, error.ToString());
        }

        [Fact]
        public void MergeFollowsChangeTimesAndUnitesSeenFields()
        {
            // The user file is older, so it is merged first. Times 4e10 and 8e10 lie in the
            // future and are both capped at now.
            WriteSave(_user, "persistent", Persistent(
                "newer", 1, "equal", 1, "future", 1, "untimed", 1,
                "_seen_ever", Dict("start", true),
                "_changed", Dict("newer", 100.0, "equal", 100.0, "future", 4e10, "untimed", 100.0)), 2020);
            // Stamped 2021, this file is newer than the 2020 user file, so its values win only
            // where its _changed time is strictly later: newer gets 200 against 100 and takes 2,
            // while equal ties and keeps 1.
            WriteSave(_saves, "persistent.new", Persistent(
                "newer", 2, "equal", 2, "future", 2, "untimed", 2, "added", 2,
                "_seen_ever", Dict("end", true),
                "_changed", Dict("newer", 200.0, "equal", 100.0, "future", 8e10)), 2021);
            // Stamped latest, yet the test expects none of its fields in the result while
            // persistent.new sits in the same folder.
            WriteSave(_saves, "persistent", Persistent("passed_over", true), 2022);

            SaveReader.MergedState state = SaveReader.ReadMergedState(_game);

            Assert.Equal(2L, ReadInt64(state, "newer"));
            Assert.Equal(1L, ReadInt64(state, "equal"));
            Assert.Equal(1L, ReadInt64(state, "future"));
            // untimed has no _changed entry in the newer file, so the earlier value 1 stays.
            Assert.Equal(1L, ReadInt64(state, "untimed"));
            Assert.Equal(2L, ReadInt64(state, "added"));
            Assert.True(state.ContainsSeenLabel("start"));
            Assert.True(state.ContainsSeenLabel("end"));
            Assert.DoesNotContain("passed_over", state.FieldNames);
        }

        [Fact]
        public void UserSavesFallBackToRenpyPathToSaves()
        {
            string configured = Path.Combine(_root, "configured");
            Environment.SetEnvironmentVariable("RENPY_PATH_TO_SAVES", configured);
            // Only the configured folder holds a save at this point, so the reader has to fall
            // back to RENPY_PATH_TO_SAVES to see it.
            WriteSave(Path.Combine(configured, SaveReader.SaveDirectoryName), "persistent", Persistent("configured", true), 2020);
            Assert.True(SaveReader.ReadMergedState(_game).GetBooleanOrFalse("configured"));

            // Once the APPDATA user folder exists it is used alone, and the configured save is no
            // longer read.
            WriteSave(_user, "persistent", Persistent("appdata", true), 2020);
            SaveReader.MergedState state = SaveReader.ReadMergedState(_game);
            Assert.True(state.GetBooleanOrFalse("appdata"));
            Assert.False(state.GetBooleanOrFalse("configured"));
        }

        [Fact]
        public void FieldsReadByType()
        {
            WriteSave(_saves, "persistent", Persistent(
                "flag", true, "one", 1, "two", 2, "name", "Helen",
                "tags", Set("a", "b"), "mixed", List("c", 5)), 2020);

            SaveReader.MergedState state = SaveReader.ReadMergedState(_game);

            bool boolean;
            // The integer 1 counts as boolean true, while 2 is refused.
            Assert.True(state.TryGetBoolean("one", out boolean) && boolean);
            Assert.False(state.TryGetBoolean("two", out boolean));
            Assert.False(state.TryGetBoolean("missing", out boolean));
            Assert.True(state.GetBooleanOrFalse("flag"));
            Assert.False(state.GetBooleanOrFalse("two"));
            long number;
            Assert.False(state.TryGetInt64("name", out number));
            Assert.Equal(2L, ReadInt64(state, "two"));
            string text;
            Assert.True(state.TryGetString("name", out text));
            Assert.Equal("Helen", text);
            HashSet<string> values;
            Assert.True(state.TryGetStringSet("tags", out values));
            Assert.Equal(new string[] { "a", "b" }, values.OrderBy(x => x, StringComparer.Ordinal));
            // The list mixes a string and an integer, so the read fails, yet the out set still
            // holds the string items read before the integer.
            Assert.False(state.TryGetStringSet("mixed", out values));
            Assert.Equal(new string[] { "c" }, values);
            // GetBooleanFields returns one as True alongside the real boolean flag.
            Assert.Equal(new string[] { "flag=True", "one=True" }, state.GetBooleanFields().Select(x => x.Key + "=" + x.Value).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new string[] { "flag", "mixed", "name", "one", "tags", "two" }, state.FieldNames.OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void SeenLabelsAndImages()
        {
            WriteSave(_saves, "persistent", Persistent(
                "_seen_ever", Dict("start", true),
                "_seen_images", Dict(Tuple("bg", "room"), true)), 2020);

            SaveReader.MergedState state = SaveReader.ReadMergedState(_game);

            Assert.True(state.ContainsSeenLabel("start"));
            Assert.False(state.ContainsSeenLabel("room"));
            Assert.True(state.ContainsSeenImage("bg", "room"));
            // A prefix of the tuple alone is not a match.
            Assert.False(state.ContainsSeenImage("bg"));
        }

        [Fact]
        public void DamagedOrForeignFilesAreRefused()
        {
            byte[] good = Compress(Persistent("flag", true));
            byte[] header = (byte[])good.Clone();
            // Flipping the low bit of the second zlib byte breaks the header check, since the
            // first two bytes must form a multiple of 31.
            header[1] ^= 1;
            Assert.Equal("不支持的 zlib 头。", Refusal(header));
            byte[] checksum = (byte[])good.Clone();
            // The last four bytes of a zlib stream are the Adler-32 checksum, so flipping one
            // makes the inflated data fail the check.
            checksum[checksum.Length - 1] ^= 1;
            Assert.Equal("zlib 校验和不匹配。", Refusal(checksum));
            // Same layout as Persistent, but the GLOBAL names a different module and class, so the
            // reader must refuse the object type and not just the opcodes.
            byte[] foreign = Concat(Encoding.Latin1.GetBytes("\u0080\u0002cother\nThing\n)\u0081"), Dict("flag", true), new byte[] { 0x62, 0x2E });
            Assert.Contains("Persistent 对象", Refusal(Compress(foreign)));
            Assert.Equal("未知或不安全的 pickle opcode: 0xFF (位置 3)", Refusal(Compress(new byte[] { 0x80, 2, 0xFF, 0x2E })));
            // 0x84 is the pickle EXT4 opcode, which the reader rejects by name.
            Assert.Equal("EXT4 不受支持 (位置 3)", Refusal(Compress(new byte[] { 0x80, 2, 0x84, 0x2E })));

            File.Delete(Path.Combine(_saves, "persistent"));
            // A directory named persistent.new is found in place of a file and refused.
            Directory.CreateDirectory(Path.Combine(_saves, "persistent.new"));
            Assert.StartsWith("持久化路径不是文件: ", Assert.Throws<InvalidDataException>(() => SaveReader.ReadMergedState(_game)).Message);
        }

        [Fact]
        public void FileChangedWhileReadIsRefused()
        {
            string path = Path.Combine(_saves, "persistent");
            // The two versions differ in length, so a rewrite during a read can show up as a
            // changed size, changed content or a short read.
            byte[][] versions = { Compress(Persistent("flag", true)), Compress(Persistent("flag", true, "more", "text")) };
            File.WriteAllBytes(path, versions[0]);
            bool stop = false;
            Thread writer = new Thread(delegate ()
            {
                // Volatile.Read makes the writer thread see the stop flag set by the test thread.
                for (int i = 0; !Volatile.Read(ref stop); i++)
                {
                    try
                    {
                        // Alternating the two versions via i & 1 keeps the file changing;
                        // IOExceptions from sharing clashes with the reader are ignored.
                        File.WriteAllBytes(path, versions[i & 1]);
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            writer.Start();

            string[] changed = { "持久化文件在读取期间发生变化。", "持久化文件大小发生变化。", "持久化文件读取不完整。" };
            string seen = null;
            // The loop stops at the first reported change or after 30 seconds, and the assert
            // below then fails if no change was seen.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (seen == null && DateTime.UtcNow < until)
            {
                try
                {
                    SaveReader.ReadMergedState(_game);
                }
                catch (IOException exception) when (changed.Contains(exception.Message))
                {
                    seen = exception.Message;
                }
                catch (InvalidDataException)
                {
                    // A torn file can also fail to inflate; only a reported change ends the loop.
                }
            }
            Volatile.Write(ref stop, true);
            // Join waits for the writer to finish so Dispose can delete the folder without a write
            // still open.
            writer.Join();
            Assert.NotNull(seen);
        }

        private static long ReadInt64(SaveReader.MergedState state, string name)
        {
            long value;
            Assert.True(state.TryGetInt64(name, out value), name);
            return value;
        }

        private string Refusal(byte[] content)
        {
            File.WriteAllBytes(Path.Combine(_saves, "persistent"), content);
            // The bad bytes are written as the game folder's persistent file and the test returns
            // the message of the InvalidDataException that reading throws.
            return Assert.Throws<InvalidDataException>(() => SaveReader.ReadMergedState(_game)).Message;
        }

        private static void WriteSave(string directory, string name, byte[] pickle, int year)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            File.WriteAllBytes(path, Compress(pickle));
            // The year becomes the file's last write time at midnight on 1 January UTC, which
            // orders the files when they are merged.
            File.SetLastWriteTimeUtc(path, new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        }

        private static byte[] Compress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // The ZLibStream must be disposed before ToArray so the final block and the
                // Adler-32 trailer are flushed into output.
                using (ZLibStream zlib = new ZLibStream(output, CompressionLevel.Optimal))
                {
                    zlib.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// PROTO 2, GLOBAL renpy.persistent Persistent, EMPTY_TUPLE, NEWOBJ, the state, BUILD, STOP.
        /// </summary>
        private static byte[] Persistent(params object[] pairs)
        {
            // 0x62 is BUILD, which applies the dict to the new object, and 0x2E is STOP.
            return Concat(Encoding.Latin1.GetBytes("\u0080\u0002crenpy.persistent\nPersistent\n)\u0081"), Dict(pairs), new byte[] { 0x62, 0x2E });
        }

        private static byte[] Dict(params object[] pairs)
        {
            // EMPTY_DICT, then MARK, the key and value pairs in order, and SETITEMS.
            return Marked(0x7D, pairs, 0x75);
        }

        private static byte[] Set(params object[] items)
        {
            // EMPTY_SET, MARK, the items, then ADDITEMS.
            return Marked(0x8F, items, 0x90);
        }

        private static byte[] List(params object[] items)
        {
            // EMPTY_LIST, MARK, the items, then APPENDS.
            return Marked(0x5D, items, 0x65);
        }

        private static byte[] Tuple(params object[] items)
        {
            // TUPLE builds the tuple straight from the items after MARK, so no opening opcode is
            // needed.
            return Marked(null, items, 0x74);
        }

        /// <summary>
        /// The container's opcode, if any, then MARK, the items and the closing opcode.
        /// </summary>
        private static byte[] Marked(byte? start, object[] items, byte end)
        {
            List<byte> output = new List<byte>();
            if (start != null)
            {
                output.Add(start.Value);
            }
            // 0x28 is MARK; the closing opcode takes every item pushed after it.
            output.Add(0x28);
            foreach (object item in items)
            {
                output.AddRange(Encode(item));
            }
            output.Add(end);
            return output.ToArray();
        }

        /// <summary>
        /// bool as NEWTRUE or NEWFALSE, int as BININT, double as BINFLOAT, string as BINUNICODE;
        /// byte arrays are already encoded.
        /// </summary>
        private static byte[] Encode(object value)
        {
            if (value is byte[])
            {
                return (byte[])value;
            }
            if (value is bool)
            {
                return new byte[] { (bool)value ? (byte)0x88 : (byte)0x89 };
            }
            if (value is int)
            {
                // BININT takes a four-byte little-endian signed integer, which BitConverter gives
                // on little-endian hosts.
                return Concat(new byte[] { 0x4A }, BitConverter.GetBytes((int)value));
            }
            if (value is double)
            {
                byte[] bits = BitConverter.GetBytes((double)value);
                // BINFLOAT takes eight big-endian bytes, so the little-endian BitConverter output
                // is reversed.
                Array.Reverse(bits);
                return Concat(new byte[] { 0x47 }, bits);
            }
            // Any other value is cast to string, so a type not listed above throws
            // InvalidCastException here.
            byte[] text = Encoding.UTF8.GetBytes((string)value);
            // BINUNICODE: a four-byte length in UTF-8 bytes, not characters, then the bytes.
            return Concat(new byte[] { 0x58 }, BitConverter.GetBytes(text.Length), text);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            // Joins the parts in the order given.
            return parts.SelectMany(x => x).ToArray();
        }
    }
}
