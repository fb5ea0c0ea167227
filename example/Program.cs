/*
 * Creates a storage file in the temp folder with one directory and a text file written through
 * SolFSStream. It then reopens the file, prints its name, page size and logo, lists the directory
 * with a StorageSearch loop and reads the text back. The first storage is disposed before the
 * second one opens the same file.
 */
using System;
using System.IO;
using System.Text;
using SolFS;

// Creates a storage with a directory and a file written through SolFSStream, lists the
// directory and reads the file back.
string folder = Path.Combine(Path.GetTempPath(), "solfs-example");
Directory.CreateDirectory(folder);
string fileName = Path.Combine(folder, "example.st");

using (var storage = new SolFSStorage(fileName, true, 4096, false, false, '\\', "example"))
{
	storage.CreateDirectory(@"\docs");
	using (var stream = new SolFSStream(storage, @"\docs\hello.txt", true, true, true, false, false, null, SolFSEncryption.ecNoEncryption, 0))
	{
		byte[] text = Encoding.UTF8.GetBytes("Hello from inside the storage.");
		stream.Write(text, 0, text.Length);
	}
}

using (var storage = new SolFSStorage(fileName, false, false, '\\'))
{
	Console.WriteLine($"Opened {storage.FileName}: page size {storage.PageSize}, logo '{storage.Logo}'");
	var search = new StorageSearch();
	// StorageSearchFile starts the search and fills search with the first match. StorageNextFile
	// advances that same search, and the loop ends on the first false.
	for (bool found = storage.StorageSearchFile(ref search, @"\docs\*", SolFSFileAttribute.attrAnyFile); found; found = storage.StorageNextFile(ref search))
		Console.WriteLine($"  {search.FullName}  {search.FileSize} bytes");
	using (var stream = new SolFSStream(storage, @"\docs\hello.txt", false, true, false, false, false, null, SolFSEncryption.ecNoEncryption, 0))
	{
		// The buffer is sized from the stream's Length, and only the read count of bytes is
		// decoded.
		byte[] text = new byte[stream.Length];
		int read = stream.Read(text, 0, text.Length);
		Console.WriteLine($"Read {read} bytes: {Encoding.UTF8.GetString(text, 0, read)}");
	}
}
