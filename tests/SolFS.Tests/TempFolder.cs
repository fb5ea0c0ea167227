/*
 * Gives each test its own temporary folder, created in the constructor and deleted with its
 * contents by Dispose, which xUnit calls after each test. It also holds the shared data and
 * helpers: a fixed byte Pattern, stream-opening shortcuts, and chunked write and full read
 * routines.
 */
using System;
using System.IO;
using System.Linq;
using SolFS;
using Xunit;

/// <summary>
/// A temporary folder for a test's storages, and the helpers the tests share.
/// </summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps storage files from separate tests apart.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "solfs-tests-" + Guid.NewGuid().ToString("N"));

    protected TempFolder() => Directory.CreateDirectory(Folder);

    public void Dispose() => Directory.Delete(Folder, true);

    protected string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// 204800 bytes; the i/251 term breaks the 256-byte period of i*7, so byte 0 is 0 but byte 256
    /// is 1.
    /// </summary>
    protected static readonly byte[] Pattern = Enumerable.Range(0, 200 * 1024).Select(i => (byte)(i * 7 + i / 251)).ToArray();

    /// <summary>
    /// Fails the test unless the action throws ESolFSError, and returns its code.
    /// </summary>
    protected static int ErrorOf(Action action) => Assert.Throws<ESolFSError>(action).ErrorCode;

    /// <summary>
    /// OpenExisting and CreateNew differ only in the third argument.
    /// </summary>
    protected static SolFSStream OpenExisting(SolFSStorage storage, string name, string password = null) =>
        new SolFSStream(storage, name, false, true, true, false, false, password, SolFSEncryption.ecNoEncryption, 0);

    protected static SolFSStream CreateNew(SolFSStorage storage, string name, string password = null, SolFSEncryption encryption = SolFSEncryption.ecNoEncryption) =>
        new SolFSStream(storage, name, true, true, true, false, false, password, encryption, 0);

    protected static void WriteUneven(Stream stream, byte[] data)
    {
        // A fixed seed repeats the same chunk sizes, 1 to 4999 bytes, on every run.
        var random = new Random(1);
        for (int at = 0; at < data.Length; )
        {
            int count = Math.Min(random.Next(1, 5000), data.Length - at);
            stream.Write(data, at, count);
            at += count;
        }
    }

    /// <summary>
    /// Reads from the current position, not from the start, so callers set Position first.
    /// </summary>
    protected static byte[] ReadAll(Stream stream)
    {
        var all = new MemoryStream();
        var buffer = new byte[3333];
        for (int count; (count = stream.Read(buffer, 0, buffer.Length)) > 0; )
            all.Write(buffer, 0, count);
        return all.ToArray();
    }
}
