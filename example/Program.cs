using System;
using System.IO;
using SolFS;

// Creates a storage in a temporary folder and reopens it.
string folder = Path.Combine(Path.GetTempPath(), "solfs-example");
Directory.CreateDirectory(folder);
string fileName = Path.Combine(folder, "example.st");

using (var storage = new SolFSStorage(fileName, true, 4096, false, false, '\\', "example"))
{
	Console.WriteLine($"Created {storage.FileName}: page size {storage.PageSize}, logo '{storage.Logo}'");
}
