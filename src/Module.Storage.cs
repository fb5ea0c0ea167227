/*
 * Keeps a storage file of fixed-size pages and an optional journal file, with every file access
 * routed either through Windows file calls or through per-storage callbacks. Pages are read into
 * reference-counted holders kept in a list sorted by page index; holders nobody references sit in
 * a doubly linked cache ring that is trimmed from its Prev end once the loaded count passes a
 * limit. A storage has at most one transaction at a time: a page fetched with it is pinned until
 * the transaction ends, and a header change only sets a flag. Commit can journal the old images,
 * then writes the pages and the header, flushes, and either deletes the journal or restores the
 * file from it; rollback reads the held pages again. Creating and opening set the header copy,
 * page size and cache limit before any page is touched, and closing flushes handlers, may compact,
 * then frees every holder.
 */
using System;

// The storage core: the storage and journal files, the page layer with its cache,
// transactions and the journal, and creating, opening and closing a storage.
internal partial class Module
{
    /// <summary>
    /// The type value of the header page; opening also compares it against its byte-swapped form to
    /// detect a storage written in the other byte order.
    /// </summary>
    const ushort HeaderPageType = 22350;
    /// <summary>
    /// JournalMagic starts a journal's head and JournalDone starts its tail; recovery replays a
    /// journal only when both are present and the tail's record count equals the head's.
    /// </summary>
    const uint JournalMagic = 0x4C4E4A53u, JournalDone = 0x454E4F44u;
    /// <summary>
    /// Replaced by each successful StorageSetRegistrationKey call; a rejected key leaves the
    /// previous bytes in place.
    /// </summary>
    static byte[] registrationKey;

    /// <summary>
    /// Header points to a buffer of page size plus 4 bytes, and the page-0 image starts 4 bytes in;
    /// reads and writes of page 0 use this address, so the whole image fits after the 4-byte
    /// prefix.
    /// </summary>
    unsafe static StorageHeaderStruct *TStorageHeader( StorageStruct *storage )
    {
        return ( StorageHeaderStruct * )( storage->Header + 4 );
    }

    /// <summary>
    /// Returns null without clearing anything when malloc fails, so callers have to test the
    /// pointer before using it.
    /// </summary>
    unsafe static void *StoreAllocZero( uint size )
    {
        void *block = malloc( size );
        if ( block != null )
        {
            new Span<byte>( block, ( int )size ).Clear();
        }
        return block;
    }

    /// <summary>
    /// Grows a full list to 8 slots when its capacity is below 4, otherwise doubles it (8 becomes
    /// 16), and returns the resize error unchanged; index must lie between 0 and Count, with Count
    /// meaning append.
    /// </summary>
    unsafe static int TListInsert( ListStruct *list, int index, void *item )
    {
        if ( list->Count == list->Capacity )
        {
            int result = TListSetCapacity( list, list->Capacity < 4 ? 8 : list->Capacity * 2 );
            if ( result != 0 )
            {
                return result;
            }
        }
        int *items = ( int * )list->Items;
        // memmove handles the overlap of shifting the 4-byte slots from index upward by one; when
        // index equals Count the move is zero bytes.
        memmove( items + index + 1, items + index, ( uint )( list->Count - index ) * 4u );
        items[index] = ( int )item;
        list->Count++;
        return 0;
    }

    // Binary search of a sorted list; *index is where the key is or would go.
    unsafe static sbyte TListFind( ListStruct *list, void *key, delegate*<void *, void *, int> compare, int *index )
    {
        // compare gets the list item first, and a negative result means the item sorts before the
        // key. Example with items 3, 7, 9 and key 8: middle 1 gives 7 < 8 so low becomes 2; middle
        // 2 gives 9 > 8 so high becomes 1; the loop ends and *index is 2, the insertion point that
        // keeps the list sorted.
        int low = 0, high = list->Count - 1;
        while ( low <= high )
        {
            int middle = ( low + high ) >> 1;
            int order = compare( ( void * )( ( int * )list->Items )[middle], key );
            if ( order == 0 )
            {
                *index = middle;
                return 1;
            }
            if ( order < 0 )
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }
        *index = low;
        return 0;
    }

    /// <summary>
    /// The list arrives as an integer address; setting the capacity to 0 first releases the item
    /// array, then the ListStruct block itself is freed.
    /// </summary>
    unsafe static void TListFree( int list )
    {
        TListSetCapacity( ( ListStruct * )list, 0 );
        free( ( void * )list );
    }

    /// <summary>
    /// Allocates a zeroed 600-byte storage with the backslash as separator, case sensitivity on and
    /// WordPageType 65535, three empty 12-byte lists and three locks. Returns null when the first
    /// allocation fails.
    /// </summary>
    unsafe public static StorageStruct *TStorageCreate()
    {
        StorageStruct *storage = ( StorageStruct * )StoreAllocZero( 600u );
        if ( storage != null )
        {
            storage->Separator = 92;
            storage->CaseSensitive = 1;
            storage->WordPageType = 65535u;
            storage->Pages = ( int )StoreAllocZero( 12u );
            storage->Objects = ( int )StoreAllocZero( 12u );
            storage->Handlers = ( int )StoreAllocZero( 12u );
            StoreCreateCriticalSection( &storage->ObjectsLock );
            StoreCreateCriticalSection( &storage->PageCacheLock );
            StoreCreateCriticalSection( &storage->Lock );
            StorageObjectStruct *objectCache = ( StorageObjectStruct * )&storage->ObjectCache;
            // An empty ring is a sentinel whose Next and Prev point to itself;
            // TStoragePageDataLoaded detects an empty page cache by Prev equalling the sentinel.
            objectCache->Next = objectCache->Prev = ( int )objectCache;
            PageHolderStruct *pageCache = ( PageHolderStruct * )&storage->PageCache;
            pageCache->Next = pageCache->Prev = ( int )pageCache;
        }
        return storage;
    }

    /// <summary>
    /// An active storage is closed first because closing still needs the header, the lists and the
    /// locks freed below; the locks go last, just before the storage block.
    /// </summary>
    unsafe public static void TStorageDestroy( StorageStruct *storage )
    {
        if ( storage->Active != 0 )
        {
            TStorageClose( storage );
        }
        // When BorrowNames is set the two name buffers are not owned by the storage and are left
        // alone.
        if ( storage->BorrowNames == 0 )
        {
            free( ( void * )storage->FileName );
            free( ( void * )storage->LogName );
        }
        free( ( void * )storage->Header );
        TListFree( storage->Pages );
        TListFree( storage->Objects );
        TListFree( storage->Handlers );
        StoreFreeCriticalSection( &storage->ObjectsLock );
        StoreFreeCriticalSection( &storage->PageCacheLock );
        StoreFreeCriticalSection( &storage->Lock );
        free( storage );
    }

    // The storage and journal files go through the Windows calls, or through the storage's file
    // callbacks when it has them. disposition is CreateFileA's: 1 create new, 2 create always,
    // 3 open existing.
    unsafe static int TStorageFileOpen( StorageStruct *storage, ushort *fileName, sbyte journal, uint disposition, int *file )
    {
        // With callbacks, any disposition other than 3 goes to the create callback, whose flag is
        // 1 for "create always" (2) and 0 for "create new" (1).
        if ( storage->UseCallbacks != 0 )
        {
            if ( disposition != 3u )
            {
                return FileCreateCallback( storage->UserData, fileName, file, ( sbyte )( disposition == 2u ? 1 : 0 ), journal );
            }
            // The open callback may change the read-only flag it is handed; only the answer for
            // the storage file is stored, so opening a journal never switches the storage's mode.
            sbyte readOnly = storage->ReadOnly;
            int result = FileOpenCallback( storage->UserData, fileName, file, &readOnly, journal );
            if ( journal == 0 )
            {
                storage->ReadOnly = readOnly;
            }
            return result;
        }
        sbyte *name = StoreAnsiName( fileName );
        // Read-only opens ask for GENERIC_READ and share reading and writing (3); writable opens
        // ask for GENERIC_READ|GENERIC_WRITE and share reading only (1); 128 is
        // FILE_ATTRIBUTE_NORMAL.
        void *handle = CreateFileA( name, storage->ReadOnly != 0 ? 0x80000000u : 0xC0000000u, storage->ReadOnly != 0 ? 3u : 1u, null, disposition, 128u, null );
        free( name );
        // INVALID_HANDLE_VALUE; the Windows error code is returned as a positive result, apart
        // from the engine's own negative codes.
        if ( handle == ( void * )-1 )
        {
            return ( int )GetLastError();
        }
        *file = ( int )handle;
        return 0;
    }

    /// <summary>
    /// Two calls to WideCharToMultiByte with code page 65001 (UTF-8): the first, with length -1,
    /// returns the size including the terminator, the second converts. The caller frees the result.
    /// </summary>
    unsafe static sbyte *StoreAnsiName( ushort *fileName )
    {
        int length = WideCharToMultiByte( 65001u, 0u, fileName, -1, null, 0, null, null );
        sbyte *name = ( sbyte * )malloc( ( uint )length );
        WideCharToMultiByte( 65001u, 0u, fileName, -1, name, length, null, null );
        return name;
    }

    // Reads (short reads give zeros) or writes count bytes at offset.
    unsafe static int TStorageFileIO( StorageStruct *storage, int file, ulong offset, void *buffer, uint count, sbyte write )
    {
        // The callback path seeks from the start (origin 0) and then reads or writes; the
        // zero-filling of short reads happens only on the Windows path below.
        if ( storage->UseCallbacks != 0 )
        {
            int result = FileSeekCallback( storage->UserData, file, ( long )offset, 0 );
            if ( result == 0 )
            {
                result = write != 0 ? FileWriteCallback( storage->UserData, file, buffer, count ) : FileReadCallback( storage->UserData, file, buffer, count );
            }
            return result;
        }
        // The 64-bit offset is split into its low 32 bits, passed directly, and the high part in
        // high. SetFilePointer returns 0xFFFFFFFF both for an error and for a valid low part, so
        // only GetLastError tells them apart.
        int high = ( int )( offset >> 32 );
        uint done = 0u;
        if ( SetFilePointer( ( void * )file, ( int )offset, &high, 0u ) == uint.MaxValue && GetLastError() != 0u )
        {
            return ( int )GetLastError();
        }
        if ( ( write != 0 ? WriteFile( ( void * )file, buffer, count, &done, null ) : ReadFile( ( void * )file, buffer, count, &done, null ) ) == 0 )
        {
            return ( int )GetLastError();
        }
        // After a read that stops at the end of the file, done is below count and the rest of the
        // buffer is zeroed; this is how pages past the end read as zeros.
        new Span<byte>( ( byte * )buffer + done, ( int )( count - done ) ).Clear();
        return 0;
    }

    /// <summary>
    /// Moves the pointer to size and calls SetEndOfFile, which truncates or extends the file to
    /// exactly that length; recovery uses this to restore the old length.
    /// </summary>
    unsafe static int TStorageFileSetSize( StorageStruct *storage, int file, ulong size )
    {
        if ( storage->UseCallbacks != 0 )
        {
            return FileSetSizeCallback( storage->UserData, file, size );
        }
        int high = ( int )( size >> 32 );
        if ( ( SetFilePointer( ( void * )file, ( int )size, &high, 0u ) == uint.MaxValue && GetLastError() != 0u ) || SetEndOfFile( ( void * )file ) == 0 )
        {
            return ( int )GetLastError();
        }
        return 0;
    }

    unsafe static int TStorageFileFlush( StorageStruct *storage, int file )
    {
        return storage->UseCallbacks != 0 ? FileFlushCallback( storage->UserData, file ) : StoreFlushFile( file );
    }

    unsafe static int TStorageFileClose( StorageStruct *storage, int *file )
    {
        return storage->UseCallbacks != 0 ? FileCloseCallback( storage->UserData, file ) : StoreCloseFile( file );
    }

    unsafe static int TStorageFileDelete( StorageStruct *storage, ushort *fileName, sbyte journal )
    {
        if ( storage->UseCallbacks != 0 )
        {
            return FileDeleteCallback( storage->UserData, fileName );
        }
        sbyte *name = StoreAnsiName( fileName );
        int result = DeleteFileA( name ) != 0 ? 0 : ( int )GetLastError();
        free( name );
        return result;
    }

    // Pages as the file holds them: byte-swapped storages are swapped after each read and before
    // each write.
    unsafe static int TStorageReadPage( StorageStruct *storage, uint index, byte *data )
    {
        // The offset is computed in 64 bits, so page 3 at 4096 bytes is offset 12288 and large
        // indexes do not wrap. Byte swapping runs only after a successful read.
        int result = TStorageFileIO( storage, storage->File, ( ulong )index * storage->PageSize, data, storage->PageSize, 0 );
        if ( result == 0 && storage->Swapped != 0 )
        {
            TStorageSwapData( storage, ( BasePageHeaderStruct * )data, 1 );
        }
        return result;
    }

    unsafe static int TStorageWritePageData( StorageStruct *storage, uint index, byte *data )
    {
        byte *copy = data;
        if ( storage->Swapped != 0 )
        {
            // The swap is done on a temporary copy so the cached holder keeps its native byte
            // order; the copy is freed once written.
            copy = ( byte * )malloc( storage->PageSize );
            memmove( copy, data, storage->PageSize );
            TStorageSwapData( storage, ( BasePageHeaderStruct * )copy, 0 );
        }
        int result = TStorageFileIO( storage, storage->File, ( ulong )index * storage->PageSize, copy, storage->PageSize, 1 );
        if ( copy != data )
        {
            free( copy );
        }
        return result;
    }

    // Returns the holder of a page with one more reference, loading the page when it is not
    // loaded yet (pages past the end of the file load as zeros).
    unsafe static int TStorageLoadPage( StorageStruct *storage, uint index, PageHolderStruct **holder )
    {
        // key carries only the page index being searched for.
        int result = 0, at;
        PageHolderStruct key;
        PageHolderStruct *found = null;
        ListStruct *pages = ( ListStruct * )storage->Pages;
        key.PageIndex = index;
        // The lock covers both the lookup and the load, so two threads cannot add holders for the
        // same page.
        StoreEnterCriticalSection( storage->PageCacheLock );
        if ( TListFind( pages, &key, &TPagesListCompareItems, &at ) != 0 )
        {
            found = ( PageHolderStruct * )( ( int * )pages->Items )[at];
            // Flag 128 marks a holder linked into the cache ring; it is unlinked and the flag
            // cleared before a reference is taken, so eviction can no longer choose it.
            if ( ( found->Flags & 128 ) != 0 )
            {
                ( ( PageHolderStruct * )found->Prev )->Next = found->Next;
                ( ( PageHolderStruct * )found->Next )->Prev = found->Prev;
                found->Flags = ( ushort )( found->Flags & ~128 );
            }
            found->RefCount++;
        }
        else
        {
            // The holder and its data start zeroed, so a page at or past PageCount needs no read
            // and loads as zeros.
            found = ( PageHolderStruct * )StoreAllocZero( 32u );
            found->Data = ( int )StoreAllocZero( storage->PageSize );
            found->Storage = ( int )storage;
            found->PageIndex = index;
            found->RefCount = 1;
            // storage->PageCount is the count from the last open or commit, not the header's
            // pending count, so pages appended in the current transaction are never read from the
            // file.
            if ( index < storage->PageCount )
            {
                result = TStorageReadPage( storage, index, ( byte * )found->Data );
            }
            if ( result == 0 )
            {
                // at comes from the failed TListFind, which keeps the list sorted. The page is
                // counted after insertion; it is not in the cache ring, so the eviction this
                // triggers cannot pick it.
                TListInsert( pages, at, found );
                TStoragePageDataLoaded( storage );
            }
            else
            {
                // On a failed read the new holder is freed, and *holder must then be ignored by
                // the caller.
                free( ( void * )found->Data );
                free( found );
            }
        }
        StoreLeaveCriticalSection( storage->PageCacheLock );
        *holder = found;
        return result;
    }

    // An unused holder goes to the cache, or is freed when the cache is full.
    unsafe static void TStorageReleasePage( PageHolderStruct *holder )
    {
        // LoadedPages counts every loaded holder, in use or cached; when it already exceeds the
        // limit, the last release frees the holder instead of caching it. Example: with a limit of
        // 1024 and 1025 pages loaded, the holder is freed.
        StorageStruct *storage = ( StorageStruct * )holder->Storage;
        StoreEnterCriticalSection( storage->PageCacheLock );
        if ( --holder->RefCount == 0 )
        {
            if ( storage->LoadedPages > storage->PageCacheLimit )
            {
                TStorageFreePageHolder( storage, holder );
            }
            else
            {
                TStorageAddPageToCache( storage, holder );
            }
        }
        StoreLeaveCriticalSection( storage->PageCacheLock );
    }

    /// <summary>
    /// The holder is not unlinked from the cache ring here, so the caller must already have taken
    /// it out of the ring or know it is not in it.
    /// </summary>
    unsafe static void TStorageFreePageHolder( StorageStruct *storage, PageHolderStruct *holder )
    {
        int at;
        ListStruct *pages = ( ListStruct * )storage->Pages;
        if ( TListFind( pages, holder, &TPagesListCompareItems, &at ) != 0 )
        {
            TListDelete( pages, at );
        }
        free( ( void * )holder->Data );
        free( holder );
        InterlockedDecrement( &storage->LoadedPages );
    }

    // Counts a loaded page and frees the least recently used cached pages past the limit. Cached
    // pages are clean: a written page stays held by its transaction until it is committed.
    unsafe public static int TStoragePageDataLoaded( StorageStruct *storage )
    {
        StoreEnterCriticalSection( storage->PageCacheLock );
        InterlockedIncrement( &storage->LoadedPages );
        PageHolderStruct *cache = ( PageHolderStruct * )&storage->PageCache;
        // Each pass unlinks the ring's Prev end and frees it; the loop stops when the count is at
        // or below the limit or the ring is empty, so with every page in use the count can stay
        // above the limit.
        while ( storage->LoadedPages > storage->PageCacheLimit && cache->Prev != ( int )cache )
        {
            PageHolderStruct *last = ( PageHolderStruct * )cache->Prev;
            // The freed holder's Prev becomes the new Prev end of the ring, and its Next is
            // pointed back at the sentinel.
            cache->Prev = last->Prev;
            ( ( PageHolderStruct * )last->Prev )->Next = ( int )cache;
            TStorageFreePageHolder( storage, last );
        }
        StoreLeaveCriticalSection( storage->PageCacheLock );
        return 0;
    }

    // Loads a page for reading, or, with a transaction, for writing: the page is listed in the
    // transaction (which holds it until the end) and marked written.
    unsafe static int TStorageGetPage( StorageStruct *storage, TransactionStruct *transaction, uint index, PageHolderStruct **holder )
    {
        // The first time a transaction asks for a page, TStorageWritePage runs, the page is
        // appended to the transaction's list and gets a second reference that TStorageUnholdPage
        // drops at the end, so it stays loaded even after the caller releases its own. A page held
        // by another transaction gives -10. On any error the caller's reference is released here,
        // so the caller must not release it again.
        int result = TStorageLoadPage( storage, index, holder );
        if ( result == 0 && transaction != null )
        {
            PageHolderStruct *page = *holder;
            if ( page->Transaction == 0 )
            {
                result = TStorageWritePage( storage, page, transaction );
                if ( result == 0 )
                {
                    result = TListInsert( &transaction->Pages, transaction->Pages.Count, page );
                    page->Transaction = ( int )transaction;
                    InterlockedIncrement( &page->RefCount );
                }
            }
            else if ( page->Transaction != ( int )transaction )
            {
                result = -10;
            }
            if ( result != 0 )
            {
                TStorageReleasePage( page );
            }
        }
        return result;
    }

    unsafe static int TStorageHeaderChanged( StorageStruct *storage, TransactionStruct *transaction )
    {
        // -17 on a read-only storage; otherwise flag 1 makes commit write page 0 and rollback read
        // it back.
        if ( storage->ReadOnly != 0 )
        {
            return -17;
        }
        transaction->Flags |= 1;
        return 0;
    }

    // Points the reference at (page, offset) at value; page 0 is the header.
    unsafe static int TStorageSetReference( StorageStruct *storage, TransactionStruct *transaction, uint page, uint offset, uint value )
    {
        // offset is a byte offset into the page image, and for page 0 into the in-memory header,
        // which only changes in memory until commit. TStorageTruncateChain passes 8 with value 0
        // to cut a chain after a page.
        PageHolderStruct *holder = null;
        if ( page == 0u )
        {
            int changed = TStorageHeaderChanged( storage, transaction );
            if ( changed == 0 )
            {
                *( uint * )( ( byte * )TStorageHeader( storage ) + offset ) = value;
            }
            return changed;
        }
        int result = TStorageGetPage( storage, transaction, page, &holder );
        if ( result == 0 )
        {
            // In a data page's payload the reference is a cluster table's, in the storage's order.
            *( uint * )( ( byte * )holder->Data + offset ) = ( ( BasePageHeaderStruct * )holder->Data )->Type == 34 && offset >= 32u ? TStorageOrder( storage, value ) : value;
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Takes a page from the free list, or adds one at the end (-48 for a fixed-size storage),
    // and gives it a fresh header.
    unsafe static int TStorageAllocPage( StorageStruct *storage, TransactionStruct *transaction, ushort type, uint owner, uint objectId, uint sequence, PageHolderStruct **holder )
    {
        // FirstFree is read before anything changes. With an empty free list a page is appended:
        // PageCount 5 gives index 5 and PageCount 6. A fixed-size storage refuses with -48.
        StorageHeaderStruct *header = TStorageHeader( storage );
        uint index = header->FirstFree;
        int result = TStorageHeaderChanged( storage, transaction );
        if ( result == 0 && index == 0u )
        {
            if ( storage->FixedSize != 0 )
            {
                result = -48;
            }
            else
            {
                index = header->PageCount++;
            }
        }
        if ( result == 0 )
        {
            result = TStorageGetPage( storage, transaction, index, holder );
        }
        if ( result == 0 )
        {
            BasePageHeaderStruct *page = ( BasePageHeaderStruct * )( *holder )->Data;
            // The free list is popped only after loading, because the next free index is stored in
            // the reused page's Next field; an appended page's index never equals FirstFree, so
            // the test tells the two cases apart.
            if ( header->FirstFree == index )
            {
                header->FirstFree = page->Next;
                header->FreeCount--;
            }
            // The whole page, including the old free-list link, is cleared before the new header
            // fields are set. The holder is returned with the caller's reference, which the caller
            // releases.
            new Span<byte>( page, ( int )storage->PageSize ).Clear();
            page->Type = type;
            page->PageIndex = index;
            page->Owner = owner;
            page->Holder = objectId;
            page->ObjectId = objectId;
            page->Sequence = sequence;
        }
        return result;
    }

    unsafe static int TStorageFreePage( StorageStruct *storage, TransactionStruct *transaction, uint index )
    {
        PageHolderStruct *holder = null;
        int result = TStorageHeaderChanged( storage, transaction );
        if ( result == 0 )
        {
            result = TStorageGetPage( storage, transaction, index, &holder );
        }
        if ( result == 0 )
        {
            StorageHeaderStruct *header = TStorageHeader( storage );
            BasePageHeaderStruct *page = ( BasePageHeaderStruct * )holder->Data;
            // The freed page keeps only its own index and the old list head, and becomes the new
            // head, so the next TStorageAllocPage reuses it first.
            new Span<byte>( page, ( int )storage->PageSize ).Clear();
            page->PageIndex = index;
            page->Next = header->FirstFree;
            header->FirstFree = index;
            header->FreeCount++;
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Frees the pages of the chain that starts at *first after its first keep pages.
    unsafe static int TStorageTruncateChain( StorageStruct *storage, TransactionStruct *transaction, uint *first, uint keep )
    {
        // The first loop walks up to keep pages without a transaction and only remembers the last
        // one kept; a chain no longer than keep is left unchanged. Example: chain 4, 9, 12 with
        // keep 1 keeps page 4, clears its link, then frees 9 and 12.
        uint page = *first, last = 0u, next;
        int result = 0;
        PageHolderStruct *holder = null;
        for ( uint i = 0u; result == 0 && page != 0u && i < keep; ++i )
        {
            result = TStorageLoadPage( storage, page, &holder );
            if ( result == 0 )
            {
                last = page;
                page = ( ( BasePageHeaderStruct * )holder->Data )->Next;
                TStorageReleasePage( holder );
            }
        }
        if ( result == 0 && page != 0u )
        {
            // With keep 0 nothing stays, so the head reference is set to 0 through first for the
            // caller to store; otherwise the last kept page's link is cleared inside the
            // transaction.
            if ( last == 0u )
            {
                *first = 0u;
            }
            else
            {
                result = TStorageSetReference( storage, transaction, last, 8u, 0u );
            }
        }
        while ( result == 0 && page != 0u )
        {
            result = TStorageLoadPage( storage, page, &holder );
            if ( result == 0 )
            {
                // The next index is read before TStorageFreePage, because that call zeroes the
                // page and overwrites Next with the free-list head.
                next = ( ( BasePageHeaderStruct * )holder->Data )->Next;
                TStorageReleasePage( holder );
                result = TStorageFreePage( storage, transaction, page );
                page = next;
            }
        }
        return result;
    }

    unsafe public static int TStorageStartTransaction( StorageStruct *storage, TransactionStruct **transaction, uint kind )
    {
        // Only one transaction per storage: a second start gives -10 until the first commits or
        // rolls back.
        if ( storage->Transaction != 0 )
        {
            return -10;
        }
        // A zeroed 36-byte block, so both lists start empty and no flag is set; -19 when the
        // allocation fails.
        TransactionStruct *created = ( TransactionStruct * )StoreAllocZero( 36u );
        if ( created == null )
        {
            return -19;
        }
        created->Storage = ( int )storage;
        created->Kind = kind;
        storage->Transaction = ( int )created;
        *( int * )transaction = ( int )created;
        return 0;
    }

    unsafe public static int TTransactionAddObject( TransactionStruct *transaction, StorageObjectStruct *storageObject )
    {
        // An object owned by another transaction gives -10; one already listed returns 0 without a
        // second entry, so each object appears once.
        if ( storageObject->Transaction != 0 && storageObject->Transaction != ( int )transaction )
        {
            return -10;
        }
        for ( int i = 0; i < transaction->Objects.Count; ++i )
        {
            if ( ( ( int * )transaction->Objects.Items )[i] == ( int )storageObject )
            {
                return 0;
            }
        }
        storageObject->Transaction = ( int )transaction;
        return TListInsert( &transaction->Objects, transaction->Objects.Count, storageObject );
    }

    // With UseTransactions the old images of the pages go to the journal first; a failed write
    // puts them back.
    unsafe public static int TStorageCommitTransaction( StorageStruct *storage, TransactionStruct *transaction )
    {
        int result = 0;
        // With no held page and an unchanged header there is nothing to write, and the transaction
        // just ends as kept.
        if ( transaction->Pages.Count > 0 || ( transaction->Flags & 1 ) != 0 )
        {
            sbyte journal = 0;
            if ( storage->UseTransactions != 0 && storage->LogName != 0 )
            {
                // A failed journal write leaves result nonzero, so no page is written and the
                // transaction ends without keep, as a rollback.
                result = TStorageWriteJournal( storage, transaction );
                journal = ( sbyte )( result == 0 ? 1 : 0 );
            }
            for ( int i = 0; result == 0 && i < transaction->Pages.Count; ++i )
            {
                PageHolderStruct *holder = ( PageHolderStruct * )( ( int * )transaction->Pages.Items )[i];
                result = TStorageWritePageData( storage, holder->PageIndex, ( byte * )holder->Data );
            }
            // The header is written after every other page, and the flush follows both.
            if ( result == 0 && ( transaction->Flags & 1 ) != 0 )
            {
                result = TStorageWritePageData( storage, 0u, ( byte * )TStorageHeader( storage ) );
            }
            if ( result == 0 )
            {
                result = TStorageFileFlush( storage, storage->File );
            }
            // When a write or the flush fails after a complete journal, the old images are put
            // back; the end without keep below then reads the pages from the restored file.
            if ( journal != 0 && result != 0 )
            {
                TStorageRecover( storage );
            }
            else if ( journal != 0 )
            {
                // On success the journal is deleted only after the transaction has ended as kept,
                // and the deletion's result becomes the commit's result.
                TStorageEndTransaction( storage, transaction, 1 );
                return TStorageFileDelete( storage, ( ushort * )storage->LogName, 1 );
            }
        }
        TStorageEndTransaction( storage, transaction, ( sbyte )( result == 0 ? 1 : 0 ) );
        return result;
    }

    unsafe public static void TStorageRollbackTransaction( StorageStruct *storage, TransactionStruct *transaction )
    {
        TStorageEndTransaction( storage, transaction, 0 );
    }

    // Releases what a transaction holds; without keep, its pages and the header are read again
    // from the file.
    unsafe static void TStorageEndTransaction( StorageStruct *storage, TransactionStruct *transaction, sbyte keep )
    {
        if ( keep != 0 )
        {
            // Taking PageCount from the header makes pages appended in this transaction loadable
            // by TStorageLoadPage from now on.
            storage->PageCount = TStorageHeader( storage )->PageCount;
        }
        else if ( ( transaction->Flags & 1 ) != 0 )
        {
            TStorageReadPage( storage, 0u, ( byte * )TStorageHeader( storage ) );
        }
        for ( int i = 0; i < transaction->Pages.Count; ++i )
        {
            PageHolderStruct *holder = ( PageHolderStruct * )( ( int * )transaction->Pages.Items )[i];
            if ( keep == 0 )
            {
                // The data is cleared first, so a page appended in this transaction, past the old
                // PageCount, ends up as zeros instead of keeping unsaved contents.
                new Span<byte>( ( void * )holder->Data, ( int )storage->PageSize ).Clear();
                if ( holder->PageIndex < storage->PageCount )
                {
                    TStorageReadPage( storage, holder->PageIndex, ( byte * )holder->Data );
                }
            }
            // Drops the transaction's reference; the caller's own reference was released when it
            // finished with the page.
            TStorageUnholdPage( holder );
        }
        for ( int i = 0; i < transaction->Objects.Count; ++i )
        {
            StorageObjectStruct *storageObject = ( StorageObjectStruct * )( ( int * )transaction->Objects.Items )[i];
            storageObject->Transaction = 0;
            // Each object's lock is entered here and the object is passed to
            // TStorageAddObjectToCache while it is held.
            StoreEnterCriticalSection( storageObject->Lock );
            TStorageAddObjectToCache( storage, storageObject );
        }
        // Only after both lists are emptied and the block freed is the storage's transaction slot
        // cleared, so a new transaction can start.
        TListSetCapacity( &transaction->Pages, 0 );
        TListSetCapacity( &transaction->Objects, 0 );
        free( transaction );
        storage->Transaction = 0;
    }

    // Takes a page out of its transaction (the caller removes it from the transaction's list).
    unsafe static void TStorageUnholdPage( PageHolderStruct *holder )
    {
        // Drops the extra reference TStorageGetPage took for the transaction; if it was the last
        // one, the holder is cached or freed.
        holder->Flags = ( ushort )( holder->Flags & ~66 );
        holder->Transaction = 0;
        TStorageReleasePage( holder );
    }

    unsafe static int TStorageFinish( StorageStruct *storage, TransactionStruct *transaction, int result )
    {
        // Commits on success and returns the commit's own result; on an error it rolls back and
        // keeps the original error.
        if ( result == 0 )
        {
            return TStorageCommitTransaction( storage, transaction );
        }
        TStorageRollbackTransaction( storage, transaction );
        return result;
    }

    // The journal: a head { magic, page size, page count, records }, then a record
    // { page index, old image } for each page of the file that the transaction writes, then a
    // tail { done, records } that marks it complete.
    unsafe static int TStorageWriteJournal( StorageStruct *storage, TransactionStruct *transaction )
    {
        int log = 0;
        uint pageSize = storage->PageSize;
        uint *head = stackalloc uint[4];
        // A record buffer holds the 4-byte page index followed by one page image; the journal is
        // created with disposition 2, so a leftover journal is overwritten.
        uint *record = ( uint * )malloc( pageSize + 4u );
        ulong offset = 16ul;
        head[0] = JournalMagic;
        head[1] = pageSize;
        head[2] = storage->PageCount;
        head[3] = 0u;
        int result = TStorageFileOpen( storage, ( ushort * )storage->LogName, 1, 2u, &log );
        if ( result != 0 )
        {
            free( record );
            return result;
        }
        // i = -1 stands for the header page 0, journaled only when the header changed. Pages at or
        // past PageCount did not exist before, so they are skipped; cutting the file back to its
        // old size removes them. Example with 4096-byte pages and two records: the head fills
        // bytes 0 to 15, the records start at 16 and 4116, and the tail at 8216.
        for ( int i = -1; result == 0 && i < transaction->Pages.Count; ++i )
        {
            uint index = i < 0 ? 0u : ( ( PageHolderStruct * )( ( int * )transaction->Pages.Items )[i] )->PageIndex;
            if ( ( i < 0 && ( transaction->Flags & 1 ) == 0 ) || index >= storage->PageCount )
            {
                continue;
            }
            *record = index;
            // The old image is read raw from the storage file, not from the holder that already
            // has the new data, and is not byte-swapped, so replay writes back exactly the old
            // bytes.
            result = TStorageFileIO( storage, storage->File, ( ulong )index * pageSize, record + 1, pageSize, 0 );
            if ( result == 0 )
            {
                result = TStorageFileIO( storage, log, offset, record, pageSize + 4u, 1 );
            }
            offset += pageSize + 4u;
            head[3]++;
        }
        if ( result == 0 )
        {
            // The head is written last, with the final record count, and the tail carries the same
            // count; both must match for recovery to replay.
            result = TStorageFileIO( storage, log, 0ul, head, 16u, 1 );
        }
        head[0] = JournalDone;
        head[1] = head[3];
        if ( result == 0 )
        {
            result = TStorageFileIO( storage, log, offset, head, 8u, 1 );
        }
        if ( result == 0 )
        {
            // The journal is flushed before any storage page is written. A close failure is
            // reported only when everything else succeeded.
            result = TStorageFileFlush( storage, log );
        }
        int closed = TStorageFileClose( storage, &log );
        free( record );
        return result != 0 ? result : closed;
    }

    // Copies the old images of a complete journal back into the storage file, cuts the file to
    // its old size and deletes the journal; an incomplete journal is only deleted.
    unsafe static int TStorageRecover( StorageStruct *storage )
    {
        int log = 0;
        uint *head = stackalloc uint[6];
        // A journal that cannot be opened means there is nothing to recover and gives 0.
        if ( TStorageFileOpen( storage, ( ushort * )storage->LogName, 1, 3u, &log ) != 0 )
        {
            return 0;
        }
        int result = TStorageFileIO( storage, log, 0ul, head, 16u, 0 );
        // The page size comes from the journal, since this runs during opening before the
        // storage's page size is known; it is range-checked before the tail offset is computed.
        uint pageSize = head[1], count = head[3];
        if ( result == 0 && head[0] == JournalMagic && pageSize >= 512u && pageSize <= 65536u )
        {
            // The tail offset is 16 + count × (page size + 4), matching where TStorageWriteJournal
            // put it; the two tail words land in head[4] and head[5].
            result = TStorageFileIO( storage, log, 16ul + ( ulong )count * ( pageSize + 4u ), head + 4, 8u, 0 );
        }
        if ( result == 0 && head[0] == JournalMagic && head[4] == JournalDone && head[5] == count )
        {
            uint *record = ( uint * )malloc( pageSize + 4u );
            for ( uint i = 0u; result == 0 && i < count; ++i )
            {
                result = TStorageFileIO( storage, log, 16ul + ( ulong )i * ( pageSize + 4u ), record, pageSize + 4u, 0 );
                if ( result == 0 )
                {
                    // Each image goes back raw at index × page size, matching how it was read.
                    result = TStorageFileIO( storage, storage->File, ( ulong )*record * pageSize, record + 1, pageSize, 1 );
                }
            }
            free( record );
            if ( result == 0 )
            {
                // head[2] is the page count at journal time; cutting the file to that many pages
                // removes pages appended by the failed transaction.
                result = TStorageFileSetSize( storage, storage->File, ( ulong )head[2] * pageSize );
            }
            if ( result == 0 )
            {
                result = TStorageFileFlush( storage, storage->File );
            }
        }
        int closed = TStorageFileClose( storage, &log );
        if ( result == 0 )
        {
            // The journal is deleted only when replay or the skip, and the close, succeeded; a
            // journal that failed the checks is deleted with result 0.
            result = closed != 0 ? closed : TStorageFileDelete( storage, ( ushort * )storage->LogName, 1 );
        }
        return result;
    }

    unsafe static void TStorageOpened( StorageStruct *storage )
    {
        // About 4 MiB of pages: 4096-byte pages give a limit of 1024, 512-byte pages 8192.
        storage->PageCacheLimit = ( int )( ( 4u << 20 ) / storage->PageSize );
        // Bit 1 of the header flags decides whether TStorageAllocPage may append pages.
        storage->FixedSize = ( sbyte )( TStorageHeader( storage )->Flags & 1 );
    }

    // Writes page 0 (the header with the page size and logo), page 1 (the root data) and page 2
    // (the root directory's object).
    unsafe public static int TStorageCreateNew( StorageStruct *storage, ushort *fileName, ushort *logName, sbyte useCallbacks, sbyte overwrite, uint pageSize, ushort *logo )
    {
        if ( storage->Active != 0 )
        {
            return -14;
        }
        if ( fileName == null )
        {
            return -24;
        }
        // A power of two from 512 to 65536: 4096 & 4095 is 0 and passes, 3000 fails with -41.
        if ( pageSize < 512u || pageSize > 65536u || ( pageSize & ( pageSize - 1u ) ) != 0u )
        {
            return -41;
        }
        // OR-ing keeps callbacks on when the storage was already set to use them.
        storage->UseCallbacks |= useCallbacks;
        int result = TStorageCopyFileNames( storage, fileName, logName, 0 );
        if ( result == 0 )
        {
            // With overwrite the file is always created anew; otherwise creating fails when the
            // file exists.
            result = TStorageFileOpen( storage, fileName, 0, overwrite != 0 ? 2u : 1u, &storage->File );
        }
        if ( result != 0 )
        {
            return result;
        }
        // Active is set right after the file opens, so the TStorageClose call on a later failure
        // closes the file.
        storage->Active = 1;
        storage->PageSize = pageSize;
        storage->PagePayload = pageSize - 32u;
        storage->Header = ( int )StoreAllocZero( pageSize + 4u );
        StorageHeaderStruct *header = TStorageHeader( storage );
        header->Type = HeaderPageType;
        StorageGetVersion( &header->Version );
        header->PageSize = pageSize;
        // PageCount 1 counts only the header; the root directory gets object id 1 on page 2, and
        // new objects start at id 2.
        header->PageCount = 1u;
        header->NextObjectId = 2u;
        header->Root.ObjectId = 1u;
        header->Root.ObjectPage = 2u;
        header->Root.Attributes = SolFS.SolFSFileAttribute.attrDirectory;
        if ( logo != null )
        {
            // The logo is cut to 64 UTF-16 characters and copied at 2 bytes each.
            header->LogoLength = ( ushort )Math.Min( wcslen( logo ), 64u );
            memmove( &header->Logo, logo, header->LogoLength * 2u );
        }
        // Runs before any page is allocated; without it the cache limit would be 0 and every
        // released page would be freed.
        TStorageOpened( storage );
        TransactionStruct *transaction = null;
        PageHolderStruct *holder = null;
        result = TStorageStartTransaction( storage, &transaction, 1u );
        if ( result == 0 )
        {
            // With an empty free list the two allocations append pages 1 and 2, matching the root
            // page set in the header; allocating also flags the header so commit writes it.
            result = TStorageAllocPage( storage, transaction, 34, 0u, 0u, 0u, &holder );
            if ( result == 0 )
            {
                TStorageReleasePage( holder );
                result = TStorageAllocPage( storage, transaction, 32, 0u, 1u, 0u, &holder );
            }
            if ( result == 0 )
            {
                // Page 2 is set up as the root directory's object page before its reference is
                // released.
                TStorageInitObjectPage( storage, holder, SolFS.SolFSFileAttribute.attrDirectory );
                TStorageReleasePage( holder );
            }
            result = TStorageFinish( storage, transaction, result );
        }
        if ( result != 0 )
        {
            // A failure closes the storage but leaves the created file on disk.
            TStorageClose( storage );
        }
        return result;
    }

    // Reads and checks the header (-40 for a file that is not a storage), after putting back
    // what a complete journal holds.
    unsafe public static int TStorageOpen( StorageStruct *storage, ushort *fileName, ushort *logName, sbyte useCallbacks, sbyte readOnly, uint userData )
    {
        if ( storage->Active != 0 )
        {
            return -14;
        }
        if ( fileName == null )
        {
            return -24;
        }
        storage->UseCallbacks |= useCallbacks;
        if ( userData != 0u )
        {
            storage->UserData = userData;
        }
        // Any nonzero readOnly counts as read-only, including the -1 from TStorageIsValidStorage.
        storage->ReadOnly = ( sbyte )( readOnly != 0 ? 1 : 0 );
        int result = TStorageCopyFileNames( storage, fileName, logName, 0 );
        if ( result == 0 )
        {
            result = TStorageFileOpen( storage, fileName, 0, 3u, &storage->File );
        }
        if ( result != 0 )
        {
            return result;
        }
        storage->Active = 1;
        // Recovery runs before the header is read, so the header reflects the restored file;
        // read-only opens never touch the journal.
        if ( logName != null && storage->ReadOnly == 0 )
        {
            result = TStorageRecover( storage );
        }
        // The first 512 bytes, the smallest allowed page size, hold the header fields checked
        // next; the buffer is grown once the real size is known.
        storage->PageSize = 512u;
        storage->Header = ( int )StoreAllocZero( 516u );
        StorageHeaderStruct *header = TStorageHeader( storage );
        if ( result == 0 )
        {
            result = TStorageFileIO( storage, storage->File, 0ul, header, 512u, 0 );
        }
        if ( result == 0 )
        {
            // A type equal to the swapped constant marks a storage in the other byte order; the
            // header is swapped in place before its fields are checked.
            if ( header->Type == SwapWord( HeaderPageType ) )
            {
                storage->Swapped = 1;
                TStorageSwapData( storage, ( BasePageHeaderStruct * )header, 1 );
            }
            uint pageSize = header->PageSize;
            if ( header->Type != HeaderPageType || pageSize < 512u || pageSize > 65536u || ( pageSize & ( pageSize - 1u ) ) != 0u )
            {
                result = -40;
            }
            else
            {
                // The buffer is grown to the real page size and the whole page 0 is read again
                // through TStorageReadPage, which swaps it when Swapped is set.
                storage->Header = ( int )realloc( ( void * )storage->Header, pageSize + 4u );
                storage->PageSize = pageSize;
                storage->PagePayload = pageSize - 32u;
                result = TStorageReadPage( storage, 0u, ( byte * )TStorageHeader( storage ) );
            }
        }
        if ( result == 0 )
        {
            storage->PageCount = TStorageHeader( storage )->PageCount;
            TStorageOpened( storage );
        }
        else
        {
            // Active is already set, so closing here also closes the file; a file that is not a
            // storage gives -40.
            TStorageClose( storage );
        }
        return result;
    }

    unsafe public static int TStorageIsValidStorage( StorageStruct *storage, ushort *fileName, sbyte useCallbacks, uint userData )
    {
        // Opens read-only without a journal name, so nothing is recovered or written; the storage
        // must not be active, otherwise -14.
        int result = TStorageOpen( storage, fileName, null, useCallbacks, -1, userData );
        if ( result == 0 )
        {
            result = TStorageClose( storage );
        }
        return result;
    }

    // Refuses to close while a handler's writes cannot be flushed; compacts by the AutoCompact
    // percent, detaches the open handlers and frees what the storage holds.
    unsafe public static int TStorageClose( StorageStruct *storage )
    {
        // -15 when not active. Handlers are flushed before anything is released, stopping at the
        // first error, so a refused close leaves the storage open and usable.
        if ( storage->Active == 0 )
        {
            return -15;
        }
        ListStruct *handlers = ( ListStruct * )storage->Handlers;
        int result = 0;
        for ( int i = 0; result == 0 && i < handlers->Count; ++i )
        {
            result = TStorageFileHandlerFlush( ( StorageFileHandlerStruct * )( ( int * )handlers->Items )[i] );
        }
        if ( result != 0 )
        {
            return result;
        }
        StorageHeaderStruct *header = TStorageHeader( storage );
        // AutoCompact is a percentage, computed in 64 bits. Example: AutoCompact 25, PageCount 200
        // and FreeCount 50 give 5000 ≥ 5000, so compaction runs; its outcome is not checked.
        if ( storage->ReadOnly == 0 && storage->AutoCompact != 0u && header->FreeCount != 0u && header->FreeCount * 100ul >= ( ulong )storage->AutoCompact * header->PageCount )
        {
            sbyte compacted;
            TStorageCompact( storage, &compacted );
        }
        // The loop ends only because each close takes its handler out of the list.
        while ( handlers->Count > 0 )
        {
            TStorageFileHandlerClose( ( StorageFileHandlerStruct * )( ( int * )handlers->Items )[0], 0 );
        }
        TStorageFreeObjects( storage );
        TStorageEmptyCache( storage );
        ListStruct *pages = ( ListStruct * )storage->Pages;
        while ( pages->Count > 0 )
        {
            TStorageFreePageHolder( storage, ( PageHolderStruct * )( ( int * )pages->Items )[0] );
        }
        // Active is cleared before the file is closed, and the close result is what the caller
        // gets.
        storage->Active = 0;
        return TStorageFileClose( storage, &storage->File );
    }

    unsafe public static int StorageCreateCB( ushort *fileName, sbyte overwrite, uint pageSize, ushort *logo, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime, uint userData )
    {
        // The handle is written before the null test, so the caller sees 0 when the allocation
        // fails.
        StorageStruct *storage = TStorageCreate();
        *storageHandle = ( int )storage;
        if ( storage == null )
        {
            return -19;
        }
        // The journal name is built from the file name and freed right after creation, so
        // TStorageCreateNew has to keep its own copy.
        ushort *logName = GetFileLogName( fileName );
        storage->UserData = userData;
        TStorageSetSeparator( storage, separator );
        TStorageSetUseTransactions( storage, useTransactions );
        TStorageSetUseAccessTime( storage, useAccessTime );
        // Callbacks are always on here. On failure the storage is destroyed and the handle reset
        // to 0.
        int result = TStorageCreateNew( storage, fileName, logName, 1, overwrite, pageSize, logo );
        free( logName );
        if ( result != 0 )
        {
            TStorageDestroy( storage );
            *storageHandle = 0;
        }
        return result;
    }

    unsafe public static int StorageOpenCB( ushort *fileName, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime, sbyte readOnly, uint userData )
    {
        StorageStruct *storage = TStorageCreate();
        *storageHandle = ( int )storage;
        if ( storage == null )
        {
            return -19;
        }
        ushort *logName = GetFileLogName( fileName );
        TStorageSetSeparator( storage, separator );
        TStorageSetUseTransactions( storage, useTransactions );
        TStorageSetUseAccessTime( storage, useAccessTime );
        // A read-only open passes no journal name, so no recovery runs; userData goes through
        // TStorageOpen, which stores it only when nonzero.
        int result = TStorageOpen( storage, fileName, readOnly != 0 ? null : logName, 1, readOnly, userData );
        free( logName );
        if ( result != 0 )
        {
            TStorageDestroy( storage );
            *storageHandle = 0;
        }
        return result;
    }

    // Tells the engine that the storage's UserData has custom encryption (1) or compression (2)
    // handlers.
    unsafe public static int StorageSetCustomHandlers( int storage, uint userData, uint flags )
    {
        // A zero handle gives -24; otherwise UserData is overwritten along with the flags.
        if ( storage == 0 )
        {
            return -24;
        }
        ( ( StorageStruct * )storage )->UserData = userData;
        ( ( StorageStruct * )storage )->HandlerFlags = flags;
        return 0;
    }

    // Decodes the key's hex pairs and keeps them; nothing else reads them.
    unsafe public static int StorageSetRegistrationKey( sbyte *key )
    {
        if ( key == null )
        {
            return -24;
        }
        int length = 0;
        // Every character must be a hex digit and the count must be even, otherwise -24; for
        // example four digits give two bytes.
        while ( key[length] != 0 )
        {
            if ( !Uri.IsHexDigit( ( char )key[length] ) )
            {
                return -24;
            }
            ++length;
        }
        if ( ( length & 1 ) != 0 )
        {
            return -24;
        }
        byte[] bytes = new byte[length / 2];
        for ( int i = 0; i < bytes.Length; ++i )
        {
            bytes[i] = HexToByte( key + 2 * i );
        }
        registrationKey = bytes;
        return 0;
    }
}
