/*
 * Tests that SolFS streams keep their data across storage reopen, seek and resize as expected, and
 * report the expected error codes. Each test builds a storage file inside the per-test temporary
 * folder from TempFolder, writes Pattern or a prefix of it, and checks the bytes read back through
 * ReadAll. Storages and streams are disposed before a storage is reopened on the same file.
 */
using System.IO;
using System.Linq;
using SolFS;
using Xunit;

public class StreamTests : TempFolder
{
    [Fact]
    public void DataWrittenThroughEveryConstructorReadsBackAfterReopen()
    {
        string file = PathOf("f.st");
        using (var storage = new SolFSStorage(file, true, 512, true, false, '\\', ""))
        {
            // Three constructor forms are checked, and the same Pattern goes through each, so any
            // difference on reopen points at one form.
            using (var stream = new SolFSStream(storage, @"\short"))
                WriteUneven(stream, Pattern);
            using (var stream = CreateNew(storage, @"\plain"))
                WriteUneven(stream, Pattern);
            using (var stream = new SolFSStream(storage, @"\full", true, true, true, false, false, null, SolFSEncryption.ecNoEncryption, 0, SolFSCompression.crNoCompression, 0, 1))
                WriteUneven(stream, Pattern);
        }
        // The storage is closed and reopened with the shorter constructor, so the reads must come
        // from what was saved to the file.
        using (var storage = new SolFSStorage(file, true, false, '\\'))
            foreach (var name in new[] { @"\short", @"\plain", @"\full" })
                using (var stream = OpenExisting(storage, name))
                    Assert.Equal(Pattern, ReadAll(stream));
    }

    [Fact]
    public void SeekFromEachOriginAndReadPastTheEnd()
    {
        using var storage = new SolFSStorage(PathOf("f.st"), true, 512, false, false, '\\', "");
        using var stream = new SolFSStream(storage, @"\f");
        // Trace: the stream holds 5000 bytes; Begin+100 gives 100, Current+50 gives 150, End-10
        // gives 4990, so a 100-byte read returns only the last 10 bytes.
        stream.Write(Pattern, 0, 5000);
        Assert.Equal(100, stream.Seek(100, SeekOrigin.Begin));
        Assert.Equal(150, stream.Seek(50, SeekOrigin.Current));
        Assert.Equal(4990, stream.Seek(-10, SeekOrigin.End));
        var buffer = new byte[100];
        Assert.Equal(10, stream.Read(buffer, 0, 100));
        Assert.Equal(Pattern.Skip(4990).Take(10), buffer.Take(10));
        // At the end, Read returns 0 rather than throwing.
        Assert.Equal(0, stream.Read(buffer, 0, 100));
        Assert.Equal(-56, ErrorOf(() => stream.Seek(-1, SeekOrigin.Begin)));
        // Writing 10 bytes at 6000, past the 5000-byte end, leaves a gap of 1000 bytes, which must
        // read back as zeros; the expected 1020 bytes are 10 pattern bytes, 1000 zeros and 10
        // pattern bytes.
        stream.Position = 6000;
        stream.Write(Pattern, 0, 10);
        stream.Position = 4990;
        Assert.Equal(Pattern.Skip(4990).Take(10).Concat(new byte[1000]).Concat(Pattern.Take(10)), ReadAll(stream));
    }

    [Fact]
    public void SetLengthShrinksAndGrowsWithZeros()
    {
        using var storage = new SolFSStorage(PathOf("f.st"), true, 512, false, false, '\\', "");
        using var stream = new SolFSStream(storage, @"\f");
        stream.Write(Pattern, 0, Pattern.Length);
        stream.SetLength(1000);
        Assert.Equal(1000, stream.Length);
        // Growing from 1000 to 3000 must add 2000 zero bytes rather than bringing back the data
        // cut off by the shrink.
        stream.SetLength(3000);
        stream.Position = 0;
        Assert.Equal(Pattern.Take(1000).Concat(new byte[2000]), ReadAll(stream));
    }

    [Fact]
    public void OpenAndCreateRules()
    {
        using var storage = new SolFSStorage(PathOf("f.st"), true, 512, false, false, '\\', "");
        storage.CreateDirectory(@"\dir");
        using (var first = new SolFSStream(storage, @"\f"))
            Assert.Equal(-10, ErrorOf(() => new SolFSStream(storage, @"\f")));
        using (var reader = new SolFSStream(storage, @"\f", false, true, false, false, true, null, SolFSEncryption.ecNoEncryption, 0))
        {
            Assert.Equal(-10, ErrorOf(() => OpenExisting(storage, @"\f")));
            // Opening with the seventh argument false succeeds while the reader is open, unlike
            // the OpenExisting call above.
            new SolFSStream(storage, @"\f", false, true, false, false, false, null, SolFSEncryption.ecNoEncryption, 0).Close();
            Assert.Equal(-57, ErrorOf(() => reader.Write(Pattern, 0, 1)));
        }
        Assert.Equal(-44, ErrorOf(() => CreateNew(storage, @"\f")));
        Assert.Equal(-42, ErrorOf(() => OpenExisting(storage, @"\missing")));
        Assert.Equal(-43, ErrorOf(() => CreateNew(storage, @"\none\f")));
        Assert.Equal(-57, ErrorOf(() => OpenExisting(storage, @"\dir")));
        var closed = new SolFSStream(storage, @"\f");
        // A second __dtor call is expected not to throw, but Close afterwards fails with -24; the
        // final open shows that the file is not left locked.
        closed.__dtor();
        closed.__dtor();
        Assert.Equal(-24, ErrorOf(() => closed.Close()));
        new SolFSStream(storage, @"\f").Close();
    }

    [Fact]
    public void WritesSetTheModificationTimeAndReadsTheAccessTimeWhenAsked()
    {
        string file = PathOf("f.st");
        var past = new System.DateTime(2001, 1, 1, 0, 0, 0, System.DateTimeKind.Local);
        // This storage is created with its fourth argument true, and the reads below are expected
        // to move the last access time.
        using (var storage = new SolFSStorage(file, true, 512, false, true, '\\', ""))
        {
            using (var stream = new SolFSStream(storage, @"\f"))
                stream.Write(Pattern, 0, 10);
            storage.SetFileModificationTime(@"\f", past);
            storage.SetFileLastAccessTime(@"\f", past);
            using (var stream = new SolFSStream(storage, @"\f"))
                stream.Read(new byte[10], 0, 10);
            Assert.Equal(past, storage.GetFileModificationTime(@"\f"));
            // A time more than twenty years after the preset value shows that the read replaced it
            // with the current time.
            Assert.True(storage.GetFileLastAccessTime(@"\f") > past.AddYears(20));
            using (var stream = new SolFSStream(storage, @"\f"))
                stream.Write(Pattern, 0, 10);
            Assert.True(storage.GetFileModificationTime(@"\f") > past.AddYears(20));
        }
        // After reopening with the shorter constructor, a read is expected to leave the access
        // time as set.
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            storage.SetFileLastAccessTime(@"\f", past);
            using (var stream = new SolFSStream(storage, @"\f"))
                stream.Read(new byte[10], 0, 10);
            Assert.Equal(past, storage.GetFileLastAccessTime(@"\f"));
        }
    }

    [Fact]
    public void RootDataReadsBackAfterReopen()
    {
        string file = PathOf("f.st");
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        using (var root = storage.OpenRootData())
            WriteUneven(root, Pattern.Take(5000).ToArray());
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        using (var root = storage.OpenRootData())
        {
            Assert.Equal(Pattern.Take(5000), ReadAll(root));
            root.SetLength(10);
            Assert.Equal(10, root.Length);
        }
    }

    [Fact]
    public void DeletingAFileGivesItsSpaceBack()
    {
        using var storage = new SolFSStorage(PathOf("f.st"), true, 512, false, false, '\\', "");
        storage.CreateDirectory(@"\other");
        // Used space is measured after the directory exists, so only the file's own allocation
        // counts.
        long used = storage.TotalSize - storage.FreeSpace;
        using (var stream = new SolFSStream(storage, @"\f"))
            stream.Write(Pattern, 0, Pattern.Length);
        // The allocation exceeds the data length, so the file carries overhead beyond its 204800
        // bytes.
        Assert.True(storage.TotalSize - storage.FreeSpace > used + Pattern.Length);
        storage.DeleteFile(@"\f");
        Assert.Equal(used, storage.TotalSize - storage.FreeSpace);
    }
}
