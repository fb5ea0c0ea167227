/*
 * Checks that files stored with AES or custom encryption, zlib or custom compression, or both,
 * keep no readable plain text in the host file and still read back byte for byte. Each test builds
 * a storage file at PathOf and writes through SolFSStream. It then closes the storage, searches
 * the raw host bytes with Holds, and reopens to read and to check error codes. Custom methods run
 * through handler delegates, which WithCustomEncryption and the compression test set on the
 * storage before Open. Expected failures are compared as the numeric codes ErrorOf returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolFS;
using Xunit;

public class CryptTests : TempFolder
{
    /// <summary>
    /// The 18-byte phrase is repeated 200 times, giving 3600 bytes; its first 32 bytes serve as the
    /// probe for leaked plain text.
    /// </summary>
    static readonly byte[] Secret = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("SECRET-PLAIN-DATA ", 200)));
    /// <summary>
    /// Each line is 35 bytes, so 30000 lines make 1,050,000 bytes, which Take cuts to exactly 1
    /// &lt;&lt; 20 = 1,048,576.
    /// </summary>
    static readonly byte[] Repetitive = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("repetitive line of text 0123456789\n", 30000))).Take(1 << 20).ToArray();

    /// <summary>
    /// Searches the whole host file for the byte run, so a hit means those bytes were stored as
    /// they are.
    /// </summary>
    static bool Holds(string file, byte[] part) => File.ReadAllBytes(file).AsSpan().IndexOf(part) >= 0;

    /// <summary>
    /// Builds an unopened storage whose ecCustom256 handlers are simple XORs, so the test can
    /// predict what the host file holds.
    /// </summary>
    static SolFSStorage WithCustomEncryption(string file)
    {
        var storage = new SolFSStorage { FileName = file };
        // The hash is the first 32 input bytes XORed with 0x5A, written into the first 32 bytes of
        // output.
        storage.OnHashCalculate = (SolFSStorage s, byte[] input, byte[] output, ref int result) => { for (int i = 0; i < 32; i++) output[i] = (byte)(input[i] ^ 0x5A); };
        // Recomputes the XOR over the whole input and compares element by element, so it agrees
        // with OnHashCalculate only when input and hash both hold 32 bytes.
        storage.OnHashValidate = (SolFSStorage s, byte[] input, byte[] hash, ref bool valid, ref int result) => valid = hash.SequenceEqual(input.Select(b => (byte)(b ^ 0x5A)));
        // XORs every byte with 0x33 in place, ignoring key, id and page, so every page is
        // scrambled the same way.
        storage.OnDataEncrypt = (SolFSStorage s, byte[] key, byte[] data, uint id, uint page, ref int result) => { for (int i = 0; i < data.Length; i++) data[i] ^= 0x33; };
        // XOR with the same byte undoes itself, so one handler serves for both directions.
        storage.OnDataDecrypt = storage.OnDataEncrypt;
        return storage;
    }

    [Theory]
    [InlineData(SolFSEncryption.ecAES256_SHA256)]
    [InlineData(SolFSEncryption.ecAES256_HMAC256)]
    [InlineData(SolFSEncryption.ecCustom256)]
    public void EncryptedDataNeedsItsPassword(SolFSEncryption encryption)
    {
        string file = PathOf("e.st");
        var storage = encryption == SolFSEncryption.ecCustom256 ? WithCustomEncryption(file) : new SolFSStorage { FileName = file };
        storage.Open(StorageOpenMode.somCreateAlways);
        using (var stream = CreateNew(storage, @"\e", "pw", encryption))
            stream.Write(Secret, 0, Secret.Length);
        storage.Close();
        // Whatever the method, the first 32 plain bytes must not appear anywhere in the host file.
        Assert.False(Holds(file, Secret.Take(32).ToArray()));
        if (encryption == SolFSEncryption.ecCustom256)
            Assert.True(Holds(file, Secret.Take(32).Select(b => (byte)(b ^ 0x33)).ToArray()));
        storage.Open(StorageOpenMode.somOpenExisting);
        using (var stream = OpenExisting(storage, @"\e", "pw"))
            Assert.Equal(Secret, ReadAll(stream));
        // A wrong password makes opening fail with -47, while CheckFilePassword reports the same
        // case as false instead.
        Assert.Equal(-47, ErrorOf(() => OpenExisting(storage, @"\e", "wrong")));
        Assert.True(storage.CheckFilePassword(@"\e", "pw"));
        Assert.False(storage.CheckFilePassword(@"\e", "wrong"));
        Assert.Equal(encryption, storage.GetFileEncryption(@"\e"));
        Assert.Equal(SolFSFileAttribute.attrEncrypted, storage.GetFileAttributes(@"\e") & SolFSFileAttribute.attrEncrypted);
        storage.Dispose();
    }

    [Fact]
    public void CustomMethodsNeedTheirHandlers()
    {
        string file = PathOf("e.st");
        using (var storage = WithCustomEncryption(file))
        {
            storage.Open(StorageOpenMode.somCreateAlways);
            CreateNew(storage, @"\e", "pw", SolFSEncryption.ecCustom256).Dispose();
        }
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            // This storage was opened without handlers, so opening a custom-encrypted file,
            // creating one, or writing with crCustom each give -53.
            Assert.Equal(-53, ErrorOf(() => OpenExisting(storage, @"\e", "pw")));
            Assert.Equal(-53, ErrorOf(() => CreateNew(storage, @"\n", "pw", SolFSEncryption.ecCustom256)));
            // ErrorOf wraps both the stream constructor and the Write, so -53 may come from
            // either.
            Assert.Equal(-53, ErrorOf(() => new SolFSStream(storage, @"\c", true, true, true, false, false, null, SolFSEncryption.ecNoEncryption, 0, SolFSCompression.crCustom, 0, 1).Write(Secret, 0, 10)));
        }
    }

    [Fact]
    public void SetFileEncryptionMovesAFileToAesAndBack()
    {
        using var storage = new SolFSStorage(PathOf("e.st"), true, 512, false, false, '\\', "");
        using (var stream = CreateNew(storage, @"\m"))
            stream.Write(Secret, 0, Secret.Length);
        // The third argument is the current password and the fourth the new one; null stands for
        // the unencrypted state.
        storage.SetFileEncryption(@"\m", SolFSEncryption.ecAES256_SHA256, null, "new");
        Assert.Equal(SolFSEncryption.ecAES256_SHA256, storage.GetFileEncryption(@"\m"));
        // Once encrypted, opening without a password gives -47.
        Assert.Equal(-47, ErrorOf(() => OpenExisting(storage, @"\m")));
        using (var stream = OpenExisting(storage, @"\m", "new"))
            Assert.Equal(Secret, ReadAll(stream));
        // Going back to no encryption needs the current password; "wrong" gives -47 and leaves the
        // file encrypted.
        Assert.Equal(-47, ErrorOf(() => storage.SetFileEncryption(@"\m", SolFSEncryption.ecNoEncryption, "wrong", null)));
        storage.SetFileEncryption(@"\m", SolFSEncryption.ecNoEncryption, "new", null);
        Assert.Equal(0, storage.GetFileAttributes(@"\m") & SolFSFileAttribute.attrEncrypted);
        using (var stream = OpenExisting(storage, @"\m"))
            Assert.Equal(Secret, ReadAll(stream));
    }

    [Fact]
    public void ZLibClustersShrinkTheStorageAndStayWritable()
    {
        string plain = PathOf("plain.st"), packed = PathOf("packed.st");
        using (var storage = new SolFSStorage(plain, true, 4096, false, false, '\\', ""))
        using (var stream = new SolFSStream(storage, @"\r"))
            stream.Write(Repetitive, 0, Repetitive.Length);
        using (var storage = new SolFSStorage(packed, true, 4096, false, false, '\\', ""))
        using (var stream = new SolFSStream(storage, @"\r", true, true, true, false, false, null, SolFSEncryption.ecNoEncryption, 0, SolFSCompression.crZLib, 6, 4))
            WriteUneven(stream, Repetitive);
        // The zlib copy, with level 6 and 4 pages per cluster, must be under a third of the plain
        // copy's host size.
        Assert.True(new FileInfo(packed).Length * 3 < new FileInfo(plain).Length);
        // Cloned so that patching the expected bytes leaves the static Repetitive untouched for
        // other tests.
        byte[] expected = (byte[])Repetitive.Clone();
        using (var storage = new SolFSStorage(packed, false, false, '\\'))
        using (var stream = new SolFSStream(storage, @"\r"))
        {
            int level = 0, pagesPerCluster = 0;
            Assert.Equal(SolFSCompression.crZLib, storage.GetFileCompression(@"\r", ref level, ref pagesPerCluster));
            Assert.Equal((6, 4), (level, pagesPerCluster));
            Assert.Equal(SolFSFileAttribute.attrCompressed, storage.GetFileAttributes(@"\r") & SolFSFileAttribute.attrCompressed);
            Assert.Equal(expected, ReadAll(stream));
            stream.Position = 500000;
            // Overwrites 40000 bytes in the middle of compressed data, so the storage must rewrite
            // clusters that already hold packed data.
            stream.Write(Pattern, 0, 40000);
            Array.Copy(Pattern, 0, expected, 500000, 40000);
            stream.SetLength(700001);
            // Cutting to 700001 and then growing to 800000 must read back as zeros over the gap:
            // 800000 − 700001 = 99999 zero bytes.
            stream.SetLength(800000);
            stream.Position = 0;
            Assert.Equal(expected.Take(700001).Concat(new byte[99999]), ReadAll(stream));
        }
    }

    [Fact]
    public void CustomCompressionHandlersMakeWhatTheStorageHolds()
    {
        string file = PathOf("c.st");
        int compressed = 0, decompressed = 0;
        var storage = new SolFSStorage { FileName = file };
        // Keeps every even-indexed byte XORed with 0xA5, so size ends at ceil(length / 2); level
        // and output size are ignored.
        storage.OnDataCompress = (SolFSStorage s, byte[] input, byte[] output, ref int size, uint level, ref int result) =>
        {
            compressed++;
            for (size = 0; 2 * size < input.Length; size++)
                output[size] = (byte)(input[2 * size] ^ 0xA5);
        };
        // Doubles every input byte, so size is twice the input length; this restores data only
        // where bytes come in equal pairs.
        storage.OnDataDecompress = (SolFSStorage s, byte[] input, byte[] output, ref int size, ref int result) =>
        {
            decompressed++;
            for (int i = 0; i < input.Length; i++)
                output[2 * i] = output[2 * i + 1] = (byte)(input[i] ^ 0xA5);
            size = 2 * input.Length;
        };
        storage.Open(StorageOpenMode.somCreateAlways);
        // i / 2 makes each value appear twice in a row: i = 0 and 1 give 7, i = 398 and 399 give
        // 206, and i = 400 starts again at 7.
        byte[] pairs = Enumerable.Range(0, 10000).Select(i => (byte)(i / 2 % 200 + 7)).ToArray();
        using (var stream = new SolFSStream(storage, @"\c", true, true, true, false, false, null, SolFSEncryption.ecNoEncryption, 0, SolFSCompression.crCustom, 0, 2))
            stream.Write(pairs, 0, pairs.Length);
        storage.Close();
        // The compressed form of one 400-byte period is 7 to 206 XORed with 0xA5, and these 200
        // bytes must lie in the host file.
        Assert.True(Holds(file, Enumerable.Range(0, 200).Select(i => (byte)((i + 7) ^ 0xA5)).ToArray()));
        storage.Open(StorageOpenMode.somOpenExisting);
        using (var stream = OpenExisting(storage, @"\c"))
            Assert.Equal(pairs, ReadAll(stream));
        Assert.True(compressed > 0 && decompressed > 0);
        storage.Dispose();
    }

    [Fact]
    public void CompressionAndEncryptionTogether()
    {
        string file = PathOf("ce.st");
        using (var storage = new SolFSStorage(file, true, 512, false, false, '\\', ""))
        {
            using (var stream = new SolFSStream(storage, @"\ce", true, true, true, false, false, "pw", SolFSEncryption.ecAES256_SHA256, 0, SolFSCompression.crDefault, 0, 2))
                WriteUneven(stream, Repetitive.Take(100000).ToArray());
        }
        // With crDefault compression and AES together, not even the first 40 plain bytes may
        // appear in the host file.
        Assert.False(Holds(file, Repetitive.Take(40).ToArray()));
        using (var storage = new SolFSStorage(file, false, false, '\\'))
        {
            using (var stream = OpenExisting(storage, @"\ce", "pw"))
                Assert.Equal(Repetitive.Take(100000), ReadAll(stream));
            // The last argument is the file's password, which the call takes to rewrite the
            // encrypted data uncompressed; reading must still give the same 100000 bytes.
            storage.SetFileCompression(@"\ce", SolFSCompression.crNoCompression, 0, 1, "pw");
            using (var stream = OpenExisting(storage, @"\ce", "pw"))
                Assert.Equal(Repetitive.Take(100000), ReadAll(stream));
        }
    }
}
