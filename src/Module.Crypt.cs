/*
 * Handles per-file encryption and compression: deriving and checking keys, recording the chosen
 * methods in an object's tags, encrypting page payloads, and storing file data as compressed
 * clusters. TStorageClustersIO maps byte offsets onto clusters that TDataClusterUse keeps in the
 * handler's sorted Clusters list. Each cluster is loaded through TDataClusterLoad from the cluster
 * table and its own chain, and TDataClusterSave writes changed ones back. TStorageRewriteFile
 * changes a closed file's methods: it reads all the data, empties the file, writes new tags with
 * TStorageWriteMethods and writes the data back, all in one transaction.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

// Per-file encryption (of the data pages' payload) and compression (by clusters).
internal partial class Module
{
    // The key is the SHA-256 of the password's UTF-16 bytes; check receives the value kept in tag
    // 2: the key's SHA-256 (1), its HMAC-SHA256 under itself (3), or the custom hash (2).
    unsafe static int TStorageMakeKey( StorageFileHandlerStruct *handler, ushort *password, uint passwordLength, byte *check )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        // Encryption values above ecAES256_HMAC256 give -24. The custom method needs flag 1 of
        // HandlerFlags, otherwise it gives -53.
        if ( handler->Encryption > ( uint )SolFS.SolFSEncryption.ecAES256_HMAC256 )
        {
            return -24;
        }
        if ( handler->Encryption == ( uint )SolFS.SolFSEncryption.ecCustom256 && ( storage->HandlerFlags & 1u ) == 0u )
        {
            return -53;
        }
        // passwordLength counts UTF-16 characters, so the span covers twice as many bytes.
        byte[] key = SHA256.HashData( new ReadOnlySpan<byte>( password, ( int )passwordLength * 2 ) );
        // The 32-byte key buffer is allocated on the first call and overwritten on later ones.
        if ( handler->Key == 0 )
        {
            handler->Key = ( int )malloc( 32u );
        }
        Marshal.Copy( key, 0, ( IntPtr )handler->Key, 32 );
        if ( handler->Encryption == ( uint )SolFS.SolFSEncryption.ecCustom256 )
        {
            return HashCalculateCallback( storage->UserData, ( void * )handler->Key, 32u, check );
        }
        Marshal.Copy( handler->Encryption == ( uint )SolFS.SolFSEncryption.ecAES256_HMAC256 ? HMACSHA256.HashData( key, key ) : SHA256.HashData( key ), 0, ( IntPtr )check, 32 );
        return 0;
    }

    // Sets the handler's key for an encrypted file: -47 when the password does not give the
    // file's check value.
    unsafe static int TStorageCheckPassword( StorageFileHandlerStruct *handler, ushort *password, uint passwordLength )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        PageHolderStruct *holder = null;
        byte *check = stackalloc byte[32];
        sbyte valid = 0;
        // A file without encryption accepts any password.
        if ( handler->Encryption == 0u )
        {
            return 0;
        }
        int result = TStorageMakeKey( handler, password, passwordLength, check );
        if ( result == 0 )
        {
            result = TStorageObjectPage( ( StorageObjectStruct * )handler->Object, null, &holder );
        }
        if ( result == 0 )
        {
            // The stored check value starts 12 bytes into tag 2, where TStorageWriteMethods placed
            // it through TStorageSetTag.
            byte *stored = TStorageFindTag( ( byte * )holder->Data, 2, 0u ) + 12;
            if ( handler->Encryption == ( uint )SolFS.SolFSEncryption.ecCustom256 )
            {
                result = HashValidateCallback( storage->UserData, ( void * )handler->Key, 32u, stored, &valid );
            }
            else
            {
                valid = ( sbyte )( memcmp( check, stored, 32u ) == 0 ? 1 : 0 );
            }
            TStorageReleasePage( holder );
        }
        // A wrong password gives -47 only when every step before it succeeded; any other error is
        // passed on.
        return result == 0 && valid == 0 ? -47 : result;
    }

    // Records the handler's methods in its object: tag 2 with the password's check value, tag 3,
    // and the attributes 16 (encrypted) and 8 (compressed).
    unsafe static int TStorageWriteMethods( StorageFileHandlerStruct *handler, TransactionStruct *transaction, ushort *password, uint passwordLength )
    {
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        StorageObjectStruct *storageObject = ( StorageObjectStruct * )handler->Object;
        PageHolderStruct *holder = null;
        byte *check = stackalloc byte[32], tag;
        // The key is derived first, so the handler's key matches the password whose check value
        // gets stored.
        int result = handler->Encryption != 0u ? TStorageMakeKey( handler, password, passwordLength, check ) : 0;
        // Compression values above crZLib give -24.
        if ( result == 0 && handler->Compression > ( uint )SolFS.SolFSCompression.crZLib )
        {
            result = -24;
        }
        if ( result == 0 )
        {
            result = TStorageObjectPage( storageObject, transaction, &holder );
        }
        if ( result == 0 )
        {
            byte *page = ( byte * )holder->Data;
            // Old tags 2 and 3 are removed first, so turning encryption or compression off leaves
            // no tag behind.
            if ( ( tag = TStorageFindTag( page, 2, 0u ) ) != null )
            {
                TStorageRemoveTag( page, tag );
            }
            if ( ( tag = TStorageFindTag( page, 3, 0u ) ) != null )
            {
                TStorageRemoveTag( page, tag );
            }
            if ( handler->Encryption != 0u )
            {
                result = TStorageSetTag( storage, page, 2, handler->Encryption, 0u, check, 32u );
            }
            if ( result == 0 && handler->Compression != 0u )
            {
                // Tag 3 carries the method and level, with the 4-byte PagesPerCluster as its data.
                result = TStorageSetTag( storage, page, 3, handler->Compression, handler->Level, &handler->PagesPerCluster, 4u );
            }
            TStorageReleasePage( holder );
        }
        if ( result == 0 )
        {
            // Both method attributes are cleared and then set again from the handler, so they
            // match the tags just written.
            uint attributes = ( ( ObjectHolderStruct * )storageObject->Holder )->Entry.Attributes & ~( uint )( SolFS.SolFSFileAttribute.attrCompressed | SolFS.SolFSFileAttribute.attrEncrypted );
            result = TStorageSetAttributes( storage, transaction, storageObject, attributes | ( handler->Compression != 0u ? SolFS.SolFSFileAttribute.attrCompressed : 0u ) | ( handler->Encryption != 0u ? SolFS.SolFSFileAttribute.attrEncrypted : 0u ) );
        }
        return result;
    }

    // AES-256-CBC without padding over a data page's payload, with an IV made from the object id
    // and the page's place in its chain; or the custom callbacks.
    unsafe static int TStorageCrypt( StorageStruct *storage, StorageFileHandlerStruct *handler, byte *input, byte *output, uint objectId, uint sequence, sbyte encrypt )
    {
        int size = ( int )storage->PagePayload;
        // The custom path copies input to output first, so the callbacks work in place on output.
        // Without HandlerFlags 1 it returns -53 after that copy.
        if ( handler->Encryption == ( uint )SolFS.SolFSEncryption.ecCustom256 )
        {
            memmove( output, input, ( uint )size );
            if ( ( storage->HandlerFlags & 1u ) == 0u )
            {
                return -53;
            }
            return encrypt != 0 ? DataEncryptCallback( storage->UserData, ( sbyte * )handler->Key, 32u, ( sbyte * )output, ( uint )size, objectId, sequence ) : DataDecryptCallback( storage->UserData, ( sbyte * )handler->Key, 32u, ( sbyte * )output, ( uint )size, objectId, sequence );
        }
        // For example, object 12 at sequence 3 gives the IV words 12, 3, 0, 0 in native order, so
        // each (object, page position) pair has its own IV.
        uint *iv = stackalloc uint[4];
        iv[0] = objectId;
        iv[1] = sequence;
        iv[2] = iv[3] = 0u;
        using ( Aes aes = Aes.Create() )
        {
            aes.Key = new ReadOnlySpan<byte>( ( void * )handler->Key, 32 ).ToArray();
            // With PaddingMode.None the payload must be a whole number of 16-byte blocks, and the
            // result is exactly size bytes.
            ReadOnlySpan<byte> source = new ReadOnlySpan<byte>( input, size ), vector = new ReadOnlySpan<byte>( iv, 16 );
            ( encrypt != 0 ? aes.EncryptCbc( source, vector, PaddingMode.None ) : aes.DecryptCbc( source, vector, PaddingMode.None ) ).CopyTo( new Span<byte>( output, size ) );
        }
        return 0;
    }

    // A compressed file's data chain holds a table of { FirstPage; StoredSize } per cluster of
    // PagesPerCluster payloads, in the storage's byte order (TStorageOrder); each cluster is a
    // chain of its own holding PackZLib's output (or the custom compression's), or the raw bytes
    // (top bit of the size) when they do not shrink.
    unsafe static int TStorageClustersIO( StorageFileHandlerStruct *handler, ulong offset, byte *buffer, uint count, sbyte write )
    {
        uint clusterSize = handler->PagesPerCluster * ( ( StorageStruct * )handler->Storage )->PagePayload;
        DataClusterStruct *cluster;
        int result = 0;
        while ( result == 0 && count > 0u )
        {
            // For example, PagesPerCluster 4 with a 4064-byte payload makes 16256-byte clusters.
            // Offset 20000 then falls in cluster 1 at 3744, and a 20000-byte count moves 12512
            // bytes there before going on to the next cluster.
            uint within = ( uint )( offset % clusterSize ), done = Math.Min( count, clusterSize - within );
            result = TDataClusterUse( handler, offset / clusterSize, &cluster );
            if ( result != 0 )
            {
                break;
            }
            if ( write != 0 )
            {
                memmove( ( byte * )cluster->Data + within, buffer, done );
                // A write grows Size to the furthest byte written and sets flag 2, which
                // TDataClusterSave clears after a successful write.
                cluster->Size = Math.Max( cluster->Size, within + done );
                cluster->Flags |= 2;
            }
            else
            {
                memmove( buffer, ( byte * )cluster->Data + within, done );
            }
            TDataClusterUnUse( cluster, &result );
            offset += done;
            buffer += done;
            count -= done;
        }
        return result;
    }

    // A number kept in the storage's byte order where the page swap does not reach it (the cluster
    // table, PackZLib's prefix); the same call turns it either way.
    unsafe static uint TStorageOrder( StorageStruct *storage, uint value )
    {
        return storage->Swapped != 0 ? SwapLongWord( value ) : value;
    }

    /// <summary>
    /// Looks up the cluster with this key (the cluster index) in the handler's sorted list and adds
    /// a reference to it. Otherwise it creates a cluster with a zeroed buffer of one cluster's
    /// capacity, inserts it at the position TListFind gave and loads it. A failed load destroys the
    /// new cluster and returns the error.
    /// </summary>
    unsafe static int TDataClusterUse( StorageFileHandlerStruct *handler, ulong key, DataClusterStruct **cluster )
    {
        ListStruct *clusters = ( ListStruct * )handler->Clusters;
        DataClusterStruct probe;
        int at, result = 0;
        probe.Key = key;
        if ( TListFind( clusters, &probe, &TDataClustersListCompareItems, &at ) != 0 )
        {
            *cluster = ( DataClusterStruct * )( ( int * )clusters->Items )[at];
            InterlockedIncrement( &( *cluster )->RefCount );
            return 0;
        }
        DataClusterStruct *created = ( DataClusterStruct * )StoreAllocZero( 40u );
        created->Key = key;
        created->Handler = ( int )handler;
        created->Capacity = handler->PagesPerCluster * ( ( StorageStruct * )handler->Storage )->PagePayload;
        created->Data = ( int )StoreAllocZero( created->Capacity );
        created->RefCount = 1;
        // The cluster is inserted before loading, so the position from TListFind is still current.
        TListInsert( clusters, at, created );
        result = TDataClusterLoad( created );
        if ( result != 0 )
        {
            TDataClusterDestroy( created );
        }
        *cluster = created;
        return result;
    }

    /// <summary>
    /// Reads the cluster's 8-byte table entry at Key * 8 of the data chain. A first page of 0
    /// leaves the buffer zeroed with Size 0. Otherwise it reads the cluster's own chain (decrypted
    /// when the file is encrypted) and unpacks it.
    /// </summary>
    unsafe static int TDataClusterLoad( DataClusterStruct *cluster )
    {
        StorageFileHandlerStruct *handler = ( StorageFileHandlerStruct * )cluster->Handler;
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        uint *entry = stackalloc uint[2];
        int result = TStorageDataChainIO( handler, null, cluster->Key * 8ul, ( byte * )entry, 8u, 0, 0, null );
        entry[0] = TStorageOrder( storage, entry[0] );
        entry[1] = TStorageOrder( storage, entry[1] );
        if ( result != 0 || entry[0] == 0u )
        {
            return result;
        }
        // The low 31 bits give the stored length. packed gets 8 bytes beyond it.
        uint stored = entry[1] & 0x7FFFFFFFu, size = cluster->Capacity;
        byte *packed = ( byte * )StoreAllocZero( stored + 8u );
        result = TStorageChainIO( storage, null, handler, ( ( StorageObjectStruct * )handler->Object )->ObjectId, entry, 0ul, packed, stored, 0, ( sbyte )( handler->Encryption != 0u ? 1 : 0 ), null );
        // With the top bit set the bytes are raw and are copied up to the capacity.
        if ( result == 0 && ( entry[1] & 0x80000000u ) != 0u )
        {
            memmove( ( void * )cluster->Data, packed, size = Math.Min( stored, size ) );
        }
        else if ( result == 0 && handler->Compression == ( uint )SolFS.SolFSCompression.crCustom )
        {
            result = ( storage->HandlerFlags & 2u ) == 0u ? -53 : DataDecompressCallback( storage->UserData, ( sbyte * )packed, stored, ( sbyte * )cluster->Data, &size );
        }
        else if ( result == 0 && ( TStorageOrder( storage, *( uint * )packed ) > size || UnPackZLib( storage, ( sbyte * )packed, stored, ( sbyte * )cluster->Data, &size ) == 0 ) )
        {
            result = -52;
        }
        cluster->Size = size;
        cluster->CompressedSize = stored;
        free( packed );
        return result;
    }

    /// <summary>
    /// Packs the cluster's Size bytes and writes them into the chain named by its table entry. It
    /// trims that chain to the pages the stored bytes need and then writes the updated entry.
    /// Everything goes through the storage's current transaction. The output buffer has room for
    /// Size + 64 bytes.
    /// </summary>
    unsafe public static int TDataClusterSave( DataClusterStruct *cluster )
    {
        StorageFileHandlerStruct *handler = ( StorageFileHandlerStruct * )cluster->Handler;
        StorageStruct *storage = ( StorageStruct * )handler->Storage;
        TransactionStruct *transaction = ( TransactionStruct * )storage->Transaction;
        uint size = cluster->Size, stored = size + 64u;
        uint *entry = stackalloc uint[2];
        byte *packed = ( byte * )malloc( stored );
        sbyte compressed = 0;
        int result = TStorageDataChainIO( handler, transaction, cluster->Key * 8ul, ( byte * )entry, 8u, 0, 0, null );
        entry[0] = TStorageOrder( storage, entry[0] );
        if ( result == 0 && handler->Compression == ( uint )SolFS.SolFSCompression.crCustom )
        {
            result = ( storage->HandlerFlags & 2u ) == 0u ? -53 : DataCompressCallback( storage->UserData, ( sbyte * )cluster->Data, size, ( sbyte * )packed, &stored, handler->Level );
            compressed = 1;
        }
        else if ( result == 0 )
        {
            compressed = PackZLib( storage, ( sbyte * )cluster->Data, size, ( sbyte * )packed, &stored, handler->Compression == ( uint )SolFS.SolFSCompression.crDefault ? uint.MaxValue : handler->Level );
        }
        // Output that was not compressed, or that did not shrink, is stored raw with the top bit
        // set: 16256 bytes that pack to 16300 are stored as 16256 | 0x80000000.
        if ( compressed == 0 || stored >= size )
        {
            memmove( packed, ( void * )cluster->Data, size );
            stored = size | 0x80000000u;
        }
        uint length = stored & 0x7FFFFFFFu;
        if ( result == 0 )
        {
            result = TStorageChainIO( storage, transaction, handler, ( ( StorageObjectStruct * )handler->Object )->ObjectId, entry, 0ul, packed, length, 1, ( sbyte )( handler->Encryption != 0u ? 1 : 0 ), null );
        }
        if ( result == 0 )
        {
            // For example, 5000 stored bytes with a 4064-byte payload keep (5000 + 4063) / 4064 =
            // 2 pages.
            result = TStorageTruncateChain( storage, transaction, entry, ( length + storage->PagePayload - 1u ) / storage->PagePayload );
        }
        // Both words, with entry[0] as the chain calls left it, are put back in storage order
        // before the table entry is written.
        entry[0] = TStorageOrder( storage, entry[0] );
        entry[1] = TStorageOrder( storage, stored );
        if ( result == 0 )
        {
            result = TStorageDataChainIO( handler, transaction, cluster->Key * 8ul, ( byte * )entry, 8u, 1, 0, null );
        }
        if ( result == 0 )
        {
            // Flag 2 is cleared only when every write succeeded, so a failed save leaves the
            // cluster marked as changed.
            cluster->Flags &= ~2;
            cluster->CompressedSize = stored;
        }
        free( packed );
        return result;
    }

    /// <summary>
    /// Removes the cluster from its handler's list when it is found there, then frees its buffer
    /// and the cluster itself, whatever its RefCount.
    /// </summary>
    unsafe public static void TDataClusterDestroy( DataClusterStruct *cluster )
    {
        ListStruct *clusters = ( ListStruct * )( ( StorageFileHandlerStruct * )cluster->Handler )->Clusters;
        int at;
        if ( TListFind( clusters, cluster, &TDataClustersListCompareItems, &at ) != 0 )
        {
            TListDelete( clusters, at );
        }
        free( ( void * )cluster->Data );
        free( cluster );
    }

    // A closed file's methods, as its tags give them.
    unsafe static int TStorageGetMethods( StorageStruct *storage, ushort *fileName, StorageFileHandlerStruct *methods )
    {
        StorageObjectStruct *storageObject;
        // TStorageEnd is called whether or not the lookup worked, and it is given the result.
        int result = TStorageBegin( storage, fileName, 0, &storageObject, null, null, null );
        if ( result == 0 )
        {
            result = TStorageFileMethods( storageObject, methods );
        }
        return TStorageEnd( storage, storageObject, null, result );
    }

    unsafe public static int TStorageGetFileEncryption( StorageStruct *storage, ushort *fileName, uint *encryption )
    {
        StorageFileHandlerStruct methods;
        int result = TStorageGetMethods( storage, fileName, &methods );
        *encryption = methods.Encryption;
        return result;
    }

    unsafe public static int TStorageGetFileCompression( StorageStruct *storage, ushort *fileName, uint *compression, uint *compressionLevel, uint *pagesPerCluster )
    {
        StorageFileHandlerStruct methods;
        int result = TStorageGetMethods( storage, fileName, &methods );
        *compression = methods.Compression;
        *compressionLevel = methods.Level;
        *pagesPerCluster = methods.PagesPerCluster;
        return result;
    }

    // Opening the file without access checks the password: valid answers whether it is right.
    unsafe public static int TStorageCheckFilePassword( StorageStruct *storage, ushort *fileName, uint encryption, sbyte option, ushort *password, uint passwordLength, sbyte *valid )
    {
        StorageFileHandlerStruct *handler = null;
        int result = TStorageCreateFile( storage, fileName, 1, 0, 0, 0, 0, 0, 1u, encryption, password, passwordLength, 0u, 0u, 1u, &handler, 0u );
        *valid = ( sbyte )( result == 0 ? 1 : 0 );
        if ( result == 0 )
        {
            TStorageFileHandlerClose( handler, 0 );
            TStorageFileHandlerDestroy( handler );
        }
        // A wrong password (-47) becomes a 0 return with valid 0; any other error is returned,
        // also with valid 0.
        return result == -47 ? 0 : result;
    }

    // Reads a closed file with its old password and writes it back with new methods (the new
    // encryption and password, or the new compression), in one transaction.
    unsafe static int TStorageRewriteFile( StorageStruct *storage, ushort *fileName, ushort *oldPassword, uint oldPasswordLength, ushort *newPassword, uint newPasswordLength, uint encryption, uint compression, uint compressionLevel, uint pagesPerCluster, sbyte changeEncryption )
    {
        StorageFileHandlerStruct *handler = null;
        TransactionStruct *transaction = null;
        ulong size = 0ul;
        byte *data = null;
        int result = TStorageCreateFile( storage, fileName, 1, 0, 1, 1, 1, 1, 1u, 0u, oldPassword, oldPasswordLength, 0u, 0u, 1u, &handler, 0u );
        if ( result != 0 )
        {
            return result;
        }
        // The storage lock is held across the read, the transaction and the rewrite, and it is
        // released before the handler is closed.
        StoreEnterCriticalSection( storage->Lock );
        result = TStorageHandlerSize( handler, &size );
        if ( result == 0 )
        {
            data = ( byte * )malloc( ( uint )size + 1u );
            result = TStorageHandlerIO( handler, null, 0ul, data, ( uint )size, 0 );
        }
        if ( result == 0 )
        {
            result = TStorageHandlerStart( handler, &transaction );
        }
        if ( result == 0 )
        {
            // The file is resized to 0 before its methods change, and only then is the data
            // written again under the new methods.
            result = TStorageHandlerResize( handler, transaction, 0ul );
        }
        if ( result == 0 )
        {
            if ( changeEncryption != 0 )
            {
                handler->Encryption = encryption;
            }
            else
            {
                handler->Compression = compression;
                handler->Level = compressionLevel;
                // A pagesPerCluster of 0 becomes 1.
                handler->PagesPerCluster = Math.Max( pagesPerCluster, 1u );
            }
            handler->CursorPage = 0u;
            result = TStorageWriteMethods( handler, transaction, newPassword, newPasswordLength );
        }
        if ( result == 0 )
        {
            result = TStorageHandlerIO( handler, transaction, 0ul, data, ( uint )size, 1 );
        }
        if ( result == 0 )
        {
            // After the data is rewritten, the file size is set to the size read at the start.
            result = TStorageHandlerSetSize( handler, transaction, size );
        }
        if ( transaction != null )
        {
            result = TStorageFinish( storage, transaction, result );
        }
        free( data );
        StoreLeaveCriticalSection( storage->Lock );
        TStorageFileHandlerClose( handler, 0 );
        TStorageFileHandlerDestroy( handler );
        return result;
    }

    unsafe public static int TStorageSetFileEncryption( StorageStruct *storage, ushort *fileName, uint encryption, ushort *oldPassword, uint oldPasswordLength, ushort *newPassword, uint newPasswordLength )
    {
        return TStorageRewriteFile( storage, fileName, oldPassword, oldPasswordLength, newPassword, newPasswordLength, encryption, 0u, 0u, 0u, 1 );
    }

    unsafe public static int TStorageSetFileCompression( StorageStruct *storage, ushort *fileName, uint compression, uint compressionLevel, ushort pagesPerCluster, ushort *password, uint passwordLength )
    {
        // The same password serves as old and new, so only the compression changes;
        // pagesPerCluster arrives here as a ushort.
        return TStorageRewriteFile( storage, fileName, password, passwordLength, password, passwordLength, 0u, compression, compressionLevel, pagesPerCluster, 0 );
    }
}
