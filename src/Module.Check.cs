/*
 * Reports a storage's sizes, walks its page structure to check or repair it, compacts it, and
 * formats fixed-size storages. TStorageWalk does the core work: it reads every page header, then
 * follows the chain from page 1 and the root directory through TStorageWalkChain and
 * TStorageWalkObject. As it goes it fills a references array (how often each page is reached) and
 * a referrers array (page << 32 | offset of the reference to each page). TStorageCompact runs the
 * walk without a transaction, only to learn where each live page is referred to.
 * StorageCheckAndRepair runs it with a transaction so that problems get written back. The callers
 * allocate and free both arrays, sized by the header's page count.
 */
using System;

// Sizes, compaction, fixed-size storages, and checking and repairing a storage.
internal partial class Module
{
    /// <summary>
    /// Returns -15 when the storage is not active. Otherwise both totals are page counts times
    /// PageSize: a header with 10 pages, 3 of them free, and 4096-byte pages gives 40960 total and
    /// 12288 free. The ulong cast comes before the multiply, so large counts do not wrap at 32
    /// bits.
    /// </summary>
    unsafe public static int TStorageGetSizes( StorageStruct *storage, sbyte *fixedSize, ulong *totalSize, ulong *freeSize )
    {
        if ( storage->Active == 0 )
        {
            return -15;
        }
        StorageHeaderStruct *header = TStorageHeader( storage );
        *fixedSize = storage->FixedSize;
        *totalSize = ( ulong )header->PageCount * storage->PageSize;
        *freeSize = ( ulong )header->FreeCount * storage->PageSize;
        return 0;
    }

    // Follows a chain whose first page is referred to at (referrer, offset). Each page must pass
    // TStorageCheckPage and be reached only once; the chain is cut before the first that does
    // not (with a transaction, by setting that reference to 0). *count gets the good pages.
    unsafe static int TStorageWalkChain( StorageStruct *storage, TransactionStruct *transaction, AnyPageHeaderStruct *pages, uint *references, ulong *referrers, int *problems, uint owner, ushort type, uint referrer, uint offset, uint page, uint *count )
    {
        uint pageCount = TStorageHeader( storage )->PageCount;
        *count = 0u;
        while ( page != 0u )
        {
            // TStorageCheckPage is given the expected owner and type. A page whose count is above
            // 1 after the check is reached by a second path as well.
            sbyte valid = TStorageCheckPage( storage, pages, null, references, page, owner, pageCount, 1, type, owner, 0u, 65535, null );
            if ( valid == 0 || references[page] > 1u )
            {
                // A valid page that was reached twice has its extra count taken back, so only the
                // first path keeps it.
                if ( valid != 0 )
                {
                    references[page]--;
                }
                ( *problems )++;
                // Without a transaction nothing is written; the walk just stops at this page and
                // reports the problem.
                return transaction != null ? TStorageSetReference( storage, transaction, referrer, offset, 0u ) : 0;
            }
            // For example, a page reached from page 7 at offset 8 gets the referrer (7 << 32) | 8.
            referrers[page] = ( ( ulong )referrer << 32 ) | offset;
            ( *count )++;
            // From here on the reference to the next page is recorded as offset 8 of the page just
            // passed.
            referrer = page;
            offset = 8u;
            page = pages[page].Header.Next;
        }
        return 0;
    }

    // Walks an object's data: a directory's pages and entries (each checked with
    // TStorageCheckDirectoryEntry; a bad one is cleared), a file's data pages, or a compressed
    // file's table and cluster chains.
    unsafe static int TStorageWalkObject( StorageStruct *storage, TransactionStruct *transaction, AnyPageHeaderStruct *pages, sbyte *flags, uint *references, ulong *referrers, int *problems, DirectoryEntryStruct *objectEntry )
    {
        StorageHeaderStruct *header = TStorageHeader( storage );
        uint objectId = objectEntry->ObjectId, count = 0u, chained;
        bool directory = ( objectEntry->Attributes & SolFS.SolFSFileAttribute.attrDirectory ) != 0u;
        PageHolderStruct *holder = null, written = null;
        int result = TStorageLoadPage( storage, objectEntry->ObjectPage, &holder );
        if ( result != 0 )
        {
            return result;
        }
        // The word at byte 28 of the object page holds the first page of the object's chain; the
        // same place is passed as the referrer offset below.
        uint first = *( uint * )( ( byte * )holder->Data + 28 );
        // Tag 3 is the compression tag that TStorageWriteMethods writes, so its presence means the
        // data chain holds a cluster table.
        bool compressed = TStorageFindTag( ( byte * )holder->Data, 3, 0u ) != null;
        TStorageReleasePage( holder );
        // Directory chains are checked as type 33; file data and cluster chains are checked as
        // type 34.
        result = TStorageWalkChain( storage, transaction, pages, references, referrers, problems, objectId, ( ushort )( directory ? 33 : 34 ), objectEntry->ObjectPage, 28u, first, &count );
        // Only directories and compressed files need their pages read; a plain file's data chain
        // is just counted. The loop follows the Next links of the pages that the chain walk
        // accepted, so it stops after count pages.
        for ( uint i = 0u, page = first; result == 0 && i < count && ( directory || compressed ); ++i, page = pages[page].Header.Next )
        {
            result = TStorageLoadPage( storage, page, &holder );
            // Slots start at byte 32 and are 64-byte directory entries or 8-byte cluster table
            // entries. For example, a 4064-byte payload gives 63 entries or 508 table slots.
            uint slots = directory ? storage->PagePayload / 64u : storage->PagePayload / 8u;
            for ( uint slot = 0u; result == 0 && slot < slots; ++slot )
            {
                uint offset = 32u + slot * ( directory ? 64u : 8u );
                // For a cluster table the slot's ObjectId is read as the cluster's first page and
                // turned to native order with TStorageOrder.
                DirectoryEntryStruct entry = *( DirectoryEntryStruct * )( ( byte * )holder->Data + offset );
                if ( !directory && entry.ObjectId != 0u )
                {
                    // The cluster's chain is referred to from this table page at this slot's
                    // offset.
                    result = TStorageWalkChain( storage, transaction, pages, references, referrers, problems, objectId, 34, page, offset, TStorageOrder( storage, entry.ObjectId ), &chained );
                }
                if ( !directory || entry.ObjectId == 0u )
                {
                    continue;
                }
                // A failed check counts as a problem. With a transaction, the entry as the check
                // left it is copied back into a writable copy of the page.
                if ( TStorageCheckDirectoryEntry( storage, &entry, pages, flags, references, objectId, header->PageCount, null ) == 0 )
                {
                    ( *problems )++;
                    if ( transaction != null && ( result = TStorageGetPage( storage, transaction, page, &written ) ) == 0 )
                    {
                        *( DirectoryEntryStruct * )( ( byte * )written->Data + offset ) = entry;
                        TStorageReleasePage( written );
                    }
                }
                // An entry the check emptied is not followed any further.
                if ( entry.ObjectId == 0u )
                {
                    continue;
                }
                // The entry's object page is referred to at entry offset + 4 and its name page at
                // + 16, which lets compaction repoint them.
                referrers[entry.ObjectPage] = ( ( ulong )page << 32 ) | ( offset + 4u );
                if ( entry.NamePage != 0u )
                {
                    referrers[entry.NamePage] = ( ( ulong )page << 32 ) | ( offset + 16u );
                }
                // Object ids at or above NextObjectId count as problems and are not descended
                // into; every other entry is walked recursively.
                if ( entry.ObjectId < header->NextObjectId )
                {
                    result = TStorageWalkObject( storage, transaction, pages, flags, references, referrers, problems, &entry );
                }
                else
                {
                    ( *problems )++;
                }
            }
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Walks every chain reachable from the header, counting in references how often each page is
    // reached and noting in referrers where each is referred to (page << 32 | offset). With a
    // transaction it repairs as it goes, and rebuilds the free list from the pages nothing
    // reaches when it is not exactly those. With progress, ProgressCallback sees the pages read.
    unsafe static int TStorageWalk( StorageStruct *storage, TransactionStruct *transaction, uint *references, ulong *referrers, int *problems, sbyte progress )
    {
        StorageHeaderStruct *header = TStorageHeader( storage );
        uint pageCount = header->PageCount, count, unused = 0u, seen = 0u, first = 0u;
        // Each page gets a 36-byte slot, into which the first 32 bytes of the page are copied.
        // flags holds one byte per object id up to NextObjectId.
        AnyPageHeaderStruct *pages = ( AnyPageHeaderStruct * )StoreAllocZero( pageCount * 36u );
        sbyte *flags = ( sbyte * )StoreAllocZero( header->NextObjectId + 1u );
        DirectoryEntryStruct root = header->Root;
        PageHolderStruct *holder = null;
        sbyte stop = 0;
        int result = 0;
        // Page 0 is skipped. Every other page's header is read once here, so the later checks need
        // no disk reads. With progress, the callback sees i + 1 of pageCount, and a stop turns the
        // result into -54.
        for ( uint i = 1u; result == 0 && i < pageCount; ++i )
        {
            result = TStorageLoadPage( storage, i, &holder );
            if ( result == 0 )
            {
                memmove( pages + i, ( void * )holder->Data, 32u );
                TStorageReleasePage( holder );
            }
            if ( progress != 0 )
            {
                ProgressCallback( storage->UserData, 0u, i + 1u, pageCount, 1, &stop );
                result = stop != 0 ? -54 : result;
            }
        }
        references[0] = references[1] = 1u;
        // This encodes page 0, offset 176, as (0 << 32) | 176.
        referrers[2] = 176ul;
        if ( result == 0 && TStorageCheckDirectoryEntry( storage, &root, pages, flags, references, 1u, pageCount, null ) == 0 )
        {
            result = -55;
        }
        if ( result == 0 )
        {
            // The chain from page 1 is walked with owner 0, its first reference taken as offset 8
            // of page 1.
            result = TStorageWalkChain( storage, transaction, pages, references, referrers, problems, 0u, 34, 1u, 8u, pages[1].Header.Next, &count );
        }
        if ( result == 0 )
        {
            result = TStorageWalkObject( storage, transaction, pages, flags, references, referrers, problems, &root );
        }
        // Pages 3 and up that no chain reached are counted; pages 0 to 2 are never counted as
        // unused.
        for ( uint i = 3u; i < pageCount; ++i )
        {
            unused += references[i] == 0u ? 1u : 0u;
        }
        // The free list must hold only pages that are in range, unreached and of type 0, and no
        // more than unused of them. The seen > unused test also ends a list that loops. Any
        // failure sets seen to uint.MaxValue, so it cannot equal unused.
        for ( uint page = header->FirstFree; result == 0 && page != 0u; page = pages[page].Header.Next, ++seen )
        {
            if ( page >= pageCount || references[page] != 0u || pages[page].Header.Type != 0 || seen > unused )
            {
                seen = uint.MaxValue;
                break;
            }
        }
        // For example, 5 unreached pages with a free list of only 4, or with FreeCount 6, counts
        // one problem and rebuilds the list.
        if ( result == 0 && ( seen != unused || header->FreeCount != unused ) )
        {
            ( *problems )++;
            // The list is rebuilt from the highest page down so that it ends in ascending order:
            // unreached pages 9, 5 and 4 give FirstFree 4, then 5, then 9. Each free page is
            // zeroed except for its index and Next.
            for ( uint i = pageCount - 1u; transaction != null && result == 0 && i >= 3u; --i )
            {
                if ( references[i] == 0u && ( result = TStorageGetPage( storage, transaction, i, &holder ) ) == 0 )
                {
                    BasePageHeaderStruct *page = ( BasePageHeaderStruct * )holder->Data;
                    new Span<byte>( page, ( int )storage->PageSize ).Clear();
                    page->PageIndex = i;
                    page->Next = first;
                    first = i;
                    TStorageReleasePage( holder );
                }
            }
            // The header fields are changed only once TStorageHeaderChanged has returned 0.
            if ( transaction != null && result == 0 && ( result = TStorageHeaderChanged( storage, transaction ) ) == 0 )
            {
                header->FirstFree = first;
                header->FreeCount = unused;
            }
        }
        free( pages );
        free( flags );
        return result;
    }

    // With no file open, moves the pages at the end into the free slots (pointing the one
    // reference to each at its new place) and cuts the file. A fixed-size storage stays as it is.
    unsafe public static int TStorageCompact( StorageStruct *storage, sbyte *compacted )
    {
        StorageHeaderStruct *header = TStorageHeader( storage );
        uint pageCount = header->PageCount, used = pageCount - header->FreeCount, target = 3u;
        TransactionStruct *transaction = null;
        PageHolderStruct *from = null, to = null;
        int problems = 0;
        *compacted = 0;
        // Returns -15 when the storage is inactive, -17 when it is read-only, and -10 while any
        // file handler is open. A fixed-size storage, or one with no free pages, returns 0 with
        // compacted left at 0.
        int result = storage->Active == 0 ? -15 : ( storage->ReadOnly != 0 ? -17 : ( ( ( ListStruct * )storage->Handlers )->Count != 0 ? -10 : 0 ) );
        if ( result != 0 || storage->FixedSize != 0 || header->FreeCount == 0u )
        {
            return result;
        }
        StoreEnterCriticalSection( storage->Lock );
        // moved maps the old index of each page already moved to its new index.
        uint *references = ( uint * )StoreAllocZero( pageCount * 4u ), moved = ( uint * )StoreAllocZero( pageCount * 4u );
        ulong *referrers = ( ulong * )StoreAllocZero( pageCount * 8u );
        // The walk runs without a transaction, so it only counts. Any problem found makes
        // compaction stop with -55 before anything moves.
        result = TStorageWalk( storage, null, references, referrers, &problems, 0 );
        if ( result == 0 )
        {
            result = problems != 0 ? -55 : TStorageStartTransaction( storage, &transaction, 1u );
        }
        // Each live page at index used or above is copied into the lowest unreferenced index from
        // 3 up. For example, with 10 pages and 3 free (used 7), a live page 9 goes to the first
        // free slot below 7.
        for ( uint source = pageCount - 1u; result == 0 && source >= used; --source )
        {
            if ( references[source] == 0u )
            {
                continue;
            }
            // target only moves upward while source moves downward, so no slot is handed out
            // twice.
            while ( references[target] != 0u )
            {
                ++target;
            }
            result = TStorageLoadPage( storage, source, &from );
            if ( result == 0 )
            {
                if ( ( result = TStorageGetPage( storage, transaction, target, &to ) ) == 0 )
                {
                    memmove( ( void * )to->Data, ( void * )from->Data, storage->PageSize );
                    ( ( BasePageHeaderStruct * )to->Data )->PageIndex = target;
                    TStorageReleasePage( to );
                }
                TStorageReleasePage( from );
            }
            if ( result == 0 )
            {
                uint referrer = ( uint )( referrers[source] >> 32 );
                // A referring page above source has already been moved, because sources go
                // downward, so moved gives its new place.
                result = TStorageSetReference( storage, transaction, referrer > source ? moved[referrer] : referrer, ( uint )referrers[source], target );
            }
            // Marking target as used keeps the next search from picking it again.
            references[target] = 1u;
            moved[source] = target;
        }
        if ( result == 0 && ( result = TStorageHeaderChanged( storage, transaction ) ) == 0 )
        {
            header->PageCount = used;
            header->FirstFree = header->FreeCount = 0u;
            // Pages held by the transaction at or past the new page count are removed from it and
            // unheld.
            for ( int i = transaction->Pages.Count - 1; i >= 0; --i )
            {
                PageHolderStruct *holder = ( PageHolderStruct * )( ( int * )transaction->Pages.Items )[i];
                if ( holder->PageIndex >= used )
                {
                    TListDelete( &transaction->Pages, i );
                    TStorageUnholdPage( holder );
                }
            }
        }
        if ( transaction != null )
        {
            result = TStorageFinish( storage, transaction, result );
        }
        if ( result == 0 )
        {
            // The file is cut only after the transaction has finished successfully.
            result = TStorageFileSetSize( storage, storage->File, ( ulong )used * storage->PageSize );
            *compacted = ( sbyte )( result == 0 ? 1 : 0 );
        }
        free( references );
        free( moved );
        free( referrers );
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    // Writes a storage whose every page exists (all but the first three free); it never grows.
    unsafe public static int StorageFormatFixedSize( ushort *fileName, ulong fileSize, uint pageSize, ushort *logo, uint flags, uint userData, sbyte useCallbacks )
    {
        StorageStruct *storage = TStorageCreate();
        if ( storage == null )
        {
            return -19;
        }
        storage->UserData = userData;
        int result = TStorageCreateNew( storage, fileName, null, useCallbacks, 1, pageSize, logo );
        // The page count is fileSize / pageSize: for example, 1 MiB with 4096-byte pages gives 256
        // pages, 253 of them free. Three or fewer pages return -24.
        uint count = result == 0 ? ( uint )( fileSize / pageSize ) : 0u;
        if ( result == 0 && count <= 3u )
        {
            result = -24;
        }
        StorageHeaderStruct *header = TStorageHeader( storage );
        BasePageHeaderStruct *page = ( BasePageHeaderStruct * )StoreAllocZero( pageSize );
        // Pages 3 to count - 1 are written as one linked chain, each Next pointing at the
        // following index and the last one at 0.
        for ( uint index = 3u; result == 0 && index < count; ++index )
        {
            page->PageIndex = index;
            page->Next = index + 1u < count ? index + 1u : 0u;
            result = TStorageWritePageData( storage, index, ( byte * )page );
        }
        free( page );
        if ( result == 0 )
        {
            // The header is updated and written only after every free page has been written.
            header->PageCount = count;
            header->FirstFree = 3u;
            header->FreeCount = count - 3u;
            header->Flags |= 1;
            result = TStorageWritePageData( storage, 0u, ( byte * )header );
        }
        if ( result == 0 )
        {
            result = TStorageFileFlush( storage, storage->File );
        }
        TStorageDestroy( storage );
        return result;
    }

    // Checks the closed storage file; repairs it, or with flag 1 only reports (-55 when anything
    // is wrong). Progress goes to the UserData's OnProgress; a stop ends it with -54.
    unsafe public static int StorageCheckAndRepair( ushort *fileName, uint pageSize, ushort *password, uint passwordLength, uint flags, uint userData )
    {
        StorageStruct *storage = TStorageCreate();
        if ( storage == null )
        {
            return -19;
        }
        bool report = ( flags & 1u ) != 0u;
        ushort *logName = GetFileLogName( fileName );
        TransactionStruct *transaction = null;
        int problems = 0;
        // In report mode the file is opened with no log name and with the report flag set. A
        // repair opens it with the log name from GetFileLogName.
        int result = TStorageOpen( storage, fileName, report ? null : logName, 0, ( sbyte )( report ? 1 : 0 ), 0u );
        free( logName );
        storage->UserData = userData;
        if ( result == 0 && !report )
        {
            result = TStorageStartTransaction( storage, &transaction, 1u );
        }
        if ( result == 0 )
        {
            uint pageCount = TStorageHeader( storage )->PageCount;
            uint *references = ( uint * )StoreAllocZero( pageCount * 4u );
            ulong *referrers = ( ulong * )StoreAllocZero( pageCount * 8u );
            // Progress is reported only when userData is nonzero.
            result = TStorageWalk( storage, transaction, references, referrers, &problems, ( sbyte )( userData != 0u ? 1 : 0 ) );
            free( references );
            free( referrers );
        }
        // TStorageFinish receives the walk's result. In report mode there is no transaction, and
        // any problem turns a success into -55.
        if ( transaction != null )
        {
            result = TStorageFinish( storage, transaction, result );
        }
        if ( result == 0 && report && problems != 0 )
        {
            result = -55;
        }
        TStorageDestroy( storage );
        return result;
    }
}
