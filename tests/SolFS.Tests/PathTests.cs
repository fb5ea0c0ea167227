/*
 * Checks the path helpers with the default backslash separator and then with '/', including what
 * they return when no separator is found.
 */
using SolFS;
using Xunit;

public class PathTests
{
    [Fact]
    public void PathHelpersSplitWithDefaultAndOtherSeparator()
    {
        using var storage = new SolFSStorage();
        Assert.Equal(2, storage.LastPathSeparator(@"\a\b.txt"));
        Assert.Equal(-1, storage.LastPathSeparator("b.txt"));
        Assert.Equal(@"a\", storage.AddLastPathSeparator("a"));
        Assert.Equal(@"a\", storage.AddLastPathSeparator(@"a\"));
        Assert.Equal(@"\", storage.AddLastPathSeparator(null));
        Assert.Equal(@"\a", storage.ExtractFileDir(@"\a\b.txt"));
        Assert.Equal("", storage.ExtractFileDir(@"\b.txt"));
        Assert.Equal(@"\a\", storage.ExtractFilePath(@"\a\b.txt"));
        Assert.Equal("b.txt", storage.ExtractFileName(@"\a\b.txt"));
        // A name without any separator gives an empty file name, not the name itself.
        Assert.Equal("", storage.ExtractFileName("b.txt"));

        storage.PathSeparator = '/';
        Assert.Equal("/a/", storage.AddLastPathSeparator("/a"));
        Assert.Equal("/a", storage.ExtractFileDir("/a/b.txt"));
        Assert.Equal("/a/", storage.ExtractFilePath("/a/b.txt"));
        Assert.Equal("b.txt", storage.ExtractFileName("/a/b.txt"));
        // After the switch to '/', backslashes are ordinary characters, so no separator is found
        // and the file name is empty.
        Assert.Equal("", storage.ExtractFileName(@"\a\b.txt"));
    }
}
