using System;
using System.Runtime.InteropServices;

namespace SolFS
{
	/// <summary>
	/// Structure that represents the <see cref="SolFSStorage.StorageSearchFile">StorageSearchFile</see> and
	/// <see cref="SolFSStorage.StorageNextFile">StorageNextFile</see> methods result.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	unsafe public struct StorageSearch
	{

		/// <summary>
		/// Native pointer to the full name string, kept so the same pointer can be copied back into
		/// the native search record on the next call.
		/// </summary>
		private unsafe ushort *FullNameHolder;
		private unsafe ushort *FileNameHolder;
		//	For internal use only (used by the storage to find the next file in the search). Do not change it.
		public int SearchHandle;
		//	The name of the file found (including the whole path from the storage root. Starts with '\'
		public string FullName;
		//	The name of the file found (excluding the path)
		public string FileName;
		//	Attributes of the file found. See <see cref="SolFSFileAttribute">SolFSFileAttribute</see> for more details.
		public uint Attributes;
		//	File creation time
		public DateTime Creation;
		//	File modification time
		public DateTime Modification;
		//	Last access to the file contents, if UseAccessTime is true
		public DateTime LastAccess;
		//	File size
		public long FileSize;

		/// <summary>
		/// Resets a search record before its first use; a zero SearchHandle and null name pointers
		/// mark a search that has not started.
		/// </summary>
		public unsafe static void Init(ref StorageSearch value)
		{
			value.SearchHandle = 0;
			value.FullNameHolder = null;
			value.FileNameHolder = null;
			value.FullName = null;
			value.FileName = null;
		}

		/// <summary>
		/// Copies a managed search record into the native layout. Dates go out as OLE Automation
		/// doubles, and the name fields receive the retained native pointers, not the managed
		/// strings.
		/// </summary>
		public unsafe static void StorageSearch2TStorageSearch(StorageSearch source,
				StorageSearchStruct *dest)
		{
			dest->SearchHandle = source.SearchHandle;
			dest->Attributes = (int) source.Attributes;
			dest->Creation = source.Creation.ToOADate();
			dest->Modification = source.Modification.ToOADate();
			dest->LastAccess = source.LastAccess.ToOADate();
			// Pointers are narrowed to int here, so this layout holds only 32-bit addresses.
			dest->FileName = (int) source.FileNameHolder;
			dest->FullName = (int) source.FullNameHolder;
			dest->FileSize = source.FileSize;
		}

		/// <summary>
		/// Copies a native search result into the managed record. Names are read as null-terminated
		/// UTF-16 strings, and their raw pointers are kept for the next
		/// StorageSearch2TStorageSearch call.
		/// </summary>
		public unsafe static void TStorageSearch2StorageSearch(StorageSearchStruct *source,
				ref StorageSearch dest)
		{
			dest.SearchHandle = source->SearchHandle;
			dest.Attributes = (uint)source->Attributes;
			// FromOADate throws ArgumentException for doubles outside the OLE Automation date
			// range.
			dest.Creation = DateTime.FromOADate(source->Creation);
			dest.Modification = DateTime.FromOADate(source->Modification);
			dest.LastAccess = DateTime.FromOADate(source->LastAccess);
			dest.FileName = new string((char *) source->FileName);
			dest.FullName = new string((char *) source->FullName);
			dest.FileSize = source->FileSize;
			dest.FileNameHolder = (ushort *) source->FileName;
			dest.FullNameHolder = (ushort *) source->FullName;
		}

	}

	/// <summary>
	/// This struct holds the file attribute constants
	/// </summary>
	public struct SolFSFileAttribute
	{
		/// <summary>
		/// Files have this attribute. If this attribute IS NOT present, the item is a directory
		/// </summary>
		public const int attrFile = 1;
		/// <summary>
		/// Directories have this attribute. If this attribute is present, item is not a file
		/// </summary>
		public const int attrDirectory = 2;
		/// <summary>
		/// Files and directories can have this attribute. Represents an atomic read/write data area (e.g.: Data stream)
		/// </summary>
		public const int attrDataTree = 4;
		/// <summary>
		/// Items (file or directory) that are compressed.
		/// </summary>
		public const int attrCompressed = 8;
		/// <summary>
		/// Files and directories can have this attribute. It indicates that this item is encrypted.
		/// </summary>
		public const int attrEncrypted = 16;
		public const int attrSymLink = 32;
		/// <summary>
		/// Use these telling that you want to work for every file, no matter of its attributes
		/// </summary>
		public const int attrAnyFile = ~0;
	}

}
