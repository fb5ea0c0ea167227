/*
 * Checks directory-tree operations against their expected results and error codes. These cover
 * creating and forced creation, deleting, name length and case rules, moving, attributes, times
 * and tags, links, and wildcard search. Most tests write through one storage, then dispose it and
 * reopen with Reopen, so the results are read from the host file rather than from the session that
 * wrote them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolFS;
using Xunit;

public class DirectoryTests : TempFolder
{
    /// <summary>
    /// Opens an existing storage through properties; CaseSensitive decides how the name lookups of
    /// the reopened storage compare.
    /// </summary>
    SolFSStorage Reopen(string file, bool caseSensitive = true)
    {
        var storage = new SolFSStorage { FileName = file, CaseSensitive = caseSensitive };
        storage.Open(StorageOpenMode.somOpenExisting);
        return storage;
    }

    [Fact]
    public void DirectoriesOneByOneAndForcedExistAfterReopen()
    {
        string file = PathOf("d.st");
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        {
            storage.CreateDirectory(@"\a");
            storage.CreateDirectory(@"\a\b");
            storage.ForceCreateDirectories(@"\x\y\z");
            // An existing name gives -44, and a missing parent gives -43, whereas
            // ForceCreateDirectories builds every missing level of \x\y\z.
            Assert.Equal(-44, ErrorOf(() => storage.CreateDirectory(@"\a\b")));
            Assert.Equal(-43, ErrorOf(() => storage.CreateDirectory(@"\none\c")));
        }
        using (var storage = Reopen(file))
        {
            Assert.True(storage.FileExists(@"\a\b"));
            Assert.True(storage.FileExists(@"\x\y\z"));
            Assert.False(storage.FileExists(@"\x\z"));
            // The mask 63 keeps only the low six attribute bits, and among those only the
            // directory flag may be set.
            Assert.Equal(SolFSFileAttribute.attrDirectory, storage.GetFileAttributes(@"\x\y") & 63);
        }
    }

    [Fact]
    public void DeletingFollowsTheRules()
    {
        using var storage = new SolFSStorage(PathOf("d.st"), true, 512, false, false, '\\', "");
        storage.ForceCreateDirectories(@"\a\b");
        using (var stream = CreateNew(storage, @"\a\f"))
        {
            // While the stream on \a\f is open, deleting the file gives -10 and deleting its
            // parent gives -45.
            Assert.Equal(-10, ErrorOf(() => storage.DeleteFile(@"\a\f")));
            Assert.Equal(-45, ErrorOf(() => storage.DeleteDirectory(@"\a")));
        }
        storage.DeleteFile(@"\a\f");
        // Order matters: \a can go only after \a\f and \a\b are gone.
        storage.DeleteDirectory(@"\a\b");
        storage.DeleteDirectory(@"\a");
        Assert.False(storage.FileExists(@"\a"));
        // Once removed, the name gives -42.
        Assert.Equal(-42, ErrorOf(() => storage.DeleteFile(@"\a")));
    }

    [Fact]
    public void LongNamesAndCaseRules()
    {
        // longName is a 40-character name with a capital X last, behind the separator.
        string file = PathOf("d.st"), longName = @"\" + new string('n', 39) + "X";
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        {
            storage.CreateDirectory(longName);
            storage.CreateDirectory(@"\Mixed");
            // A 241-character name is refused with -46, while the 40-character name above is
            // accepted.
            Assert.Equal(-46, ErrorOf(() => storage.CreateDirectory(@"\" + new string('n', 241))));
        }
        using (var storage = Reopen(file))
        {
            Assert.True(storage.FileExists(longName));
            // The default Reopen is case sensitive, so the lowercased name and \MIXED are not
            // found.
            Assert.False(storage.FileExists(longName.ToLowerInvariant()));
            Assert.False(storage.FileExists(@"\MIXED"));
        }
        using (var storage = Reopen(file, false))
        {
            Assert.True(storage.FileExists(longName.ToLowerInvariant()));
            Assert.True(storage.FileExists(@"\MIXED"));
            // Without case sensitivity, \mixed collides with \Mixed and gives -44.
            Assert.Equal(-44, ErrorOf(() => storage.CreateDirectory(@"\mixed")));
        }
    }

    [Fact]
    public void MovedFileIsFoundOnlyInItsNewDirectory()
    {
        using var storage = new SolFSStorage(PathOf("d.st"), true, 512, false, false, '/', "");
        storage.ForceCreateDirectories("/one/two");
        storage.CreateDirectory("/other");
        CreateNew(storage, "/one/f").Dispose();
        // Moves and renames in one step, into another directory and with a 30-character name.
        storage.MoveFile("/one/f", "/other/" + new string('g', 30));
        Assert.False(storage.FileExists("/one/f"));
        Assert.True(storage.FileExists("/other/" + new string('g', 30)));
        // Moving onto an existing directory gives -44.
        Assert.Equal(-44, ErrorOf(() => storage.MoveFile("/other/" + new string('g', 30), "/one/two")));
        // Moving a directory into its own subtree gives -24.
        Assert.Equal(-24, ErrorOf(() => storage.MoveFile("/one", "/one/two/three")));
        storage.MoveFile("/one", "/other/renamed");
        // Moving a directory carries its children along.
        Assert.True(storage.FileExists("/other/renamed/two"));
    }

    [Fact]
    public void AttributesTimesAndTagsReadBackAfterReopen()
    {
        string file = PathOf("d.st");
        // The reopened times are compared for exact equality, so values with whole seconds must
        // survive storing unchanged.
        var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Local);
        byte[] small = { 9 }, large = Enumerable.Range(0, 33).Select(i => (byte)i).ToArray();
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        {
            CreateNew(storage, @"\f").Dispose();
            // Asks for the directory flag on a plain file; the reopened value shows that the flag
            // is replaced by attrFile while the 0x100 bit is kept.
            storage.SetFileAttributes(@"\f", 0x100 | SolFSFileAttribute.attrDirectory);
            storage.SetFileCreationTime(@"\f", time);
            storage.SetFileModificationTime(@"\f", time.AddDays(1));
            storage.SetFileLastAccessTime(@"\f", time.AddDays(2));
            storage.SetFileTag(@"\f", 1, small, 1);
            storage.SetFileTag(@"\f", 2, new byte[100], 100);
            storage.SetFileTag(@"\f", 3, large, 33);
            storage.DeleteFileTag(@"\f", 2);
            // A 500-byte tag is refused with -50, while 1, 100 and 33 bytes fit.
            Assert.Equal(-50, ErrorOf(() => storage.SetFileTag(@"\f", 4, new byte[500], 500)));
        }
        using (var storage = Reopen(file))
        {
            Assert.Equal(0x100 | SolFSFileAttribute.attrFile, storage.GetFileAttributes(@"\f"));
            Assert.Equal(time, storage.GetFileCreationTime(@"\f"));
            Assert.Equal(time.AddDays(1), storage.GetFileModificationTime(@"\f"));
            Assert.Equal(time.AddDays(2), storage.GetFileLastAccessTime(@"\f"));
            Assert.Equal(small, storage.GetFileTag(@"\f", 1));
            Assert.Equal(large, storage.GetFileTag(@"\f", 3));
            // The deleted tag 2 gives -49 on reading and on a second delete, while tags 1 and 3
            // survive.
            Assert.Equal(-49, ErrorOf(() => storage.GetFileTag(@"\f", 2)));
            Assert.Equal(-49, ErrorOf(() => storage.DeleteFileTag(@"\f", 2)));
        }
    }

    [Fact]
    public void LinkReturnsItsDestination()
    {
        using var storage = new SolFSStorage(PathOf("d.st"), true, 512, false, false, '\\', "");
        storage.CreateDirectory(@"\target");
        storage.CreateLink(@"\link", @"\target");
        Assert.Equal(@"\target", storage.GetLinkDestination(@"\link"));
        Assert.Equal(SolFSFileAttribute.attrSymLink, storage.GetFileAttributes(@"\link") & SolFSFileAttribute.attrSymLink);
        // Asking a plain directory for a link destination gives -51.
        Assert.Equal(-51, ErrorOf(() => storage.GetLinkDestination(@"\target")));
    }

    [Fact]
    public void SearchListsExactlyTheMatchingEntries()
    {
        using var storage = new SolFSStorage(PathOf("d.st"), true, 512, false, false, '\\', "");
        storage.ForceCreateDirectories(@"\top\dir1");
        storage.CreateDirectory(@"\top\dir2");
        storage.CreateDirectory(@"\top\other");
        using (var stream = CreateNew(storage, @"\top\dir3"))
            stream.Write(new byte[7], 0, 7);
        for (int i = 0; i < 20; i++)
            storage.CreateDirectory(@"\top\many" + i);
        var found = new List<string>();
        var search = new StorageSearch();
        // StorageSearchFile gives the first match and StorageNextFile each further one; both
        // return false once the matches are used up.
        for (bool more = storage.StorageSearchFile(ref search, @"\top\dir*", SolFSFileAttribute.attrDirectory); more; more = storage.StorageNextFile(ref search))
            found.Add(search.FullName);
        // Only dir1 and dir2 match both the pattern and attrDirectory: dir3 is a file and other
        // does not match.
        Assert.Equal(new[] { @"\top\dir1", @"\top\dir2" }, found);
        // A search that ran to its end leaves SearchHandle at 0.
        Assert.Equal(0, search.SearchHandle);
        Assert.True(storage.StorageSearchFile(ref search, @"\top\dir?", SolFSFileAttribute.attrFile));
        // The ? matches one character, and attrFile keeps only dir3; its 7 written bytes show up
        // as FileSize.
        Assert.Equal(("dir3", 7L), (search.FileName, search.FileSize));
        Assert.False(storage.StorageNextFile(ref search));
        Assert.True(storage.StorageSearchFile(ref search, @"\top\many*", SolFSFileAttribute.attrAnyFile));
        // A search stopped early among the 20 many entries is closed by hand, which also resets
        // SearchHandle to 0.
        storage.StorageSearchClose(ref search);
        Assert.Equal(0, search.SearchHandle);
        Assert.False(storage.StorageSearchFile(ref search, @"\top\none*", SolFSFileAttribute.attrAnyFile));
    }
}
