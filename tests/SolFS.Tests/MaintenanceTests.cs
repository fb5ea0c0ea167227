/*
 * Checks storage upkeep: compaction by hand and at close, fixed-size storage, and check and repair
 * of a deliberately damaged host file. FilledStorage writes a known set of files with AutoCompact
 * off. The tests then delete some of them and compact or repair. AssertKeptFilesRead reopens the
 * storage afterwards and compares the surviving files with their source bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolFS;
using Xunit;

public class MaintenanceTests : TempFolder
{
    /// <summary>
    /// File i holds 20000 + i bytes of Pattern starting at offset i, so each file's length and
    /// content differ; AutoCompact 0 keeps the host file from shrinking during setup.
    /// </summary>
    string FilledStorage(int files)
    {
        string file = PathOf("k.st");
        using var storage = new SolFSStorage(file, true, 512, false, false, '\\', "");
        storage.AutoCompact = 0;
        storage.CreateDirectory(@"\d");
        for (int i = 0; i < files; i++)
            using (var stream = new SolFSStream(storage, @"\d\f" + i))
                stream.Write(Pattern, i, 20000 + i);
        return file;
    }

    /// <summary>
    /// Reads back every step-th file, which matches the ones the callers kept: step 5 after
    /// deleting all but i % 5 == 0, step 2 after deleting the odd ones.
    /// </summary>
    void AssertKeptFilesRead(string file, int files, int step)
    {
        using var storage = new SolFSStorage(file, false, false, '\\');
        for (int i = 0; i < files; i += step)
            using (var stream = OpenExisting(storage, @"\d\f" + i))
                Assert.Equal(Pattern.Skip(i).Take(20000 + i), ReadAll(stream));
    }

    [Fact]
    public void CompactShrinksTheHostFileAndKeepsTheFiles()
    {
        string file = FilledStorage(20);
        long before = new FileInfo(file).Length;
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            storage.AutoCompact = 0;
            for (int i = 0; i < 20; i++)
                if (i % 5 != 0)
                    storage.DeleteFile(@"\d\f" + i);
            using (var open = OpenExisting(storage, @"\d\f0"))
                Assert.Equal(-10, ErrorOf(() => storage.Compact()));
            Assert.True(storage.Compact());
            // After compaction, no free space is left and the host file length equals TotalSize.
            Assert.Equal(0, storage.FreeSpace);
            Assert.Equal(storage.TotalSize, new FileInfo(file).Length);
            // A second pass has nothing to move and returns false.
            Assert.False(storage.Compact());
        }
        // Four of the 20 files remain, so the host file must drop below a third of its size.
        Assert.True(new FileInfo(file).Length < before / 3);
        AssertKeptFilesRead(file, 20, 5);
    }

    [Fact]
    public void AutoCompactShrinksAtClose()
    {
        string file = FilledStorage(10);
        long before = new FileInfo(file).Length;
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            // With AutoCompact set, disposing the storage after deleting 5 of the 10 files
            // compacts it without a Compact call.
            storage.AutoCompact = 10;
            for (int i = 1; i < 10; i += 2)
                storage.DeleteFile(@"\d\f" + i);
        }
        Assert.True(new FileInfo(file).Length < before * 2 / 3);
        AssertKeptFilesRead(file, 10, 2);
    }

    [Fact]
    public void FixedSizeStorageNeverGrows()
    {
        string file = PathOf("fixed.st");
        // Makes a 1 MiB storage with 512-byte pages and the logo "fixed"; the host file has its
        // full size from the start.
        SolFSStorage.FormatFixedSize(file, 1 << 20, 512, "fixed", 0);
        Assert.Equal(1 << 20, new FileInfo(file).Length);
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            Assert.True(storage.FixedSize);
            Assert.Equal("fixed", storage.Logo);
            Assert.Equal(1 << 20, storage.TotalSize);
            using (var stream = new SolFSStream(storage, @"\big"))
            {
                // The writes run out of room inside the fixed size and give -48.
                Assert.Equal(-48, ErrorOf(() => { for (int i = 0; i < 6; i++) stream.Write(Pattern, 0, Pattern.Length); }));
                stream.SetLength(0);
            }
            storage.DeleteFile(@"\big");
            // Compact does not shrink a fixed-size storage and returns false, and the host file
            // stays at 1 << 20.
            Assert.False(storage.Compact());
        }
        Assert.Equal(1 << 20, new FileInfo(file).Length);
    }

    [Fact]
    public void CheckAndRepairClearsADamagedEntry()
    {
        string file = PathOf("r.st");
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        {
            storage.AutoCompact = 0;
            foreach (var name in new[] { "keep1", "damaged", "keep2" })
                using (var stream = new SolFSStream(storage, @"\" + name))
                    stream.Write(Pattern, 0, 3000);
        }
        byte[] bytes = File.ReadAllBytes(file);
        // File names are stored as UTF-16; the offset is taken 20 bytes before the name, and
        // 999999 is then written 4 bytes after that offset.
        int entry = bytes.AsSpan().IndexOf(Encoding.Unicode.GetBytes("damaged")) - 20;
        BitConverter.GetBytes(999999).CopyTo(bytes, entry + 4);
        File.WriteAllBytes(file, bytes);

        var storage2 = new SolFSStorage { FileName = file };
        var progress = new List<uint>();
        storage2.OnProgress = (SolFSStorage s, uint operation, uint done, uint total, sbyte canStop, ref bool stop) => progress.Add(done);
        // The storage is set up only by FileName and never opened; checking with argument 1 gives
        // -55 and reports progress more than twice, in rising order.
        Assert.Equal(-55, ErrorOf(() => storage2.CheckAndRepair(1)));
        Assert.True(progress.Count > 2);
        Assert.Equal(progress.OrderBy(done => done), progress);
        storage2.OnProgress = (SolFSStorage s, uint operation, uint done, uint total, sbyte canStop, ref bool stop) => stop = true;
        // A handler that sets stop ends the check with -54.
        Assert.Equal(-54, ErrorOf(() => storage2.CheckAndRepair(0)));
        storage2.OnProgress = null;
        // Without a handler, both runs complete without an error.
        storage2.CheckAndRepair(0);
        storage2.CheckAndRepair(1);

        storage2.Open(StorageOpenMode.somOpenExisting);
        Assert.False(storage2.FileExists(@"\damaged"));
        using (var stream = OpenExisting(storage2, @"\keep2"))
            Assert.Equal(Pattern.Take(3000), ReadAll(stream));
        long freed = storage2.FreeSpace;
        storage2.DeleteFile(@"\keep1");
        storage2.DeleteFile(@"\keep2");
        // Each 3000-byte file freed 8 pages of 512 bytes: 2 × 8 × 512 = 8192 bytes for the two.
        Assert.Equal(freed + 2 * 8 * 512, storage2.FreeSpace);
        // With every file gone, all but 4 pages of 512 bytes are free.
        Assert.Equal(storage2.TotalSize - 4 * 512, storage2.FreeSpace);
        storage2.Dispose();
    }
}
