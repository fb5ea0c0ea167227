/*
 * Checks creating, recognising and opening storage files in different ways. The cases are
 * constructor and property setup, read-only access, each open mode, registration keys and the
 * error codes for bad input. Further cases reopen a storage whose pages were byte-swapped, keep a
 * storage wholly in memory through ten file callbacks, and undo a failed change through the
 * journal. MemoryFiles stands behind the callback tests: its Files dictionary outlives each
 * storage instance, so a second storage can reopen what the first one wrote.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolFS;
using Xunit;

public class StorageTests : TempFolder
{
    [Fact]
    public void CreatedStorageReopensWithPageSizeAndLogo()
    {
        string file = PathOf("a.st");
        using (var storage = new SolFSStorage(file, true, 1024, false, false, '\\', "my logo"))
            Assert.True(storage.Active);
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            Assert.Equal(1024, storage.PageSize);
            Assert.Equal("my logo", storage.Logo);
            Assert.False(storage.FixedSize);
        }
        Assert.True(SolFSStorage.IsSolFSStorage(file));
        // GetVersion is static and gives 0x02000000.
        Assert.Equal(0x02000000u, SolFSStorage.GetVersion());
    }

    [Fact]
    public void RegistrationKeyMustBeHexPairs()
    {
        // Hex digits of either case in pairs are accepted; an odd length or a character that is
        // not a hex digit gives -24.
        SolFSStorage.SetRegistrationKey("0a1B2c3D");
        Assert.Equal(-24, ErrorOf(() => SolFSStorage.SetRegistrationKey("0a1")));
        Assert.Equal(-24, ErrorOf(() => SolFSStorage.SetRegistrationKey("key!")));
    }

    [Fact]
    public void PlainFileIsNoStorage()
    {
        string file = PathOf("plain.txt");
        File.WriteAllText(file, "just some text, long enough to fill a header page if it were one");
        Assert.False(SolFSStorage.IsSolFSStorage(file));
        // A file that is not a storage gives -40, a missing one gives 2, and a page size of 1000
        // gives -41; 512, 1024, 2048 and 4096 all work in these tests.
        Assert.Equal(-40, ErrorOf(() => new SolFSStorage(file, false, false, '\\')));
        Assert.Equal(2, ErrorOf(() => new SolFSStorage(PathOf("missing.st"), false, false, '\\')));
        Assert.Equal(-41, ErrorOf(() => new SolFSStorage(PathOf("b.st"), true, 1000, false, false, '\\', "")));
    }

    [Fact]
    public void ReadOnlyStorageRefusesChanges()
    {
        string file = PathOf("a.st");
        new SolFSStorage(file, true, 512, false, false, '\\', "").Dispose();
        // The fifth argument true opens the storage read-only, so both a directory and a file
        // creation give -17.
        using var storage = new SolFSStorage(file, false, false, '\\', true);
        Assert.Equal(-17, ErrorOf(() => storage.CreateDirectory(@"\d")));
        Assert.Equal(-17, ErrorOf(() => CreateNew(storage, @"\f")));
    }

    [Fact]
    public void OpenModesOfAComponentSetUpThroughProperties()
    {
        var storage = new SolFSStorage { FileName = PathOf("a.st"), PageSize = 2048, Logo = "L" };
        storage.Open(StorageOpenMode.somCreateNew);
        storage.CreateDirectory(@"\kept");
        storage.Close();
        // somCreateNew refuses an existing host file with 80, while somOpenAlways opens it with
        // its contents.
        Assert.Equal(80, ErrorOf(() => storage.Open(StorageOpenMode.somCreateNew)));
        storage.Open(StorageOpenMode.somOpenAlways);
        Assert.True(storage.FileExists(@"\kept"));
        // The page size cannot change while the storage is open and gives -14.
        Assert.Equal(-14, ErrorOf(() => storage.PageSize = 512));
        storage.Close();
        storage.Open(StorageOpenMode.somCreateAlways);
        // somCreateAlways starts an empty storage over the old file.
        Assert.False(storage.FileExists(@"\kept"));
        storage.Close();
        storage.Open(StorageOpenMode.somOpenExisting);
        Assert.Equal(2048, storage.PageSize);
        storage.Dispose();
        // After Dispose, opening again gives -24.
        Assert.Equal(-24, ErrorOf(() => storage.Open(StorageOpenMode.somOpenExisting)));
    }

    /// <summary>
    /// Ten file callbacks that keep each file in a MemoryStream; writes to the storage file (not
    /// the journal) fail while FailWrites is set.
    /// </summary>
    class MemoryFiles
    {
        /// <summary>
        /// Each name keeps one stream, so all handles to one name share the same stream and its
        /// position.
        /// </summary>
        public readonly Dictionary<string, MemoryStream> Files = new Dictionary<string, MemoryStream>();
        readonly Dictionary<uint, MemoryStream> open = new Dictionary<uint, MemoryStream>();
        /// <summary>
        /// Starts at 1, so 0 is never handed out as a handle.
        /// </summary>
        uint next = 1;
        public bool FailWrites;

        /// <summary>
        /// Creates a new storage with 512-byte pages and the logo "cb"; every file operation goes
        /// through the methods below.
        /// </summary>
        public SolFSStorage Create(string name, bool useTransactions) => new SolFSStorage(name, true, 512, useTransactions, false, '\\', "cb",
            Create, Open, Close, Flush, Delete, GetSize, SetSize, Seek, Read, Write);

        public SolFSStorage Open(string name, bool useTransactions) => new SolFSStorage(name, useTransactions, false, '\\', false,
            Create, Open, Close, Flush, Delete, GetSize, SetSize, Seek, Read, Write);

        void Create(SolFSStorage s, string name, ref uint handle, bool overwrite, bool journal, ref int result)
        {
            // Replaces any earlier stream of that name, so creating the file again empties it.
            Files[name] = new MemoryStream();
            open[handle = next++] = Files[name];
        }

        void Open(SolFSStorage s, string name, ref uint handle, ref bool readOnly, bool journal, ref int result)
        {
            // A missing name reports 2 and leaves the handle unchanged.
            if (Files.TryGetValue(name, out var file)) open[handle = next++] = file; else result = 2;
        }
        void Close(SolFSStorage s, ref uint handle, ref int result) => open.Remove(handle);
        void Flush(SolFSStorage s, int handle, ref int result) { }
        void Delete(SolFSStorage s, string name, ref int result) => result = Files.Remove(name) ? 0 : 2;
        void GetSize(SolFSStorage s, int handle, ref ulong size, ref int result) => size = (ulong)open[(uint)handle].Length;
        void SetSize(SolFSStorage s, int handle, ulong size, ref int result) => open[(uint)handle].SetLength((long)size);
        void Seek(SolFSStorage s, int handle, long offset, ushort origin, ref int result) => open[(uint)handle].Seek(offset, (SeekOrigin)origin);
        void Read(SolFSStorage s, int handle, byte[] buffer, uint count, ref int result) => open[(uint)handle].Read(buffer, 0, (int)count);
        void Write(SolFSStorage s, int handle, byte[] buffer, uint count, ref int result)
        {
            // Only writes to the "mem" stream fail with 5; the journal "mem.log" is still written,
            // which the journal test depends on.
            if (FailWrites && open[(uint)handle] == Files["mem"]) result = 5; else open[(uint)handle].Write(buffer, 0, (int)count);
        }
    }

    [Fact]
    public unsafe void ByteSwappedStorageReadsAndKeepsCompressedFiles()
    {
        string file = PathOf("a.st"), swapped = PathOf("s.st");
        byte[] text = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("line of text 0123456789\n", 3000)));
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        {
            using (var stream = CreateNew(storage, @"\plain"))
                stream.Write(Pattern, 0, 5000);
            storage.SetFileTag(@"\plain", 7, new byte[] { 1, 2, 3 }, 3);
        }
        byte[] pages = File.ReadAllBytes(file);
        // A separate storage object serves only as the context for TStorageSwapData; 512 and 480
        // are set to match this file's pages.
        StorageStruct *other = Module.TStorageCreate();
        other->PageSize = 512;
        other->PagePayload = 480;
        // Swaps every 512-byte page in place, turning the whole host file into one with the other
        // byte order.
        fixed (byte *data = pages)
            for (int at = 0; at < pages.Length; at += 512)
                Module.TStorageSwapData(other, (BasePageHeaderStruct *)(data + at), 0);
        Module.TStorageDestroy(other);
        File.WriteAllBytes(swapped, pages);
        using (var storage = new SolFSStorage(swapped, false, false, '\\'))
        {
            using (var stream = OpenExisting(storage, @"\plain"))
                Assert.Equal(Pattern.Take(5000), ReadAll(stream));
            Assert.Equal(new byte[] { 1, 2, 3 }, storage.GetFileTag(@"\plain", 7));
            using (var stream = new SolFSStream(storage, @"\z", true, true, true, false, false, null, SolFSEncryption.ecNoEncryption, 0, SolFSCompression.crZLib, 6, 4))
                stream.Write(text, 0, text.Length);
            storage.DeleteFile(@"\plain");
            // The swapped storage accepts new zlib data, a deletion and compaction.
            Assert.True(storage.Compact());
        }
        using (var storage = new SolFSStorage(swapped, false, false, '\\'))
        using (var stream = OpenExisting(storage, @"\z"))
            Assert.Equal(text, ReadAll(stream));
        // After these writes the swapped file still starts with its own swapped bytes, which
        // differ from the original's, so the storage keeps the byte order it found.
        Assert.Equal(pages.Take(2), File.ReadAllBytes(swapped).Take(2));
        Assert.NotEqual(pages.Take(2), File.ReadAllBytes(file).Take(2));
    }

    [Fact]
    public void CallbackStorageReopensFromItsBytes()
    {
        var memory = new MemoryFiles();
        using (var storage = memory.Create("mem", false))
            storage.CreateDirectory(@"\inside");
        // An empty storage with one directory takes five pages of 512 bytes in the memory stream.
        Assert.Equal(512 * 5, memory.Files["mem"].Length);
        using (var storage = memory.Open("mem", false))
            Assert.True(storage.FileExists(@"\inside"));
        var onlyOne = new SolFSStorage { FileName = "mem" };
        // Setting only OnFileOpen, without the other callbacks, makes Open give -24.
        onlyOne.OnFileOpen = (SolFSStorage s, string n, ref uint h, ref bool ro, bool j, ref int r) => { };
        Assert.Equal(-24, ErrorOf(() => onlyOne.Open(StorageOpenMode.somOpenExisting)));
    }

    [Fact]
    public void JournalUndoesAChangeWhoseWritesFailed()
    {
        var memory = new MemoryFiles();
        memory.Create("mem", true).Dispose();
        using (var storage = memory.Open("mem", true))
        {
            storage.CreateDirectory(@"\before");
            memory.FailWrites = true;
            // The change fails with the code 5 that the Write callback reports, and the journal
            // file stays behind.
            Assert.Equal(5, ErrorOf(() => storage.CreateDirectory(@"\lost")));
            Assert.True(memory.Files.ContainsKey("mem.log"));
            memory.FailWrites = false;
        }
        using (var storage = memory.Open("mem", true))
        {
            // On reopen, the journal is applied: the earlier change stays, the failed one is gone,
            // and mem.log has been deleted.
            Assert.True(storage.FileExists(@"\before"));
            Assert.False(storage.FileExists(@"\lost"));
        }
        Assert.False(memory.Files.ContainsKey("mem.log"));
    }
}
