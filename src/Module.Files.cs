/*
 * Reads, writes and resizes file data stored as chains of data pages, and opens, seeks, flushes
 * and closes the handlers that reach it. Each public entry point takes storage->Lock and goes
 * through TStorageHandlerIO, which sends compressed files to their clusters and all other files to
 * TStorageDataChainIO. TStorageDataChainIO finds the chain's first page and hands it to
 * TStorageChainIO, which walks the pages. Open handlers are kept in storage->Handlers; opening
 * checks the share-deny flags against that list, and closing takes the handler out of it. Changes
 * run inside a transaction started by TStorageHandlerStart, and each one is ended with
 * TStorageFinish.
 */
using System;

// File data and file handlers: data pages chained from the object page (root data from page
// 1), read and written through the handlers that TStorageCreateFile and TStorageOpenRootData
// open.
internal partial class Module
{
    // Reads or writes count bytes at offset in the chain that starts at *first: data pages of one
    // object, through the handler's encryption when crypt is set. Writing past the end of the
    // chain adds pages; reading past it gives zeros. A cursor remembers the last page reached.
    unsafe static int TStorageChainIO( StorageStruct *storage, TransactionStruct *transaction, StorageFileHandlerStruct *handler, uint objectId, uint *first, ulong offset, byte *buffer, uint count, sbyte write, sbyte crypt, uint *cursor )
    {
        // sequence is the index of the page holding offset, and within is the byte inside that
        // page. For example, with a payload of 1000 and an offset of 2500, sequence is 2 and
        // within is 500.
        uint payload = storage->PagePayload, sequence = ( uint )( offset / payload ), within = ( uint )( offset % payload );
        uint page = *first, at = 0u, previous = 0u;
        // A one-page scratch buffer for decrypted content, allocated only when crypt is set.
        byte *plain = crypt != 0 ? ( byte * )StoreAllocZero( payload ) : null;
        int result = 0;
        PageHolderStruct *holder = null;
        // cursor[0] holds a page sequence and cursor[1] a page index. The cursor is used only when
        // its sequence is not past the target. The page is reloaded and its type (34), object id
        // and sequence are checked, so a cursor whose page has been reused falls back to walking
        // from *first.
        if ( cursor != null && cursor[1] != 0u && cursor[0] <= sequence && TStorageLoadPage( storage, cursor[1], &holder ) == 0 )
        {
            BasePageHeaderStruct *header = ( BasePageHeaderStruct * )holder->Data;
            if ( header->Type == 34 && header->ObjectId == objectId && header->Sequence == cursor[0] )
            {
                page = cursor[1];
                at = cursor[0];
            }
            TStorageReleasePage( holder );
        }
        // Each pass either appends a missing page or visits one page. Pages before sequence are
        // visited only to follow their Next link.
        while ( result == 0 && count > 0u )
        {
            if ( page == 0u )
            {
                if ( write == 0 )
                {
                    // Reading past the chain's end fills the rest of the buffer with zeros and
                    // still returns success.
                    new Span<byte>( buffer, ( int )count ).Clear();
                    break;
                }
                // Appends a page of type 34 whose sequence is at. The continue below sends the
                // loop back to process this new page as an ordinary chain page.
                result = TStorageAllocPage( storage, transaction, 34, objectId, objectId, at, &holder );
                if ( result == 0 )
                {
                    page = holder->PageIndex;
                    if ( crypt != 0 )
                    {
                        // The new page's payload is set from an all-zero plain block, passed
                        // through TStorageCrypt in the same direction the write path uses, so it
                        // reads back as zeros.
                        new Span<byte>( plain, ( int )payload ).Clear();
                        result = TStorageCrypt( storage, handler, plain, ( byte * )holder->Data + 32, objectId, at, 1 );
                    }
                    TStorageReleasePage( holder );
                }
                // previous is zero only when the chain was empty, so the new page becomes the
                // first page and the caller sees *first change. Otherwise the previous page's
                // reference at byte 8 is pointed at the new page.
                if ( result == 0 && previous == 0u )
                {
                    *first = page;
                }
                else if ( result == 0 )
                {
                    result = TStorageSetReference( storage, transaction, previous, 8u, page );
                }
                continue;
            }
            // Only the target page of a write is fetched through the transaction. Pages that are
            // merely passed over, and all pages of a read, are just loaded.
            result = at == sequence && write != 0 ? TStorageGetPage( storage, transaction, page, &holder ) : TStorageLoadPage( storage, page, &holder );
            if ( result != 0 )
            {
                break;
            }
            // Page content starts 32 bytes in, after the page header.
            byte *data = ( byte * )holder->Data + 32;
            if ( at == sequence )
            {
                // done is what fits in this page. For example, with payload 1000, within 500 and
                // count 800, 500 bytes go here and the remaining 300 go into the next page,
                // starting at byte 0.
                uint done = Math.Min( count, payload - within );
                byte *content = data;
                // The whole page is decrypted even for a partial write, so the bytes outside the
                // range are re-encrypted unchanged.
                if ( crypt != 0 )
                {
                    result = TStorageCrypt( storage, handler, data, plain, objectId, at, 0 );
                    content = plain;
                }
                if ( write == 0 )
                {
                    memmove( buffer, content + within, done );
                }
                else
                {
                    memmove( content + within, buffer, done );
                    // The page is re-encrypted only when decrypting it succeeded.
                    if ( crypt != 0 && result == 0 )
                    {
                        result = TStorageCrypt( storage, handler, plain, data, objectId, at, 1 );
                    }
                }
                buffer += done;
                count -= done;
                within = 0u;
                sequence++;
                // Records the page just handled, so a later call at this offset or further can
                // start here instead of at the first page.
                if ( cursor != null )
                {
                    cursor[0] = at;
                    cursor[1] = page;
                }
            }
            // The visited page becomes previous, so a page appended after it can be linked. Next
            // is read before the holder is released.
            previous = page;
            page = ( ( BasePageHeaderStruct * )holder->Data )->Next;
            at++;
            TStorageReleasePage( holder );
        }
        free( plain );
        return result;
    }

    // The data chain of a handler's file (or of the root data, which starts at page 1).
    unsafe static int TStorageDataChainIO( StorageFileHandlerStruct *handler, TransactionStruct *transaction, ulong offset, byte *buffer, uint count, sbyte write, sbyte crypt, uint *cursor )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        StorageObjectStruct *storageObject = ( StorageObjectStruct * )handler->Object;
        // The root data has no object: its chain starts at page 1 and uses object id 0.
        uint first = 1u, objectId = 0u;
        int result = 0;
        if ( storageObject != null )
        {
            objectId = storageObject->ObjectId;
            result = TStorageObjectFirstPage( storageObject, &first );
        }
        // The root data starts at page 1, which is nonzero, so its first page never changes and
        // storageObject is never used when it is null.
        uint old = first;
        if ( result == 0 )
        {
            result = TStorageChainIO( storage, transaction, handler, objectId, &first, offset, buffer, count, write, crypt, cursor );
        }
        if ( result == 0 && first != old )
        {
            // When an empty chain received its first page, the object page's reference at byte 28
            // is pointed at that page.
            result = TStorageSetReference( storage, transaction, storageObject->ObjectPage, 28u, first );
        }
        return result;
    }

    // A file's bytes, through its clusters when it is compressed.
    unsafe static int TStorageHandlerIO( StorageFileHandlerStruct *handler, TransactionStruct *transaction, ulong offset, byte *buffer, uint count, sbyte write )
    {
        if ( handler->Compression != 0u )
        {
            // The cluster path takes neither the transaction nor the cursor.
            return TStorageClustersIO( handler, offset, buffer, count, write );
        }
        // The field at handler->CursorSequence and the one after it serve as the cursor's
        // (sequence, page) pair.
        return TStorageDataChainIO( handler, transaction, offset, buffer, count, write, ( sbyte )( handler->Encryption != 0u ? 1 : 0 ), &handler->CursorSequence );
    }

    /// <summary>
    /// The root data size comes from the storage header. A file's size is the 8-byte value at byte
    /// 40 of the object page's info tag, read without a transaction.
    /// </summary>
    unsafe static int TStorageHandlerSize( StorageFileHandlerStruct *handler, ulong *size )
    {
        PageHolderStruct *holder = null;
        if ( handler->RootData != 0 )
        {
            *size = TStorageHeader( ( StorageStruct * )handler->Storage )->RootDataSize;
            return 0;
        }
        int result = TStorageObjectPage( ( StorageObjectStruct * )handler->Object, null, &holder );
        if ( result == 0 )
        {
            *size = *( ulong * )( TStorageInfoTag( holder ) + 40 );
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Records a file's size and its modification time.
    unsafe static int TStorageHandlerSetSize( StorageFileHandlerStruct *handler, TransactionStruct *transaction, ulong size )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        PageHolderStruct *holder = null;
        if ( handler->RootData != 0 )
        {
            // The header must be marked changed in the transaction before it is written.
            // RootDataSize keeps only the low 32 bits of size.
            int changed = TStorageHeaderChanged( storage, transaction );
            if ( changed == 0 )
            {
                TStorageHeader( storage )->RootDataSize = ( uint )size;
            }
            return changed;
        }
        int result = TStorageObjectPage( ( StorageObjectStruct * )handler->Object, transaction, &holder );
        if ( result == 0 )
        {
            // In the info tag, size is stored at byte 40 and the modification time at byte 24.
            byte *info = TStorageInfoTag( holder );
            *( ulong * )( info + 40 ) = size;
            *( double * )( info + 24 ) = StoreNow();
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Sets a file's size. Past a smaller size the rest of the last page (or cluster) is zeroed
    // and the pages (clusters) after it are freed, so a file that grows again reads zeros there.
    unsafe static int TStorageHandlerResize( StorageFileHandlerStruct *handler, TransactionStruct *transaction, ulong size )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        StorageObjectStruct *storageObject = ( StorageObjectStruct * )handler->Object;
        // unit is the amount of data freed or kept as one piece: a cluster of PagesPerCluster
        // pages when the file is compressed, otherwise a single page.
        uint payload = storage->PagePayload, unit = handler->Compression != 0u ? handler->PagesPerCluster * payload : payload;
        uint *entry = stackalloc uint[2];
        ulong old = 0ul;
        int result = TStorageHandlerSize( handler, &old );
        // Only shrinking frees anything; for growth, only the new size is recorded below.
        if ( result == 0 && size < old )
        {
            // kept is the number of units the new size needs, rounded up, and end is where the
            // last kept unit stops, capped at the old size. For example, with unit 1000, old 5000
            // and size 2300: kept is 3, end is 3000, bytes 2300 to 2999 are zeroed, and units 3
            // and 4 are freed. With size 2000 nothing is zeroed.
            ulong kept = ( size + unit - 1ul ) / unit, end = Math.Min( old, kept * unit );
            byte *zeros = ( byte * )StoreAllocZero( unit );
            if ( end > size )
            {
                result = TStorageHandlerIO( handler, transaction, size, zeros, ( uint )( end - size ), 1 );
            }
            free( zeros );
            if ( handler->Compression != 0u )
            {
                // A compressed file's data chain holds one 8-byte entry per cluster. For each
                // dropped cluster, the entry's first word is put into host order, the cluster's
                // own chain is truncated to zero pages, the second word is cleared, and the entry
                // is written back.
                for ( ulong cluster = kept; result == 0 && cluster < ( old + unit - 1ul ) / unit; ++cluster )
                {
                    result = TStorageDataChainIO( handler, transaction, cluster * 8ul, ( byte * )entry, 8u, 0, 0, null );
                    if ( result == 0 )
                    {
                        entry[0] = TStorageOrder( storage, entry[0] );
                        result = TStorageTruncateChain( storage, transaction, entry, 0u );
                    }
                    entry[1] = 0u;
                    if ( result == 0 )
                    {
                        result = TStorageDataChainIO( handler, transaction, cluster * 8ul, ( byte * )entry, 8u, 1, 0, null );
                    }
                }
                // From here on, kept counts the data-chain pages that hold the surviving cluster
                // entries. For example, with 300 clusters and a payload of 1000, 2400 bytes need 3
                // pages.
                kept = ( kept * 8ul + payload - 1ul ) / payload;
            }
            // entry is reused: entry[0] gets the first page (1 for the root data), and entry[1]
            // keeps a copy so a change can be detected.
            entry[0] = 1u;
            if ( storageObject != null && result == 0 )
            {
                result = TStorageObjectFirstPage( storageObject, entry );
            }
            entry[1] = entry[0];
            if ( result == 0 )
            {
                // The root data keeps at least one page, since RootData is 1, so page 1 is never
                // cut off.
                result = TStorageTruncateChain( storage, transaction, entry, Math.Max( ( uint )kept, ( uint )handler->RootData ) );
            }
            // When truncation changed the chain's first page, the object page's reference at byte
            // 28 is updated to match.
            if ( result == 0 && entry[0] != entry[1] )
            {
                result = TStorageSetReference( storage, transaction, storageObject->ObjectPage, 28u, entry[0] );
            }
        }
        if ( result == 0 )
        {
            // The size is recorded whether the file shrank, grew or kept its size.
            result = TStorageHandlerSetSize( handler, transaction, size );
        }
        return result;
    }

    // Starts the transaction of a handler's change: its object's, or the storage's for the root
    // data.
    unsafe static int TStorageHandlerStart( StorageFileHandlerStruct *handler, TransactionStruct **transaction )
    {
        StorageObjectStruct *storageObject = ( StorageObjectStruct * )handler->Object;
        if ( storageObject == null )
        {
            // The root data has no object, so a storage transaction of kind 2 is used.
            return TStorageStartTransaction( ( StorageStruct * )handler->Storage, transaction, 2u );
        }
        int result = TStorageObjectStartTransaction( storageObject );
        *( int * )transaction = storageObject->Transaction;
        return result;
    }

    /// <summary>
    /// Resizes through the object's open handler when one exists. Otherwise a temporary handler is
    /// built on the stack from the object page's tags.
    /// </summary>
    unsafe public static int TStorageObjectInternalSetDataSize( StorageObjectStruct *storageObject, ulong size, int flags, TransactionStruct *transaction )
    {
        StorageFileHandlerStruct *handler = TStorageFindHandler( storageObject );
        StorageFileHandlerStruct methods;
        if ( handler == null )
        {
            int result = TStorageFileMethods( storageObject, &methods );
            if ( result != 0 )
            {
                return result;
            }
            handler = &methods;
        }
        return TStorageHandlerResize( handler, transaction, size );
    }

    /// <summary>
    /// Linear scan of the storage's handler list, comparing handler-&gt;Object with the object
    /// pointer as a 32-bit value; returns the first handler that matches.
    /// </summary>
    unsafe static StorageFileHandlerStruct *TStorageFindHandler( StorageObjectStruct *storageObject )
    {
        ListStruct *handlers = ( ListStruct * )( ( StorageStruct * )storageObject->Storage )->Handlers;
        for ( int i = 0; i < handlers->Count; ++i )
        {
            StorageFileHandlerStruct *handler = ( StorageFileHandlerStruct * )( ( int * )handlers->Items )[i];
            if ( handler->Object == ( int )storageObject )
            {
                return handler;
            }
        }
        return null;
    }

    // A handler's methods from the object page's tags: encryption (2) and compression (3).
    unsafe static int TStorageFileMethods( StorageObjectStruct *storageObject, StorageFileHandlerStruct *handler )
    {
        PageHolderStruct *holder = null;
        // Clears all 64 bytes of the handler. PagesPerCluster stays 1 when there is no compression
        // tag.
        new Span<byte>( handler, 64 ).Clear();
        handler->Storage = storageObject->Storage;
        handler->Object = ( int )storageObject;
        handler->PagesPerCluster = 1u;
        int result = TStorageObjectPage( storageObject, null, &holder );
        if ( result == 0 )
        {
            // The encryption tag stores its method at byte 4. The compression tag stores its
            // method at byte 4, its level at byte 8 and its pages per cluster at byte 12.
            byte *tag = TStorageFindTag( ( byte * )holder->Data, 2, 0u );
            if ( tag != null )
            {
                handler->Encryption = *( uint * )( tag + 4 );
            }
            tag = TStorageFindTag( ( byte * )holder->Data, 3, 0u );
            if ( tag != null )
            {
                handler->Compression = *( uint * )( tag + 4 );
                handler->Level = *( uint * )( tag + 8 );
                handler->PagesPerCluster = *( uint * )( tag + 12 );
            }
            TStorageReleasePage( holder );
        }
        return result;
    }

    // Opens a handler on an object (null: the root data): -10 when its share-deny flags and
    // those of the open handlers of the object clash, -47 for a wrong password.
    unsafe static int TStorageOpenHandler( StorageStruct *storage, StorageObjectStruct *storageObject, sbyte read, sbyte write, sbyte shareDenyRead, sbyte shareDenyWrite, ushort *password, uint passwordLength, StorageFileHandlerStruct **handler )
    {
        ListStruct *handlers = ( ListStruct * )storage->Handlers;
        for ( int i = 0; i < handlers->Count; ++i )
        {
            StorageFileHandlerStruct *other = ( StorageFileHandlerStruct * )( ( int * )handlers->Items )[i];
            // A clash exists when the other handler denies an access this one asks for, or this
            // one denies an access the other holds. For example, an open reader plus a new request
            // with shareDenyRead gives -10. Root data handlers have Object 0, so they are checked
            // only against each other.
            if ( other->Object == ( int )storageObject && ( ( other->ShareDenyRead != 0 && read != 0 ) || ( other->ShareDenyWrite != 0 && write != 0 ) || ( shareDenyRead != 0 && other->Read != 0 ) || ( shareDenyWrite != 0 && other->Write != 0 ) ) )
            {
                return -10;
            }
        }
        StorageFileHandlerStruct *created = ( StorageFileHandlerStruct * )malloc( 64u );
        int result = 0;
        if ( storageObject != null )
        {
            result = TStorageFileMethods( storageObject, created );
        }
        else
        {
            new Span<byte>( created, 64 ).Clear();
            created->Storage = ( int )storage;
            created->RootData = 1;
        }
        created->Read = read;
        created->Write = write;
        created->ShareDenyRead = shareDenyRead;
        created->ShareDenyWrite = shareDenyWrite;
        // The cluster list is allocated before the password check, so destroying the handler on
        // failure also frees the list.
        created->Clusters = ( int )StoreAllocZero( 12u );
        if ( result == 0 )
        {
            result = TStorageCheckPassword( created, password, passwordLength );
        }
        // Custom compression is refused with -53 unless bit 2 of storage->HandlerFlags is set.
        if ( result == 0 && created->Compression == ( uint )SolFS.SolFSCompression.crCustom && ( storage->HandlerFlags & 2u ) == 0u )
        {
            result = -53;
        }
        if ( result == 0 )
        {
            result = TListInsert( handlers, handlers->Count, created );
        }
        if ( result == 0 )
        {
            if ( storageObject != null )
            {
                // The object's open-handler count rises only on success; TStorageFileHandlerClose
                // lowers it again.
                storageObject->OpenHandlers++;
            }
            *( int * )handler = ( int )created;
        }
        else
        {
            // A handler that failed is destroyed and never enters the list.
            TStorageFileHandlerDestroy( created );
        }
        return result;
    }

    // Opens (open set) or creates (create set) a file: -44 when only create is set and the file
    // exists, -42 when only open is set and it does not.
    unsafe public static int TStorageCreateFile( StorageStruct *storage, ushort *fileName, sbyte open, sbyte create, sbyte read, sbyte write, sbyte shareDenyRead, sbyte shareDenyWrite, uint kind, uint encryption, ushort *password, uint passwordLength, uint compression, uint compressionLevel, uint pagesPerCluster, StorageFileHandlerStruct **handler, uint flags )
    {
        StorageObjectStruct *directory, storageObject = null;
        TransactionStruct *transaction = null;
        StorageFileHandlerStruct methods;
        DirectoryEntryStruct entry = default;
        ushort *name = null;
        uint length = 0u, position = 0u, page = 0u, slot = 0u;
        *( int * )handler = 0;
        int result = TStorageBegin( storage, fileName, 1, &directory, &name, &length, null );
        if ( result == 0 )
        {
            // A miss comes back as -42, which the create branch below tests.
            result = TStorageScanDirectory( storage, directory, &position, name, length, 0, &entry, &page, &slot );
        }
        // A name that was found, with open not set, gives -44.
        if ( result == 0 && open == 0 )
        {
            result = -44;
        }
        else if ( result == 0 && ( entry.Attributes & SolFS.SolFSFileAttribute.attrDirectory ) != 0u )
        {
            // A name that refers to a directory gives -57.
            result = -57;
        }
        else if ( result == 0 )
        {
            TStorageGetObject( storage, directory, &entry, page, slot, &storageObject );
        }
        else if ( result == -42 && create != 0 )
        {
            // Creation runs in its own transaction of kind 1: the object is created with the file
            // attribute, and its methods and password are written to it.
            result = TStorageStartTransaction( storage, &transaction, 1u );
            if ( result == 0 )
            {
                result = TStorageCreateObject( storage, transaction, directory, name, length, SolFS.SolFSFileAttribute.attrFile, &storageObject );
            }
            if ( result == 0 )
            {
                new Span<byte>( &methods, 64 ).Clear();
                methods.Storage = ( int )storage;
                methods.Object = ( int )storageObject;
                methods.Encryption = encryption;
                methods.Compression = compression;
                methods.Level = compressionLevel;
                methods.PagesPerCluster = Math.Max( pagesPerCluster, 1u );
                result = TStorageWriteMethods( &methods, transaction, password, passwordLength );
                // The methods handler is temporary, so any key buffer it holds is freed here.
                free( ( void * )methods.Key );
            }
            result = TStorageFinish( storage, transaction, result );
        }
        if ( result == 0 )
        {
            // A created file is opened the same way as an existing one, so the password is checked
            // again here.
            result = TStorageOpenHandler( storage, storageObject, read, write, shareDenyRead, shareDenyWrite, password, passwordLength, handler );
        }
        // TStorageEnd is given nothing on success. On failure it is given the object, or the
        // directory when no object was obtained.
        return TStorageEnd( storage, result == 0 ? null : ( storageObject != null ? storageObject : directory ), null, result );
    }

    unsafe public static int TStorageOpenRootData( StorageStruct *storage, StorageFileHandlerStruct **handler, uint flags )
    {
        StoreEnterCriticalSection( storage->Lock );
        // Returns -15 when the storage is not active. The root data is always opened for reading,
        // and for writing unless the storage is read-only, with no share-deny flags and no
        // password.
        int result = storage->Active == 0 ? -15 : TStorageOpenHandler( storage, null, 1, ( sbyte )( storage->ReadOnly != 0 ? 0 : 1 ), 0, 0, null, 0u, handler );
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    // Reads past the end give fewer bytes; with UseAccessTime a read sets the last-access time.
    unsafe public static int TStorageFileHandlerRead( StorageFileHandlerStruct *handler, void *buffer, int count, uint *read )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        TransactionStruct *transaction = null;
        PageHolderStruct *holder = null;
        ulong size = 0ul;
        *read = 0u;
        if ( storage == null || handler->Read == 0 || count < 0 )
        {
            // Checks run in this order: no storage gives -15, a negative count gives -24, and a
            // handler without read access gives -57.
            return storage == null ? -15 : ( count < 0 ? -24 : -57 );
        }
        StoreEnterCriticalSection( storage->Lock );
        int result = TStorageHandlerSize( handler, &size );
        // The read is clipped to the file's end. For example, with size 100, position 90 and count
        // 50, 10 bytes are read; at or past the end 0 bytes are read and the call still succeeds.
        uint done = handler->Position >= size ? 0u : ( uint )Math.Min( ( ulong )count, size - handler->Position );
        if ( result == 0 && done != 0u )
        {
            result = TStorageHandlerIO( handler, null, handler->Position, ( byte * )buffer, done, 0 );
        }
        // The last-access time, at byte 32 of the info tag, is set in its own transaction, and
        // only on a writable storage for a file that is not the root data.
        if ( result == 0 && storage->UseAccessTime != 0 && storage->ReadOnly == 0 && handler->Object != 0 )
        {
            result = TStorageHandlerStart( handler, &transaction );
            if ( result == 0 )
            {
                result = TStorageObjectPage( ( StorageObjectStruct * )handler->Object, transaction, &holder );
            }
            if ( result == 0 )
            {
                *( double * )( TStorageInfoTag( holder ) + 32 ) = StoreNow();
                TStorageReleasePage( holder );
            }
            if ( transaction != null )
            {
                result = TStorageFinish( storage, transaction, result );
            }
        }
        // Position moves only when both the read and the access-time update succeeded.
        if ( result == 0 )
        {
            handler->Position += done;
            *read = done;
        }
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    // Writes extend the file; the modification time is set.
    unsafe public static int TStorageFileHandlerWrite( StorageFileHandlerStruct *handler, void *buffer, int count, uint *written )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        TransactionStruct *transaction = null;
        ulong size = 0ul;
        *written = 0u;
        if ( storage == null || handler->Write == 0 || count < 0 )
        {
            return storage == null ? -15 : ( count < 0 ? -24 : -57 );
        }
        StoreEnterCriticalSection( storage->Lock );
        // The transaction is started before anything else, because a write may append pages.
        int result = TStorageHandlerStart( handler, &transaction );
        if ( result == 0 )
        {
            result = TStorageHandlerSize( handler, &size );
        }
        if ( result == 0 )
        {
            result = TStorageHandlerIO( handler, transaction, handler->Position, ( byte * )buffer, ( uint )count, 1 );
        }
        if ( result == 0 )
        {
            // The new size is the larger of the old size and the write's end. For example, with
            // size 100, position 150 and count 10, the size becomes 160.
            result = TStorageHandlerSetSize( handler, transaction, Math.Max( size, handler->Position + ( uint )count ) );
        }
        // The transaction is finished on both success and failure, and TStorageFinish receives the
        // result.
        if ( transaction != null )
        {
            result = TStorageFinish( storage, transaction, result );
        }
        if ( result == 0 )
        {
            handler->Position += ( uint )count;
            *written = ( uint )count;
        }
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    // origin: 0 from the start, 1 from the position, 2 from the end; -56 before the start.
    unsafe public static int TStorageFileHandlerSeek( StorageFileHandlerStruct *handler, long offset, ushort origin, ulong *position )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        ulong size = 0ul;
        int result = 0;
        if ( storage == null )
        {
            return -15;
        }
        // Only origin 2 needs the size, so only that origin takes the lock. For origin 0, size
        // stays 0, which makes the start of the file the basis.
        if ( origin == 2 )
        {
            StoreEnterCriticalSection( storage->Lock );
            result = TStorageHandlerSize( handler, &size );
            StoreLeaveCriticalSection( storage->Lock );
        }
        long basis = origin == 1 ? ( long )handler->Position : ( long )size;
        if ( result == 0 )
        {
            // An unknown origin, or a target before byte 0, gives -56 and leaves the position
            // unchanged, yet *position still reports the current position. Seeking past the end is
            // allowed.
            result = origin > 2 || basis + offset < 0L ? -56 : 0;
        }
        if ( result == 0 )
        {
            handler->Position = ( ulong )( basis + offset );
        }
        *position = handler->Position;
        return result;
    }

    // Saves clusters whose earlier save failed, flushes the storage file and empties the cache.
    unsafe public static int TStorageFileHandlerFlush( StorageFileHandlerStruct *handler )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        ListStruct *clusters = ( ListStruct * )handler->Clusters;
        TransactionStruct *transaction = null;
        if ( storage == null )
        {
            return -15;
        }
        StoreEnterCriticalSection( storage->Lock );
        int result = 0;
        // The loop ends when destroying each saved cluster empties the list. A failed save stops
        // the loop, and that cluster stays in the list.
        if ( clusters->Count > 0 )
        {
            result = TStorageHandlerStart( handler, &transaction );
            while ( result == 0 && clusters->Count > 0 )
            {
                DataClusterStruct *cluster = ( DataClusterStruct * )( ( int * )clusters->Items )[0];
                result = TDataClusterSave( cluster );
                if ( result == 0 )
                {
                    TDataClusterDestroy( cluster );
                }
            }
            if ( transaction != null )
            {
                result = TStorageFinish( storage, transaction, result );
            }
        }
        if ( result == 0 )
        {
            // The storage file is flushed and the cache emptied only after every pending cluster
            // has been saved.
            result = TStorageFileFlush( storage, storage->File );
        }
        if ( result == 0 )
        {
            result = TStorageEmptyCache( storage );
        }
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    // Detaches the handler from its storage and object (a handler of a closed storage is
    // detached already).
    unsafe public static int TStorageFileHandlerClose( StorageFileHandlerStruct *handler, sbyte flush )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        if ( storage == null )
        {
            // A detached handler closes at once with success and is not flushed.
            return 0;
        }
        // The flush runs before the lock is taken here, and TStorageFileHandlerFlush takes the
        // lock itself.
        int result = flush != 0 ? TStorageFileHandlerFlush( handler ) : 0;
        StoreEnterCriticalSection( storage->Lock );
        ListStruct *handlers = ( ListStruct * )storage->Handlers;
        for ( int i = 0; i < handlers->Count; ++i )
        {
            if ( ( ( int * )handlers->Items )[i] == ( int )handler )
            {
                TListDelete( handlers, i );
                break;
            }
        }
        StorageObjectStruct *storageObject = ( StorageObjectStruct * )handler->Object;
        if ( storageObject != null )
        {
            storageObject->OpenHandlers--;
            TStorageReturnObject( storage, storageObject, 0 );
        }
        // Clearing Storage makes later calls on this handler return -15. The handler's memory
        // stays allocated until TStorageFileHandlerDestroy frees it.
        handler->Storage = 0;
        handler->Object = 0;
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }

    /// <summary>
    /// Frees the pending clusters, the cluster list, the key and the handler itself. It does not
    /// take the handler out of the storage's list, so TStorageFileHandlerClose comes first.
    /// </summary>
    unsafe public static void TStorageFileHandlerDestroy( StorageFileHandlerStruct *handler )
    {
        ListStruct *clusters = ( ListStruct * )handler->Clusters;
        while ( clusters->Count > 0 )
        {
            TDataClusterDestroy( ( DataClusterStruct * )( ( int * )clusters->Items )[0] );
        }
        TListFree( handler->Clusters );
        free( ( void * )handler->Key );
        free( handler );
    }

    unsafe public static int StorageSetFileSizeLong( int file, ulong size )
    {
        StorageFileHandlerStruct *handler = ( StorageFileHandlerStruct * )file;
        TransactionStruct *transaction = null;
        if ( file == 0 || handler->Storage == 0 || handler->Write == 0 )
        {
            // Checks run in this order: file 0 gives -24, a detached handler gives -15, and a
            // handler without write access gives -57.
            return file == 0 ? -24 : ( handler->Storage == 0 ? -15 : -57 );
        }
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        StoreEnterCriticalSection( storage->Lock );
        int result;
        if ( handler->RootData != 0 )
        {
            // The root data is resized inside its own storage transaction of kind 2. Files go
            // through TStorageObjectSetDataSize instead.
            result = TStorageStartTransaction( storage, &transaction, 2u );
            if ( result == 0 )
            {
                result = TStorageFinish( storage, transaction, TStorageHandlerResize( handler, transaction, size ) );
            }
        }
        else
        {
            result = TStorageObjectSetDataSize( ( StorageObjectStruct * )handler->Object, size );
        }
        StoreLeaveCriticalSection( storage->Lock );
        return result;
    }
}
