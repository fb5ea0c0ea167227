/*
 * Explicit layouts pin each engine record to fixed byte offsets and a fixed total Size, so moving
 * or resizing a field changes what every pointer reader sees. Records nest in place:
 * ObjectHolderStruct and StorageHeaderStruct each embed a 64-byte DirectoryEntryStruct,
 * TransactionStruct embeds two 12-byte ListStructs, and AnyPageHeaderStruct wraps
 * BasePageHeaderStruct. Bytes between named offsets stay unnamed but count toward each Size. Some
 * int fields carry 32-bit addresses; TListSetCount, for one, reads ListStruct.Items as an int
 * pointer. StorageSearchStruct is the only public, sequential record here.
 */
using System.Runtime.InteropServices;

// The engine's in-memory structures, at the byte offsets that the existing
// *( ( int * )x + n ) code reads; see ../shared/DESIGN.md.

[StructLayout( LayoutKind.Explicit, Size = 600 )]
internal struct StorageStruct
{
    [FieldOffset( 0 )] public sbyte Active;
    [FieldOffset( 1 )] public sbyte ReadOnly;
    [FieldOffset( 2 )] public sbyte FixedSize;
    [FieldOffset( 3 )] public sbyte UseTransactions;
    [FieldOffset( 4 )] public sbyte UseAccessTime;
    [FieldOffset( 5 )] public sbyte Swapped;
    /// <summary>
    /// Separator is 16 bits wide and fills bytes 6 and 7; bytes 10 and 11 stay unnamed, so
    /// AutoCompact starts on 12.
    /// </summary>
    [FieldOffset( 6 )] public ushort Separator;
    [FieldOffset( 8 )] public sbyte CaseSensitive;
    [FieldOffset( 9 )] public sbyte UseCallbacks;
    [FieldOffset( 12 )] public uint AutoCompact;
    [FieldOffset( 16 )] public uint PageSize;
    [FieldOffset( 20 )] public uint PagePayload;
    [FieldOffset( 24 )] public uint WordPageType;
    [FieldOffset( 28 )] public uint PageCount;
    [FieldOffset( 32 )] public int File;
    [FieldOffset( 36 )] public int Log;
    [FieldOffset( 40 )] public uint UserData;
    [FieldOffset( 44 )] public uint HandlerFlags;
    [FieldOffset( 48 )] public int FileName;
    [FieldOffset( 52 )] public int LogName;
    [FieldOffset( 56 )] public sbyte BorrowNames;
    /// <summary>
    /// Bytes 57 to 71 and, after Handlers, 96 to 247 are among the unnamed stretches that still
    /// belong to the 600-byte record.
    /// </summary>
    [FieldOffset( 72 )] public int Transaction;
    [FieldOffset( 76 )] public int Header;
    [FieldOffset( 80 )] public int Pages;
    [FieldOffset( 84 )] public int ObjectsLock;
    [FieldOffset( 88 )] public int Objects;
    [FieldOffset( 92 )] public int Handlers;
    [FieldOffset( 248 )] public int ObjectCache;
    [FieldOffset( 444 )] public int PageCacheLock;
    [FieldOffset( 496 )] public int PageCache;
    [FieldOffset( 528 )] public int PageCacheLimit;
    [FieldOffset( 532 )] public int LoadedPages;
    /// <summary>
    /// Lock at 536 ends at 539, leaving 60 more bytes up to the Size of 600.
    /// </summary>
    [FieldOffset( 536 )] public int Lock;
}

/// <summary>
/// Flags is 16 bits at 28, so bytes 30 and 31 only pad the record out to 32.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 32 )]
internal struct PageHolderStruct
{
    [FieldOffset( 0 )] public int Storage;
    [FieldOffset( 4 )] public uint PageIndex;
    [FieldOffset( 8 )] public int Data;
    [FieldOffset( 12 )] public int RefCount;
    [FieldOffset( 16 )] public int Next;
    [FieldOffset( 20 )] public int Prev;
    [FieldOffset( 24 )] public int Transaction;
    [FieldOffset( 28 )] public ushort Flags;
}

/// <summary>
/// Offset 52 is unnamed and lies between Transaction at 48 and OpenHandlers at 56.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 64 )]
internal struct StorageObjectStruct
{
    [FieldOffset( 0 )] public int Storage;
    [FieldOffset( 4 )] public int Flags;
    [FieldOffset( 8 )] public int Next;
    [FieldOffset( 12 )] public int Prev;
    [FieldOffset( 16 )] public int Holder;
    [FieldOffset( 20 )] public int Parent;
    [FieldOffset( 24 )] public uint ObjectPage;
    [FieldOffset( 28 )] public uint EntryIndex;
    [FieldOffset( 32 )] public uint ObjectId;
    [FieldOffset( 36 )] public int Lock;
    [FieldOffset( 40 )] public int RefCount;
    [FieldOffset( 44 )] public int Depth;
    [FieldOffset( 48 )] public int Transaction;
    [FieldOffset( 56 )] public int OpenHandlers;
    [FieldOffset( 60 )] public int ShareDeny;
}

/// <summary>
/// Bytes 16 to 19 are unnamed; Entry is a whole 64-byte DirectoryEntryStruct at 24 that ends at 87,
/// so the last 8 of the 96 bytes are unnamed.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 96 )]
internal struct ObjectHolderStruct
{
    [FieldOffset( 0 )] public int Storage;
    [FieldOffset( 4 )] public uint ParentId;
    [FieldOffset( 8 )] public uint EntryIndex;
    [FieldOffset( 12 )] public uint EntryPage;
    [FieldOffset( 20 )] public int Object;
    [FieldOffset( 24 )] public DirectoryEntryStruct Entry;
}

/// <summary>
/// As 12-byte ListStructs, Pages covers bytes 8 to 19 and Objects covers 20 to 31, so Flags at 32
/// ends exactly at the Size of 36.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 36 )]
internal struct TransactionStruct
{
    [FieldOffset( 0 )] public int Storage;
    [FieldOffset( 4 )] public uint Kind;
    [FieldOffset( 8 )] public ListStruct Pages;
    [FieldOffset( 20 )] public ListStruct Objects;
    [FieldOffset( 32 )] public int Flags;
}

/// <summary>
/// TListSetCount reads Items as an int pointer and grows it through TListSetCapacity only when the
/// new count exceeds Capacity.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 12 )]
internal struct ListStruct
{
    [FieldOffset( 0 )] public int Items;
    [FieldOffset( 4 )] public int Count;
    [FieldOffset( 8 )] public int Capacity;
}

/// <summary>
/// Key takes the first 8 bytes, and Flags at 32 ends at 35, leaving 4 unnamed bytes of the 40.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 40 )]
internal struct DataClusterStruct
{
    [FieldOffset( 0 )] public ulong Key;
    [FieldOffset( 8 )] public int Handler;
    [FieldOffset( 12 )] public int Data;
    [FieldOffset( 16 )] public uint Size;
    [FieldOffset( 20 )] public uint Capacity;
    [FieldOffset( 24 )] public uint CompressedSize;
    [FieldOffset( 28 )] public int RefCount;
    [FieldOffset( 32 )] public int Flags;
}

/// <summary>
/// Position is 64-bit at 8, the four sbyte access and share flags pack into bytes 16 to 19, and
/// bytes 56 to 63 are unnamed.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 64 )]
internal struct StorageFileHandlerStruct
{
    [FieldOffset( 0 )] public int Storage;
    [FieldOffset( 4 )] public int Object;
    [FieldOffset( 8 )] public ulong Position;
    [FieldOffset( 16 )] public sbyte Read;
    [FieldOffset( 17 )] public sbyte Write;
    [FieldOffset( 18 )] public sbyte ShareDenyRead;
    [FieldOffset( 19 )] public sbyte ShareDenyWrite;
    [FieldOffset( 20 )] public uint Encryption;
    [FieldOffset( 24 )] public int Key;
    [FieldOffset( 28 )] public uint Compression;
    [FieldOffset( 32 )] public uint Level;
    [FieldOffset( 36 )] public uint PagesPerCluster;
    [FieldOffset( 40 )] public int Clusters;
    [FieldOffset( 44 )] public int RootData;
    // The last data page reached and its place in the chain, so sequential access does not
    // walk the chain from its start each time.
    [FieldOffset( 48 )] public uint CursorSequence;
    [FieldOffset( 52 )] public uint CursorPage;
}

/// <summary>
/// Flags at 20 ends at 23, so 4 unnamed bytes fill out the 28.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 28 )]
internal struct StorageEnumeratorStruct
{
    [FieldOffset( 0 )] public int Storage;
    [FieldOffset( 4 )] public int Mask;
    [FieldOffset( 8 )] public int Directory;
    [FieldOffset( 12 )] public uint EntryIndex;
    [FieldOffset( 16 )] public uint Attributes;
    [FieldOffset( 20 )] public uint Flags;
}

/// <summary>
/// Only the first 16-bit unit of Name is declared; bytes 20 to 63, which is 44 bytes or 22 units,
/// lie inside the record.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 64 )]
internal struct DirectoryEntryStruct
{
    [FieldOffset( 0 )] public uint ObjectId;
    [FieldOffset( 4 )] public uint ObjectPage;
    [FieldOffset( 8 )] public uint Attributes;
    [FieldOffset( 12 )] public uint NameLength;
    [FieldOffset( 16 )] public uint NamePage;
    [FieldOffset( 20 )] public ushort Name;
}

// Page 0 of the storage file.
[StructLayout( LayoutKind.Explicit, Size = 236 )]
internal struct StorageHeaderStruct
{
    /// <summary>
    /// Type at 0 and PageIndex at 4 sit where BasePageHeaderStruct has them. Logo's first unit is
    /// at 14, with 130 bytes (65 units) before PageSize at 144.
    /// </summary>
    [FieldOffset( 0 )] public ushort Type;
    [FieldOffset( 4 )] public uint PageIndex;
    [FieldOffset( 8 )] public uint Version;
    [FieldOffset( 12 )] public ushort LogoLength;
    [FieldOffset( 14 )] public ushort Logo;
    [FieldOffset( 144 )] public uint PageSize;
    [FieldOffset( 148 )] public uint PageCount;
    [FieldOffset( 152 )] public uint FirstFree;
    [FieldOffset( 156 )] public uint FreeCount;
    [FieldOffset( 160 )] public ushort Flags;
    [FieldOffset( 164 )] public uint NextObjectId;
    [FieldOffset( 168 )] public uint RootDataSize;
    /// <summary>
    /// Root's 64 bytes run from 172 to 235, ending at the Size of 236.
    /// </summary>
    [FieldOffset( 172 )] public DirectoryEntryStruct Root;
}

[StructLayout( LayoutKind.Explicit, Size = 32 )]
internal struct BasePageHeaderStruct
{
    [FieldOffset( 0 )] public ushort Type;
    [FieldOffset( 4 )] public uint PageIndex;
    [FieldOffset( 8 )] public uint Next;
    [FieldOffset( 12 )] public uint Owner;
    [FieldOffset( 16 )] public uint Holder;
    [FieldOffset( 20 )] public uint ObjectId;
    [FieldOffset( 24 )] public uint Sequence;
    /// <summary>
    /// UsedBytes is 16 bits wide, so it holds at most 65535.
    /// </summary>
    [FieldOffset( 28 )] public ushort UsedBytes;
}

[StructLayout( LayoutKind.Explicit, Size = 36 )]
internal struct AnyPageHeaderStruct
{
    [FieldOffset( 0 )] public BasePageHeaderStruct Header;
    [FieldOffset( 32 )] public int CheckFlags;
}

/// <summary>
/// Sequential layout with default alignment puts the four ints at 0 to 15, the doubles at 16, 24
/// and 32, and FileSize at 40, for 48 bytes in all.
/// </summary>
[StructLayout( LayoutKind.Sequential )]
public struct StorageSearchStruct
{
    public int SearchHandle;
    public int FullName;
    public int FileName;
    public int Attributes;
    public double Creation;
    public double Modification;
    public double LastAccess;
    public long FileSize;
}

// Named only by the zlib internals and TStorageFreeChange, which nothing calls.
internal struct z_stream_s { }
internal struct internal_state { }
internal struct inflate_state { }
internal struct ct_data_s { }
internal struct StorageChangeStruct { }
