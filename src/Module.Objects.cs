/*
 * Resolves separator-delimited paths to shared, reference-counted in-memory objects and carries
 * out the file-system operations built on them: creating, deleting and moving objects, attributes,
 * times, user tags, links and enumeration. Each public operation runs between TStorageBegin and
 * TStorageEnd, which keep storage->Lock held for the whole call, resolve the path through
 * TStorageFindObject, and optionally run a transaction that TStorageEnd finishes with the
 * operation's result. A directory is a chain of pages of 64-byte entries that
 * TStorageScanDirectory walks slot by slot. Each object also has an object page whose tag area,
 * with its end offset at 32, holds info tag 0 (attributes, times, size), link tag 5 and user tags
 * 6. In-memory objects are found by ObjectId in a sorted list guarded by ObjectsLock.
 */
using System;

// Objects, paths and directories: entries in directory pages (long names in a type-31 page),
// the tags of object pages, and the exports on names.
internal partial class Module
{
    /// <summary>
    /// Orders objects by ObjectId for the objects list that TListFind searches. Only ObjectId is
    /// read, so a key struct with just that field set is enough.
    /// </summary>
    unsafe public static int TObjectsListCompareItems( void *first, void *second )
    {
        uint firstId = ( ( StorageObjectStruct * )first )->ObjectId;
        uint secondId = ( ( StorageObjectStruct * )second )->ObjectId;
        return firstId < secondId ? -1 : ( firstId > secondId ? 1 : 0 );
    }

    // Returns the object of a directory entry with one more reference. An object loaded twice is
    // the same StorageObjectStruct; its parent and entry are refreshed from the directory just read.
    unsafe static void TStorageGetObject( StorageStruct *storage, StorageObjectStruct *parent, DirectoryEntryStruct *entry, uint entryPage, uint entryIndex, StorageObjectStruct **storageObject )
    {
        ListStruct *objects = ( ListStruct * )storage->Objects;
        StorageObjectStruct key;
        StorageObjectStruct *found;
        ObjectHolderStruct *holder;
        int at;
        key.ObjectId = entry->ObjectId;
        StoreEnterCriticalSection( storage->ObjectsLock );
        // On a miss, at is the index handed to TListInsert below, so the list stays ordered by
        // ObjectId for later lookups.
        if ( TListFind( objects, &key, &TObjectsListCompareItems, &at ) != 0 )
        {
            found = ( StorageObjectStruct * )( ( int * )objects->Items )[at];
            // Flag 512 marks an object linked into a Prev/Next ring. Taking a new reference
            // unlinks it and clears the flag before the reference is counted.
            if ( ( found->Flags & 512 ) != 0 )
            {
                ( ( StorageObjectStruct * )found->Prev )->Next = found->Next;
                ( ( StorageObjectStruct * )found->Next )->Prev = found->Prev;
                found->Flags &= ~512;
            }
            holder = ( ObjectHolderStruct * )found->Holder;
        }
        else
        {
            // A new object gets 64 zeroed bytes and its holder 96. Both point back to the storage,
            // and the zeroed RefCount becomes 1 just below.
            found = ( StorageObjectStruct * )StoreAllocZero( 64u );
            holder = ( ObjectHolderStruct * )StoreAllocZero( 96u );
            found->Storage = holder->Storage = ( int )storage;
            StoreCreateCriticalSection( &found->Lock );
            TListInsert( objects, at, found );
        }
        // The increment happens while ObjectsLock is still held, so another TStorageGetObject
        // cannot come between the lookup and the new reference.
        InterlockedIncrement( &found->RefCount );
        // These fields are overwritten on every call, so the directory read by the latest caller
        // decides the parent and entry location. A null parent, as for the root, records parent id
        // 0.
        holder->ParentId = parent != null ? parent->ObjectId : 0u;
        holder->EntryPage = entryPage;
        holder->EntryIndex = entryIndex;
        holder->Entry = *entry;
        found->ObjectPage = entry->ObjectPage;
        found->EntryIndex = entryIndex;
        TStorageObjectSet( found, parent, holder, entry->ObjectId );
        StoreLeaveCriticalSection( storage->ObjectsLock );
        *storageObject = found;
    }

    /// <summary>
    /// Frees every listed object with its holder and lock, then empties the list and makes the
    /// ObjectCache ring point to itself. Pointers handed out earlier by TStorageGetObject must not
    /// be used after this.
    /// </summary>
    unsafe static void TStorageFreeObjects( StorageStruct *storage )
    {
        ListStruct *objects = ( ListStruct * )storage->Objects;
        for ( int i = 0; i < objects->Count; ++i )
        {
            StorageObjectStruct *storageObject = ( StorageObjectStruct * )( ( int * )objects->Items )[i];
            StoreFreeCriticalSection( &storageObject->Lock );
            free( ( void * )storageObject->Holder );
            free( storageObject );
        }
        objects->Count = 0;
        StorageObjectStruct *cache = ( StorageObjectStruct * )&storage->ObjectCache;
        cache->Next = cache->Prev = ( int )cache;
    }

    /// <summary>
    /// Compares at most length characters, case-sensitively or not according to
    /// storage-&gt;CaseSensitive, and returns 0 when they are equal.
    /// </summary>
    unsafe static int TStorageCompareNames( StorageStruct *storage, ushort *first, ushort *second, uint length )
    {
        return storage->CaseSensitive != 0 ? wcsncmp( first, second, length ) : _wcsnicmp( first, second, length );
    }

    // Finds the object a path names, with a reference on it and on each directory above it, so
    // that TStorageReturnObject gives them all back. With parentOnly it finds the directory of
    // the last name instead and returns where that name is in the path.
    unsafe static int TStorageFindObject( StorageStruct *storage, ushort *path, sbyte parentOnly, StorageObjectStruct **storageObject, ushort **name, uint *length )
    {
        if ( path == null )
        {
            return -24;
        }
        StorageObjectStruct *current, child;
        DirectoryEntryStruct entry = default;
        uint page = 0u, slot = 0u, position;
        int result = 0;
        // The walk starts at the root, whose entry is the header's Root. Entry page 0 and index 0
        // are what TStorageSetAttributes later uses to recognise it.
        TStorageGetObject( storage, null, &TStorageHeader( storage )->Root, 0u, 0u, &current );
        while ( result == 0 )
        {
            // Runs of separators are skipped, so leading and doubled separators are ignored.
            while ( *path == storage->Separator )
            {
                ++path;
            }
            if ( *path == 0 )
            {
                // A path that ends here has no last name. With parentOnly that is -46, as for an
                // empty path or one made only of separators; otherwise the current object, at
                // first the root, is the answer.
                result = parentOnly != 0 ? -46 : 0;
                break;
            }
            ushort *start = path;
            while ( *path != 0 && *path != storage->Separator )
            {
                ++path;
            }
            // rest looks past trailing separators, so in 'a/b/' the name b still counts as the
            // last name.
            ushort *rest = path;
            while ( *rest == storage->Separator )
            {
                ++rest;
            }
            // Looking a name up inside a non-directory gives -43, whether or not it is the last
            // name.
            if ( ( ( ( ObjectHolderStruct * )current->Holder )->Entry.Attributes & SolFS.SolFSFileAttribute.attrDirectory ) == 0u )
            {
                result = -43;
            }
            else if ( *rest == 0 && parentOnly != 0 )
            {
                *name = start;
                *length = ( uint )( path - start );
                // Stops without looking the last name up, so it may or may not exist; current
                // stays the directory and keeps its reference.
                break;
            }
            else
            {
                position = 0u;
                // Position 0 makes the scan start at the first slot of the directory.
                result = TStorageScanDirectory( storage, current, &position, start, ( uint )( path - start ), 0, &entry, &page, &slot );
                // A missing name with more names after it is -43, while a missing last name stays
                // -42. For 'a/b' with a absent, scanning the root for 'a' gives -42 and rest
                // points at 'b', so the result is -43.
                if ( result == -42 && *rest != 0 )
                {
                    result = -43;
                }
            }
            if ( result == 0 )
            {
                // Each step adds the child's reference and keeps the references already held on
                // the directories above it.
                TStorageGetObject( storage, current, &entry, page, slot, &child );
                current = child;
            }
        }
        if ( result != 0 )
        {
            // On failure the deepest object reached is given back, which releases the chain taken
            // so far.
            TStorageReturnObject( storage, current, 0 );
        }
        else
        {
            *storageObject = current;
        }
        return result;
    }

    // Begins an export on a path: takes the storage lock, finds the object (with parentOnly, the
    // directory of the last name) and starts a transaction when one is asked for.
    unsafe static int TStorageBegin( StorageStruct *storage, ushort *path, sbyte parentOnly, StorageObjectStruct **storageObject, ushort **name, uint *length, TransactionStruct **transaction )
    {
        // The lock is taken unconditionally and stays held on every return, errors included, so
        // every call must be paired with TStorageEnd.
        StoreEnterCriticalSection( storage->Lock );
        *storageObject = null;
        // Clearing *storageObject first means a failed lookup hands TStorageEnd a null object,
        // which it skips. -15 means the storage is not active.
        int result = storage->Active == 0 ? -15 : TStorageFindObject( storage, path, parentOnly, storageObject, name, length );
        if ( result == 0 && transaction != null )
        {
            // A transaction is only started once the path has resolved, so a failed lookup never
            // opens one.
            result = TStorageStartTransaction( storage, transaction, 1u );
        }
        return result;
    }

    // Ends it: commits or rolls back, gives the objects back and leaves the lock.
    unsafe static int TStorageEnd( StorageStruct *storage, StorageObjectStruct *storageObject, TransactionStruct *transaction, int result )
    {
        // The finished transaction's result replaces the operation's result. The transaction is
        // finished before the objects are given back and before the lock is left.
        if ( transaction != null )
        {
            result = TStorageFinish( storage, transaction, result );
        }
        if ( storageObject != null )
        {
            TStorageReturnObject( storage, storageObject, 0 );
        }
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    // Begins an export on the object page of the object a path names (for writing when a
    // transaction is asked for).
    unsafe static int TStorageBeginPage( StorageStruct *storage, ushort *fileName, StorageObjectStruct **storageObject, PageHolderStruct **holder, TransactionStruct **transaction )
    {
        int result = TStorageBegin( storage, fileName, 0, storageObject, null, null, transaction );
        if ( result == 0 )
        {
            // The page is fetched through the transaction when one was started, otherwise for
            // reading only. If this fails, the caller still passes the object to TStorageEnd.
            result = TStorageObjectPage( *storageObject, transaction != null ? *transaction : null, holder );
        }
        return result;
    }

    /// <summary>
    /// Copies an entry's name into buffer and terminates it. buffer must hold NameLength + 1
    /// characters, and the callers here pass PageSize bytes.
    /// </summary>
    unsafe static int TStorageEntryName( StorageStruct *storage, DirectoryEntryStruct *entry, ushort *buffer )
    {
        uint length = entry->NameLength;
        int result = 0;
        PageHolderStruct *holder = null;
        // A NameLength longer than a page can hold is cut to the 22 inline characters. For
        // example, with PagePayload 480 the limit is 240 characters.
        if ( length > storage->PagePayload / 2u )
        {
            length = 22u;
        }
        // Names of up to 22 characters live in the entry's 44-byte Name field. Longer ones are
        // read from the page NamePage points to, after that page's 32-byte header.
        if ( length <= 22u )
        {
            memmove( buffer, &entry->Name, length * 2u );
        }
        else
        {
            result = TStorageLoadPage( storage, entry->NamePage, &holder );
            if ( result == 0 )
            {
                memmove( buffer, ( byte * )holder->Data + 32, length * 2u );
                TStorageReleasePage( holder );
            }
        }
        // The terminator is written even when loading the name page failed.
        buffer[length] = 0;
        return result;
    }

    // Looks through a directory's slots from *position on: for the entry with a name, or (name
    // null) for the next used slot, or with vacant for the next free one. -42 when there is none;
    // *page is then the last page of the chain (0 for none) and *position the number of slots.
    unsafe static int TStorageScanDirectory( StorageStruct *storage, StorageObjectStruct *directory, uint *position, ushort *name, uint length, sbyte vacant, DirectoryEntryStruct *entry, uint *page, uint *slot )
    {
        // Entries are 64 bytes, so a page holds PagePayload / 64 of them; 448 payload bytes give
        // 7.
        uint perPage = storage->PagePayload / 64u, sequence = 0u, index = 0u;
        PageHolderStruct *holder = null;
        // If the directory's object page cannot be read, that error is returned. An empty chain
        // (first page 0) ends as -42 with *page 0.
        int result = TStorageObjectFirstPage( directory, &index );
        ushort *buffer = ( ushort * )malloc( storage->PageSize );
        *page = 0u;
        if ( result == 0 )
        {
            result = -42;
        }
        while ( index != 0u && result == -42 )
        {
            // A page read error ends the scan with that error in place of -42.
            int loaded = TStorageLoadPage( storage, index, &holder );
            if ( loaded != 0 )
            {
                result = loaded;
                break;
            }
            *page = index;
            DirectoryEntryStruct *entries = ( DirectoryEntryStruct * )( ( byte * )holder->Data + 32 );
            // The start index turns the absolute *position into a slot of this page; pages wholly
            // before it are loaded but skipped. With 7 per page and *position 9, page 0 starts at
            // slot 9 and checks nothing, and page 1 starts at slot 2.
            for ( uint i = *position > sequence * perPage ? *position - sequence * perPage : 0u; i < perPage && result == -42; ++i )
            {
                DirectoryEntryStruct *current = entries + i;
                // With vacant set, only free slots (ObjectId 0) match. Otherwise a used slot
                // matches when name is null, or when the lengths are equal and the loaded name
                // compares equal. The cheap length test runs before any name page is read.
                if ( vacant != 0 ? current->ObjectId == 0u : current->ObjectId != 0u && ( name == null || ( current->NameLength == length && TStorageEntryName( storage, current, buffer ) == 0 && TStorageCompareNames( storage, name, buffer, length ) == 0 ) ) )
                {
                    *entry = *current;
                    *slot = i;
                    *position = sequence * perPage + i;
                    // On a match *position is absolute: slot 4 of page 1 with 7 slots per page
                    // gives 11.
                    result = 0;
                }
            }
            // Next is read before the page is released. The loop ends on a match or at a next page
            // of 0.
            index = ( ( BasePageHeaderStruct * )holder->Data )->Next;
            TStorageReleasePage( holder );
            ++sequence;
        }
        if ( result == -42 )
        {
            *position = sequence * perPage;
        }
        free( buffer );
        return result;
    }

    // Puts an entry with its name into a free slot of a directory, adding a directory page when
    // there is none.
    unsafe static int TStorageAddEntry( StorageStruct *storage, TransactionStruct *transaction, StorageObjectStruct *directory, DirectoryEntryStruct *entry, ushort *name, uint length, uint *entryPage, uint *entryIndex )
    {
        // A name must have between 1 and PagePayload / 2 characters, the most a name page can
        // hold. Anything else is -46 before anything is written.
        if ( length == 0u || length > storage->PagePayload / 2u )
        {
            return -46;
        }
        uint position = 0u, page = 0u, slot = 0u;
        DirectoryEntryStruct found;
        PageHolderStruct *holder = null;
        // Looks for the first free slot, starting at slot 0.
        int result = TStorageScanDirectory( storage, directory, &position, null, 0u, 1, &found, &page, &slot );
        if ( result == -42 )
        {
            // With no free slot, a type-33 page is added. position / perPage is its place in the
            // chain: 14 slots in two full 7-slot pages give sequence 2.
            result = TStorageAllocPage( storage, transaction, 33, directory->ObjectId, directory->ObjectId, position / ( storage->PagePayload / 64u ), &holder );
            if ( result == 0 )
            {
                uint added = holder->PageIndex;
                TStorageReleasePage( holder );
                // The new page is linked from the last page's Next field at offset 8. For a
                // directory with no pages yet, it is linked from offset 28 of the object page,
                // which TStorageObjectFirstPage reads.
                result = TStorageSetReference( storage, transaction, page != 0u ? page : directory->ObjectPage, page != 0u ? 8u : 28u, added );
                page = added;
                slot = 0u;
            }
        }
        // The inline Name always gets the first 22 characters, zero-padded, even when the full
        // name goes to a name page.
        new Span<byte>( &entry->Name, 44 ).Clear();
        memmove( &entry->Name, name, Math.Min( length, 22u ) * 2u );
        entry->NameLength = length;
        entry->NamePage = 0u;
        // A long name gets its own type-31 page, tied to the directory and the entry's object,
        // that holds the full name after the header.
        if ( result == 0 && length > 22u )
        {
            result = TStorageAllocPage( storage, transaction, 31, directory->ObjectId, entry->ObjectId, 0u, &holder );
            if ( result == 0 )
            {
                memmove( ( byte * )holder->Data + 32, name, length * 2u );
                entry->NamePage = holder->PageIndex;
                TStorageReleasePage( holder );
            }
        }
        if ( result == 0 )
        {
            // The directory page is fetched for writing through the transaction and the entry is
            // stored in its slot. entryPage and entryIndex are set only on success.
            result = TStorageGetPage( storage, transaction, page, &holder );
        }
        if ( result == 0 )
        {
            ( ( DirectoryEntryStruct * )( ( byte * )holder->Data + 32 ) )[slot] = *entry;
            TStorageReleasePage( holder );
            *entryPage = page;
            *entryIndex = slot;
        }
        return result;
    }

    /// <summary>
    /// Clears the directory slot that an object's holder points to, freeing its long-name page
    /// first. A zeroed slot has ObjectId 0, so later scans with vacant find it as free.
    /// </summary>
    unsafe static int TStorageRemoveEntry( StorageStruct *storage, TransactionStruct *transaction, ObjectHolderStruct *holder )
    {
        PageHolderStruct *page = null;
        int result = TStorageGetPage( storage, transaction, holder->EntryPage, &page );
        if ( result == 0 )
        {
            DirectoryEntryStruct *entry = ( DirectoryEntryStruct * )( ( byte * )page->Data + 32 ) + holder->EntryIndex;
            if ( entry->NamePage != 0u )
            {
                result = TStorageFreePage( storage, transaction, entry->NamePage );
            }
            new Span<byte>( entry, 64 ).Clear();
            TStorageReleasePage( page );
        }
        return result;
    }

    // The object's page, for reading, or for writing when a transaction is given.
    unsafe static int TStorageObjectPage( StorageObjectStruct *storageObject, TransactionStruct *transaction, PageHolderStruct **holder )
    {
        return TStorageGetPage( ( StorageStruct * )storageObject->Storage, transaction, storageObject->ObjectPage, holder );
    }

    /// <summary>
    /// The uint at offset 28 of an object page is the first page of the object's directory chain, 0
    /// when it has none.
    /// </summary>
    unsafe static int TStorageObjectFirstPage( StorageObjectStruct *storageObject, uint *first )
    {
        PageHolderStruct *holder = null;
        int result = TStorageObjectPage( storageObject, null, &holder );
        if ( result == 0 )
        {
            *first = *( uint * )( ( byte * )holder->Data + 28 );
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Tags in an object page: { ushort Type; ushort Size; int A; int B; data } from offset 36 to
    // the end offset kept at 32. User tags (6) are told apart by A.
    unsafe static byte *TStorageFindTag( byte *page, ushort type, uint id )
    {
        // end is the byte offset just past the last tag. A fresh object page starts with 36,
        // meaning no tags.
        uint end = *( ushort * )( page + 32 );
        for ( uint offset = 36u; offset + 12u <= end; )
        {
            byte *tag = page + offset;
            uint size = *( ushort * )( tag + 2 );
            // A size below the 12-byte tag header stops the walk, so a zero size cannot make it
            // loop forever.
            if ( size < 12u )
            {
                break;
            }
            // For types other than 6 the first tag of that type is returned and id is ignored.
            if ( *( ushort * )tag == type && ( type != 6 || *( uint * )( tag + 4 ) == id ) )
            {
                return tag;
            }
            offset += size;
        }
        return null;
    }

    unsafe static void TStorageRemoveTag( byte *page, byte *tag )
    {
        ushort *end = ( ushort * )( page + 32 );
        uint size = *( ushort * )( tag + 2 );
        // Tags after the removed one are shifted down over it, so the offsets of later tags
        // change.
        memmove( tag, tag + size, ( uint )( page + *end - tag - size ) );
        *end = ( ushort )( *end - size );
    }

    // Puts a tag in place of the one of its type (and id); -50 when it does not fit in the page.
    unsafe static int TStorageSetTag( StorageStruct *storage, byte *page, ushort type, uint a, uint b, void *data, uint length )
    {
        // Tag sizes include the 12-byte header and round up to a multiple of 4: 5 data bytes give
        // 20, and 36 give 48.
        uint size = ( 12u + length + 3u ) & ~3u;
        byte *tag = TStorageFindTag( page, type, a );
        ushort *end = ( ushort * )( page + 32 );
        // Room is checked against PageSize as if the old tag were already gone. A failed check
        // leaves the page untouched.
        if ( *end - ( tag != null ? *( ushort * )( tag + 2 ) : 0u ) + size > storage->PageSize )
        {
            return -50;
        }
        // A replaced tag is removed and the new one appended at the end, so it moves behind the
        // others.
        if ( tag != null )
        {
            TStorageRemoveTag( page, tag );
        }
        tag = page + *end;
        // Padding bytes are zeroed; with data null the whole data area stays zero.
        new Span<byte>( tag, ( int )size ).Clear();
        *( ushort * )tag = type;
        *( ushort * )( tag + 2 ) = ( ushort )size;
        *( uint * )( tag + 4 ) = a;
        *( uint * )( tag + 8 ) = b;
        if ( data != null )
        {
            memmove( tag + 12, data, length );
        }
        *end = ( ushort )( *end + size );
        return 0;
    }

    /// <summary>
    /// Returns the current UTC time from GetSystemTime as an OLE Automation date, the double format
    /// the object-page times hold.
    /// </summary>
    unsafe static double StoreNow()
    {
        _SYSTEMTIME time;
        GetSystemTime( &time );
        return new DateTime( time.wYear, time.wMonth, time.wDay, time.wHour, time.wMinute, time.wSecond, time.wMilliseconds ).ToOADate();
    }

    // A new object page: no data yet, and tag 0 with the attributes, the times and size 0.
    unsafe static void TStorageInitObjectPage( StorageStruct *storage, PageHolderStruct *holder, uint attributes )
    {
        byte *page = ( byte * )holder->Data;
        *( ushort * )( page + 32 ) = 36;
        // With end at 36, the info tag is appended first, at offset 36 with size 48. Its 36 zeroed
        // data bytes are then filled through fixed offsets: attributes at 48 (tag + 12), times at
        // 52, 60 and 68 (tag + 16, 24, 32), and a size at 76 (tag + 40) left at 0.
        TStorageSetTag( storage, page, 0, 0u, 0u, null, 36u );
        double *times = ( double * )( page + 52 );
        *( uint * )( page + 48 ) = attributes;
        times[0] = times[1] = times[2] = StoreNow();
    }

    unsafe static byte *TStorageInfoTag( PageHolderStruct *holder )
    {
        // Callers use the result without a null check and rely on every object page having tag 0
        // from TStorageInitObjectPage.
        return TStorageFindTag( ( byte * )holder->Data, 0, 0u );
    }

    // Makes a new object in a directory (-44 when the name is taken): its object page and entry.
    unsafe static int TStorageCreateObject( StorageStruct *storage, TransactionStruct *transaction, StorageObjectStruct *directory, ushort *name, uint length, uint attributes, StorageObjectStruct **storageObject )
    {
        StorageHeaderStruct *header = TStorageHeader( storage );
        DirectoryEntryStruct entry = default;
        PageHolderStruct *holder = null;
        uint page = 0u, slot = 0u, position = 0u;
        // An existing name gives -44 and any read error is passed on; only -42 lets creation go
        // ahead.
        int result = TStorageScanDirectory( storage, directory, &position, name, length, 0, &entry, &page, &slot );
        if ( result != -42 )
        {
            return result == 0 ? -44 : result;
        }
        entry = default;
        // The new id is header->NextObjectId, which is advanced only after its object page has
        // been allocated.
        entry.ObjectId = header->NextObjectId;
        entry.Attributes = attributes;
        result = TStorageAllocPage( storage, transaction, 32, directory->ObjectId, entry.ObjectId, 0u, &holder );
        if ( result == 0 )
        {
            header->NextObjectId++;
            entry.ObjectPage = holder->PageIndex;
            // The object page is filled in before the entry pointing to it is added.
            TStorageInitObjectPage( storage, holder, attributes );
            TStorageReleasePage( holder );
            result = TStorageAddEntry( storage, transaction, directory, &entry, name, length, &page, &slot );
        }
        if ( result == 0 )
        {
            // The new object comes back with one reference, and directory as its parent.
            TStorageGetObject( storage, directory, &entry, page, slot, storageObject );
        }
        return result;
    }

    // Writes an object's attributes into its entry and its object page.
    unsafe static int TStorageSetAttributes( StorageStruct *storage, TransactionStruct *transaction, StorageObjectStruct *storageObject, uint attributes )
    {
        ObjectHolderStruct *holder = ( ObjectHolderStruct * )storageObject->Holder;
        PageHolderStruct *page = null;
        holder->Entry.Attributes = attributes;
        // Attributes sit 8 bytes into a 64-byte entry after the page's 32-byte header, so slot 3
        // is at 40 + 192 = 232. EntryPage 0 marks the root, whose entry in page 0 is written at
        // 180 instead.
        int result = TStorageSetReference( storage, transaction, holder->EntryPage, holder->EntryPage == 0u ? 180u : 40u + holder->EntryIndex * 64u, attributes );
        if ( result == 0 )
        {
            result = TStorageObjectPage( storageObject, transaction, &page );
        }
        if ( result == 0 )
        {
            *( uint * )( TStorageInfoTag( page ) + 12 ) = attributes;
            TStorageReleasePage( page );
        }
        return result;
    }

    unsafe public static int TStorageCreateDirectory( StorageStruct *storage, ushort *directoryName )
    {
        StorageObjectStruct *directory = null, created = null;
        TransactionStruct *transaction = null;
        ushort *name = null;
        uint length = 0u;
        // parentOnly 1 resolves the parent directory and yields the last name as the one to
        // create.
        int result = TStorageBegin( storage, directoryName, 1, &directory, &name, &length, &transaction );
        if ( result == 0 )
        {
            result = TStorageCreateObject( storage, transaction, directory, name, length, SolFS.SolFSFileAttribute.attrDirectory, &created );
        }
        // created lies below directory, so passing it in directory's place lets one
        // TStorageReturnObject release the new object and the directories above it.
        return TStorageEnd( storage, created != null ? created : directory, transaction, result );
    }

    // Creates each missing directory of the path.
    unsafe public static int StorageForceCreateDirectories( int storage, ushort *path )
    {
        if ( storage == 0 || path == null )
        {
            return -24;
        }
        uint length = wcslen( path );
        ushort *copy = StoreWideStrNNew( path, length );
        int result = 0;
        // Every prefix ending at a separator, and then the whole path, is created in turn.
        // Starting at 1 keeps a lone leading separator from being a prefix; for 'a/b' the calls
        // are 'a' then 'a/b'.
        for ( uint i = 1u; result == 0 && i <= length; ++i )
        {
            if ( i == length || copy[i] == ( ( StorageStruct * )storage )->Separator )
            {
                ushort saved = copy[i];
                copy[i] = 0;
                result = TStorageCreateDirectory( ( StorageStruct * )storage, copy );
                // -44 (already there) and -46 (no last name, as for '/') are not errors here. Any
                // other result, such as -43 when a file sits in the path, stops the loop.
                if ( result == -44 || result == -46 )
                {
                    result = 0;
                }
                // The character is put back so that later prefixes see the full path.
                copy[i] = saved;
            }
        }
        free( copy );
        return result;
    }

    // Deletes a file or an empty directory (-45 when it is not empty, -10 while it is in use).
    unsafe public static int TStorageDeleteObject( StorageStruct *storage, ushort *fileName )
    {
        StorageObjectStruct *storageObject;
        TransactionStruct *transaction = null;
        DirectoryEntryStruct entry = default;
        uint position = 0u, page = 0u, slot = 0u, first = 0u;
        int result = TStorageBegin( storage, fileName, 0, &storageObject, null, null, &transaction );
        if ( result == 0 )
        {
            ObjectHolderStruct *holder = ( ObjectHolderStruct * )storageObject->Holder;
            bool directory = ( holder->Entry.Attributes & SolFS.SolFSFileAttribute.attrDirectory ) != 0u;
            // Only directories are scanned, for any used slot; a file counts as empty.
            int scanned = directory ? TStorageScanDirectory( storage, storageObject, &position, null, 0u, 0, &entry, &page, &slot ) : -42;
            // Parent 0 is the root, which cannot be deleted; this is checked before emptiness.
            if ( storageObject->Parent == 0 )
            {
                result = -24;
            }
            else if ( scanned != -42 )
            {
                result = scanned == 0 ? -45 : scanned;
            }
            else if ( storageObject->RefCount > 1 || storageObject->OpenHandlers != 0 )
            {
                // One reference belongs to this call, so more than one, or any open handler, means
                // the object is in use.
                result = -10;
            }
            else if ( directory )
            {
                // A directory's page chain is truncated to nothing; for a file, the data size is
                // cut to 0 instead.
                result = TStorageObjectFirstPage( storageObject, &first );
                if ( result == 0 )
                {
                    result = TStorageTruncateChain( storage, transaction, &first, 0u );
                }
            }
            else
            {
                result = TStorageObjectInternalSetDataSize( storageObject, 0ul, 0, transaction );
            }
            if ( result == 0 )
            {
                // The object page is then freed and the entry removed, all within the transaction
                // that TStorageEnd finishes with this result.
                result = TStorageFreePage( storage, transaction, storageObject->ObjectPage );
            }
            if ( result == 0 )
            {
                result = TStorageRemoveEntry( storage, transaction, holder );
            }
        }
        return TStorageEnd( storage, storageObject, transaction, result );
    }

    unsafe public static int TStorageFileExists( StorageStruct *storage, ushort *fileName, sbyte *exists )
    {
        StorageObjectStruct *storageObject;
        int result = TStorageBegin( storage, fileName, 0, &storageObject, null, null, null );
        *exists = ( sbyte )( result == 0 ? 1 : 0 );
        // A missing name, or a missing directory on the way, is a successful answer of false.
        // Other errors are returned with *exists 0.
        if ( result == -42 || result == -43 )
        {
            result = 0;
        }
        return TStorageEnd( storage, storageObject, null, result );
    }

    // Renames or moves a file or directory (-44 onto an existing name).
    unsafe public static int TStorageMoveFile( StorageStruct *storage, ushort *oldFileName, ushort *newFileName, sbyte flags )
    {
        StorageObjectStruct *storageObject, directory = null;
        TransactionStruct *transaction = null;
        DirectoryEntryStruct entry = default;
        ushort *name = null;
        uint length = 0u, position = 0u, page = 0u, slot = 0u;
        int result = TStorageBegin( storage, oldFileName, 0, &storageObject, null, null, &transaction );
        if ( result == 0 )
        {
            // The destination is resolved to its directory and last name. This adds references on
            // that directory and on those above it, which are given back below.
            result = TStorageFindObject( storage, newFileName, 1, &directory, &name, &length );
        }
        if ( result == 0 )
        {
            // Walking from the destination directory up through Parent finds the moved object when
            // the destination lies inside it. Moving 'a' to 'a/b/c' meets 'a' as the parent of
            // 'a/b' and gives -24.
            for ( StorageObjectStruct *above = directory; above != null && result == 0; above = ( StorageObjectStruct * )above->Parent )
            {
                result = above == storageObject ? -24 : 0;
            }
            // The object holds one reference from this call; more means it is in use elsewhere.
            if ( result == 0 && storageObject->RefCount > 1 )
            {
                result = -10;
            }
            if ( result == 0 )
            {
                result = TStorageScanDirectory( storage, directory, &position, name, length, 0, &entry, &page, &slot );
                // An existing destination name is -44, including the object's own current name in
                // the same directory; not found is the go-ahead.
                result = result == 0 ? -44 : ( result == -42 ? 0 : result );
            }
            ObjectHolderStruct *holder = ( ObjectHolderStruct * )storageObject->Holder;
            // The cached entry keeps ObjectId, attributes and object page; TStorageAddEntry
            // rewrites its name fields.
            entry = holder->Entry;
            if ( result == 0 )
            {
                result = TStorageRemoveEntry( storage, transaction, holder );
            }
            if ( result == 0 )
            {
                result = TStorageAddEntry( storage, transaction, directory, &entry, name, length, &page, &slot );
            }
            if ( result == 0 )
            {
                // The object page records its directory's id at offset 12, which is rewritten here
                // to the new directory's id.
                result = TStorageSetReference( storage, transaction, storageObject->ObjectPage, 12u, directory->ObjectId );
            }
            // The destination's references are given back on success and failure alike, while
            // TStorageBegin's lock is still held.
            TStorageReturnObject( storage, directory, 0 );
        }
        return TStorageEnd( storage, storageObject, transaction, result );
    }

    unsafe public static int TStorageGetFileAttributes( StorageStruct *storage, ushort *fileName, uint *attributes )
    {
        StorageObjectStruct *storageObject;
        // Attributes come from the entry copy cached in the holder, without reading a page.
        int result = TStorageBegin( storage, fileName, 0, &storageObject, null, null, null );
        if ( result == 0 )
        {
            *attributes = ( ( ObjectHolderStruct * )storageObject->Holder )->Entry.Attributes;
        }
        return TStorageEnd( storage, storageObject, null, result );
    }

    // Keeps the engine's attribute bits and replaces the caller's (64 and up).
    unsafe public static int TStorageSetFileAttributes( StorageStruct *storage, ushort *fileName, uint attributes )
    {
        StorageObjectStruct *storageObject;
        TransactionStruct *transaction = null;
        int result = TStorageBegin( storage, fileName, 0, &storageObject, null, null, &transaction );
        if ( result == 0 )
        {
            uint current = ( ( ObjectHolderStruct * )storageObject->Holder )->Entry.Attributes;
            // Example: a current value of 0x11 and a request of 0x41 give 0x11 | 0x40 = 0x51, so
            // the low six bits of the request have no effect.
            result = TStorageSetAttributes( storage, transaction, storageObject, ( current & 63u ) | ( attributes & ~63u ) );
        }
        return TStorageEnd( storage, storageObject, transaction, result );
    }

    unsafe public static int TStorageInternalGetFileTimes( StorageStruct *storage, ushort *fileName, double *creation, double *modification, double *lastAccess, uint which )
    {
        StorageObjectStruct *storageObject;
        PageHolderStruct *holder = null;
        int result = TStorageBeginPage( storage, fileName, &storageObject, &holder, null );
        if ( result == 0 )
        {
            // Each non-null output pointer receives its time from the info tag, at offsets 16, 24
            // and 32.
            double *times = ( double * )( TStorageInfoTag( holder ) + 16 );
            if ( creation != null )
            {
                *creation = times[0];
            }
            if ( modification != null )
            {
                *modification = times[1];
            }
            if ( lastAccess != null )
            {
                *lastAccess = times[2];
            }
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, storageObject, null, result );
    }

    // Sets the times that which names: 1 creation, 2 modification, 4 last access.
    unsafe public static int TStorageInternalSetFileTimes( StorageStruct *storage, ushort *fileName, double creation, double modification, double lastAccess, uint which )
    {
        StorageObjectStruct *storageObject;
        TransactionStruct *transaction = null;
        PageHolderStruct *holder = null;
        // The object page is taken for writing through the transaction.
        int result = TStorageBeginPage( storage, fileName, &storageObject, &holder, &transaction );
        if ( result == 0 )
        {
            double *times = ( double * )( TStorageInfoTag( holder ) + 16 );
            // Example: which 5 sets the creation and last-access times and leaves modification as
            // it was.
            if ( ( which & 1u ) != 0u )
            {
                times[0] = creation;
            }
            if ( ( which & 2u ) != 0u )
            {
                times[1] = modification;
            }
            if ( ( which & 4u ) != 0u )
            {
                times[2] = lastAccess;
            }
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, storageObject, transaction, result );
    }

    // With tagData null only the size is returned; -49 for a missing tag, -50 for a short buffer.
    unsafe public static int TStorageGetFileTag( StorageStruct *storage, ushort *fileName, ushort tagId, void *tagData, uint *tagDataLength )
    {
        StorageObjectStruct *storageObject;
        PageHolderStruct *holder = null;
        int result = TStorageBeginPage( storage, fileName, &storageObject, &holder, null );
        if ( result == 0 )
        {
            byte *tag = TStorageFindTag( ( byte * )holder->Data, 6, tagId );
            // B of a user tag is its data length, as TStorageSetFileTag stores it.
            uint size = tag != null ? *( uint * )( tag + 8 ) : 0u;
            if ( tag == null )
            {
                result = -49;
            }
            else if ( tagData != null && *tagDataLength < size )
            {
                // A short buffer gives -50 and nothing is copied, but *tagDataLength still
                // receives the size needed. A missing tag sets it to 0.
                result = -50;
            }
            else if ( tagData != null )
            {
                memmove( tagData, tag + 12, size );
            }
            *tagDataLength = size;
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, storageObject, null, result );
    }

    unsafe public static int TStorageSetFileTag( StorageStruct *storage, ushort *fileName, ushort tagId, void *tagData, uint tagDataLength )
    {
        StorageObjectStruct *storageObject;
        TransactionStruct *transaction = null;
        PageHolderStruct *holder = null;
        int result = TStorageBeginPage( storage, fileName, &storageObject, &holder, &transaction );
        if ( result == 0 )
        {
            // A is the tag id and B the data length. Replacing a tag with the same id moves it to
            // the end, or gives -50 if the new size does not fit.
            result = TStorageSetTag( storage, ( byte * )holder->Data, 6, tagId, tagDataLength, tagData, tagDataLength );
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, storageObject, transaction, result );
    }

    unsafe public static int TStorageDeleteFileTag( StorageStruct *storage, ushort *fileName, ushort tagId )
    {
        StorageObjectStruct *storageObject;
        TransactionStruct *transaction = null;
        PageHolderStruct *holder = null;
        int result = TStorageBeginPage( storage, fileName, &storageObject, &holder, &transaction );
        if ( result == 0 )
        {
            // Removing a tag shifts the later tags down; -49 when no user tag has this id.
            byte *tag = TStorageFindTag( ( byte * )holder->Data, 6, tagId );
            if ( tag == null )
            {
                result = -49;
            }
            else
            {
                TStorageRemoveTag( ( byte * )holder->Data, tag );
            }
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, storageObject, transaction, result );
    }

    // A link is an object with attributes file and link and its destination in tag 5.
    unsafe public static int TStorageLink( StorageStruct *storage, ushort *linkName, ushort *destinationName )
    {
        StorageObjectStruct *directory = null, created = null;
        TransactionStruct *transaction = null;
        PageHolderStruct *holder = null;
        ushort *name = null;
        uint length = 0u;
        if ( destinationName == null )
        {
            // A null destination is refused before the storage lock is taken, so no TStorageEnd is
            // needed.
            return -24;
        }
        int result = TStorageBegin( storage, linkName, 1, &directory, &name, &length, &transaction );
        if ( result == 0 )
        {
            result = TStorageCreateObject( storage, transaction, directory, name, length, SolFS.SolFSFileAttribute.attrFile | SolFS.SolFSFileAttribute.attrSymLink, &created );
        }
        if ( result == 0 )
        {
            result = TStorageObjectPage( created, transaction, &holder );
        }
        if ( result == 0 )
        {
            // The destination is stored with its terminator, in (n + 1) * 2 bytes: 'abc' takes 8
            // data bytes and a 20-byte tag.
            result = TStorageSetTag( storage, ( byte * )holder->Data, 5, 0u, 0u, destinationName, ( wcslen( destinationName ) + 1u ) * 2u );
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, created != null ? created : directory, transaction, result );
    }

    // Returns a copy of the destination (the caller frees it); -51 for an object that is no link.
    unsafe public static int TStorageGetLinkDestination( StorageStruct *storage, ushort *linkName, ushort **destinationName )
    {
        StorageObjectStruct *storageObject;
        PageHolderStruct *holder = null;
        int result = TStorageBeginPage( storage, linkName, &storageObject, &holder, null );
        if ( result == 0 )
        {
            // An object page without tag 5 is reported as -51. Otherwise a copy of the string in
            // the tag's data is written through destinationName.
            byte *tag = TStorageFindTag( ( byte * )holder->Data, 5, 0u );
            if ( tag == null )
            {
                result = -51;
            }
            else
            {
                *( int * )destinationName = ( int )StoreWideStrNNew( ( ushort * )( tag + 12 ), wcslen( ( ushort * )( tag + 12 ) ) );
            }
            TStorageReleasePage( holder );
        }
        return TStorageEnd( storage, storageObject, null, result );
    }

    // The mask is a path whose last name may hold wildcards; the enumerator keeps the directory
    // until FindClose.
    unsafe public static int TStorageFindFirst( StorageStruct *storage, StorageSearchStruct *search, ushort *mask, uint attributes, uint flags, uint reserved )
    {
        StorageObjectStruct *directory;
        ushort *name = null;
        uint length = 0u;
        // SearchHandle is cleared first, so a failed call leaves no handle behind.
        search->SearchHandle = 0;
        // parentOnly makes the mask's last name the pattern and resolves the directory that holds
        // it. A mask made only of separators gives -46.
        int result = TStorageBegin( storage, mask, 1, &directory, &name, &length, null );
        if ( result == 0 )
        {
            // The zeroed enumerator starts at EntryIndex 0 and keeps the whole mask, from which
            // TStorageEnumeratorGetNext takes the prefix and the pattern.
            StorageEnumeratorStruct *enumerator = ( StorageEnumeratorStruct * )StoreAllocZero( 28u );
            enumerator->Storage = ( int )storage;
            enumerator->Mask = ( int )StoreWideStrNNew( mask, wcslen( mask ) );
            enumerator->Directory = ( int )directory;
            enumerator->Attributes = attributes;
            enumerator->Flags = flags;
            search->SearchHandle = ( int )enumerator;
            // Clearing directory keeps TStorageEnd from giving back the directory's references;
            // from here the enumerator holds them.
            directory = null;
            // This call enters storage->Lock again while TStorageBegin still holds it, so that
            // lock must let the same thread enter twice.
            result = TStorageEnumeratorGetNext( enumerator, search );
        }
        result = TStorageEnd( storage, directory, null, result );
        // With no first match (-12), the search is closed at once.
        if ( result == -12 )
        {
            TStorageFindClose( storage, search );
        }
        return result;
    }

    // The next entry whose name matches the mask and whose attributes share a bit with the
    // search's; -12 when there is none.
    unsafe public static int TStorageEnumeratorGetNext( StorageEnumeratorStruct *enumerator, StorageSearchStruct *search )
    {
        StorageStruct *storage = ( StorageStruct * )enumerator->Storage;
        // pattern is moved back to just after the last separator; everything before it is the
        // directory prefix.
        ushort *mask = ( ushort * )enumerator->Mask, pattern = mask + wcslen( mask );
        ushort *any = stackalloc ushort[2];
        ushort *name = ( ushort * )malloc( storage->PageSize );
        DirectoryEntryStruct entry = default;
        PageHolderStruct *holder = null;
        uint page = 0u, slot = 0u;
        int result;
        // An empty pattern, as for a mask ending in a separator, is replaced by the one-character
        // mask '*'.
        any[0] = 42;
        any[1] = 0;
        while ( pattern > mask && pattern[-1] != storage->Separator )
        {
            --pattern;
        }
        StoreEnterCriticalSection( storage->Lock );
        // Entries are skipped until one shares an attribute bit with the search and its name
        // matches. A search with attributes 0 therefore matches nothing and ends with -12.
        do
        {
            // Scanning from EntryIndex returns the next used slot and moves EntryIndex onto it;
            // the increment below makes the next call start past it.
            result = TStorageScanDirectory( storage, ( StorageObjectStruct * )enumerator->Directory, &enumerator->EntryIndex, null, 0u, 0, &entry, &page, &slot );
            if ( result == 0 )
            {
                result = TStorageEntryName( storage, &entry, name );
                enumerator->EntryIndex++;
            }
        } while ( result == 0 && ( ( entry.Attributes & enumerator->Attributes ) == 0u || IsMatchMask( name, *pattern != 0 ? pattern : any, storage->CaseSensitive ) == 0 ) );
        if ( result == 0 )
        {
            result = TStorageLoadPage( storage, entry.ObjectPage, &holder );
        }
        if ( result == 0 )
        {
            uint prefix = ( uint )( pattern - mask ), length = wcslen( name );
            ushort *full = ( ushort * )malloc( ( prefix + length + 2u ) * 2u );
            memmove( full, mask, prefix * 2u );
            if ( prefix == 0u )
            {
                full[prefix++] = storage->Separator;
            }
            memmove( full + prefix, name, ( length + 1u ) * 2u );
            // Strings from the previous result are freed before being replaced.
            free( ( void * )search->FullName );
            free( ( void * )search->FileName );
            search->FullName = ( int )full;
            search->FileName = ( int )StoreWideStrNNew( name, length );
            search->Attributes = ( int )entry.Attributes;
            // Times and size are read from the info tag of the entry's object page, at the offsets
            // TStorageInitObjectPage set up.
            byte *info = TStorageInfoTag( holder );
            search->Creation = *( double * )( info + 16 );
            search->Modification = *( double * )( info + 24 );
            search->LastAccess = *( double * )( info + 32 );
            search->FileSize = *( long * )( info + 40 );
            TStorageReleasePage( holder );
        }
        StoreLeaveCriticalSection( storage->Lock );
        free( name );
        // Running off the end of the directory is reported as -12.
        return result == -42 ? -12 : result;
    }

    /// <summary>
    /// Frees the enumerator's copy of the mask and then the enumerator itself.
    /// </summary>
    unsafe public static void TStorageEnumeratorDestroy( StorageEnumeratorStruct *enumerator )
    {
        free( ( void * )enumerator->Mask );
        free( enumerator );
    }
}
