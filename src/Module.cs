/*
 * Exposes a page-based storage engine through flat entry points and the low-level helpers beneath
 * them, working on raw 32-bit pointers whose fields are reached by fixed word or byte offsets. The
 * exported Storage* functions reject a zero handle with -24 and forward to T* routines. The
 * *Callback methods copy native buffers into managed arrays and raise On* events on the storage
 * object that GetStorage finds for UserData. The helpers swap byte order, link lists and caches,
 * manage transactions and critical sections, match wildcards, and implement zlib pieces (Adler-32,
 * deflate match search, tree scanning, inflate reset). Errors are negative ints with 0 for
 * success, and a nonzero sbyte, often -1, means true.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module
{
    /// <summary>
    /// Opens or creates a file with compression turned off. It forwards to
    /// StorageCreateFileCompressed with 0 for compression and level and 1 for pagesPerCluster, so
    /// the zero-handle check (-24) and all other behaviour come from that method.
    /// </summary>
    unsafe public static int StorageCreateFile( int storage, ushort *fileName, sbyte openExisting, sbyte createNew, sbyte readEnabled, sbyte writeEnabled, uint encryption, ushort *password, uint passwordLength, int *file, sbyte shareDenyRead, sbyte shareDenyWrite ) { return StorageCreateFileCompressed( storage, fileName, openExisting, createNew, readEnabled, writeEnabled, encryption, password, passwordLength, 0u, 0u, 1u, file, shareDenyRead, shareDenyWrite ); }

    /// <summary>
    /// Updates an Adler-32 checksum. The low 16 bits of adler hold the byte sum and the high 16
    /// bits the sum of sums, both kept modulo 65521. A null buffer returns 1, the starting value,
    /// whatever adler was. Example: adler 1 over bytes 1, 2 takes sum1 from 1 to 2 to 4 and sum2
    /// from 0 to 2 to 6, so the result is 6 &lt;&lt; 16 | 4.
    /// </summary>
    unsafe public static uint adler32( uint adler, byte *buffer, uint length )
    {
        uint sum1 = adler & 65535u;
        uint sum2 = adler >> 16;
        if ( buffer == null )
        {
            return 1u;
        }
        else if ( length > 0u )
        {
            // Data is taken in chunks of at most 5552 bytes, the longest run for which sum2 cannot
            // overflow 32 bits before the modulo reduction at the end of the chunk.
            int chunk;
            do
            {
                if ( length < 5552u )
                {
                    chunk = ( int )length;
                }
                else
                {
                    chunk = 5552;
                }
                length -= ( uint )chunk;
                if ( chunk >= 16 )
                {
                    // blocks counts whole 16-byte groups and chunk keeps the remainder: a
                    // 5552-byte chunk gives 347 blocks and 0 left over, and a 20-byte chunk gives
                    // 1 block and 4 left over.
                    uint blocks = ( uint )( chunk >> 4 );
                    chunk += -16 * ( int )blocks;
                    do
                    {
                        // Each byte is added to sum1, and then the new sum1 is added to sum2; the
                        // step is unrolled sixteen times.
                        sum1 += *buffer; sum2 += sum1;
                        sum1 += *( buffer + 1 ); sum2 += sum1;
                        sum1 += *( buffer + 2 ); sum2 += sum1;
                        sum1 += *( buffer + 3 ); sum2 += sum1;
                        sum1 += *( buffer + 4 ); sum2 += sum1;
                        sum1 += *( buffer + 5 ); sum2 += sum1;
                        sum1 += *( buffer + 6 ); sum2 += sum1;
                        sum1 += *( buffer + 7 ); sum2 += sum1;
                        sum1 += *( buffer + 8 ); sum2 += sum1;
                        sum1 += *( buffer + 9 ); sum2 += sum1;
                        sum1 += *( buffer + 10 ); sum2 += sum1;
                        sum1 += *( buffer + 11 ); sum2 += sum1;
                        sum1 += *( buffer + 12 ); sum2 += sum1;
                        sum1 += *( buffer + 13 ); sum2 += sum1;
                        sum1 += *( buffer + 14 ); sum2 += sum1;
                        sum1 += *( buffer + 15 ); sum2 += sum1;
                        buffer += 16;
                        blocks -= 1u;
                    } while ( blocks != 0u );
                }
                // Handles the tail bytes that did not fill a 16-byte block, including all bytes of
                // a chunk shorter than 16.
                if ( chunk != 0 )
                {
                    do
                    {
                        sum1 += *buffer;
                        ++buffer;
                        sum2 += sum1;
                        --chunk;
                    } while ( chunk != 0 );
                }
                // Reducing once per chunk instead of once per byte is what the 5552-byte limit
                // makes safe.
                sum1 %= 65521u;
                sum2 %= 65521u;
            } while ( length > 0u );
        }
        return sum2 << 16 | sum1;
    }

    /// <summary>
    /// Walks the chain of earlier window positions starting at curMatch. It returns the length of
    /// the longest match with the bytes at strStart and records that match's start in state word
    /// 26. The result never exceeds the lookahead.
    /// </summary>
    unsafe public static uint LongestMatch( internal_state *state, uint curMatch )
    {
        // State fields are read by word index. chainLength bounds how many chain links are
        // followed before giving up.
        uint chainLength = ( uint )*( ( int * )state + 29 );
        int strStart = *( ( int * )state + 25 );
        int window = *( ( int * )state + 12 );
        byte *scan = ( byte * )( strStart + window );
        int prevLength = *( ( int * )state + 28 );
        int bestLength = prevLength;
        int niceMatch = *( ( int * )state + 34 );
        uint windowSize = ( uint )*( ( int * )state + 9 );
        // Candidates at or before limit lie too far back. limit is strStart - windowSize + 262
        // once strStart passes windowSize - 262, and 0 before that. Example: windowSize 32768 and
        // strStart 40000 give limit 7494.
        uint limit = ( ( uint )strStart > windowSize - 262u ) ? ( ( uint )strStart - windowSize + 262u ) : 0u;
        ushort *prev = ( ushort * )*( ( int * )state + 14 );
        uint windowMask = ( uint )*( ( int * )state + 11 );
        // strEnd marks 258 bytes past the scan start, the longest match deflate allows, and bounds
        // the comparison loop.
        byte *strEnd = ( byte * )( strStart + window + 258 );
        // The bytes at bestLength-1 and bestLength are cached. A candidate that cannot beat the
        // current best is then rejected with two reads, before any full comparison.
        byte scanEnd1 = *( scan + ( bestLength - 1 ) );
        byte scanEnd = *( scan + bestLength );
        // When the previous match already reaches the threshold in state word 33, only a quarter
        // of the chain is searched.
        if ( ( uint )prevLength >= ( uint )*( ( int * )state + 33 ) )
        {
            chainLength = chainLength >> 2;
        }
        uint lookahead = ( uint )*( ( int * )state + 27 );
        // niceMatch is clamped to the lookahead, since a match can never be longer than the bytes
        // available.
        if ( ( uint )niceMatch > lookahead )
        {
            niceMatch = ( int )lookahead;
        }
        do
        {
            byte *match = ( byte * )( window + ( int )curMatch );
            // A candidate must agree at both cached end bytes of the current best and at the first
            // byte before the second byte is checked.
            if ( *( match + bestLength ) == scanEnd && *( match + ( bestLength - 1 ) ) == scanEnd1 && *match == *scan )
            {
                match = match + 1;
                if ( *match == *( scan + 1 ) )
                {
                    // After these steps both pointers sit at offset 2. The loop increments before
                    // each compare, so comparison resumes at offset 3 and the byte at offset 2 is
                    // not compared here.
                    scan = scan + 2;
                    match = match + 1;
                    do
                    {
                        // Eight compares are made per pass. Starting at offset 2 and advancing
                        // eight per pass, scan reaches strEnd exactly after 32 full passes, so the
                        // measured length never exceeds 258.
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                        scan = scan + 1; match = match + 1;
                    } while ( ( *scan == *match ) && ( scan < strEnd ) );
                    // Converts the stop position into a length: scan stopped on the first
                    // differing byte, so stopping at offset 5 gives 5, and stopping at strEnd
                    // gives 258. scan is then moved back to the start for the next candidate.
                    int length = ( int )( scan - strEnd + 258 );
                    scan = strEnd - 258;
                    // A longer match replaces the best and its start goes to state word 26. The
                    // search ends as soon as the length reaches niceMatch; otherwise the cached
                    // end bytes are refreshed for the new length.
                    if ( length > bestLength )
                    {
                        *( ( int * )state + 26 ) = ( int )curMatch;
                        bestLength = length;
                        if ( length >= niceMatch )
                        {
                            break;
                        }
                        scanEnd1 = *( scan + ( length - 1 ) );
                        scanEnd = *( scan + length );
                    }
                }
            }
            // Follows the chain through the prev table, indexing with windowMask so positions wrap
            // within the window. Reaching limit or using up chainLength ends the search.
            curMatch = *( prev + ( windowMask & curMatch ) );
            if ( curMatch <= limit )
            {
                break;
            }
            chainLength -= 1u;
        } while ( chainLength != 0u );
        // The best length is clamped to the lookahead, so a match found near the end of the input
        // is never reported longer than the bytes that remain.
        if ( ( uint )bestLength <= lookahead )
        {
            return ( uint )bestLength;
        }
        else
        {
            return lookahead;
        }
    }

    /// <summary>
    /// Checks only the single candidate at curMatch. If its first two bytes match, the run is
    /// measured as in LongestMatch, the start is stored in state word 26, and the length is
    /// returned clamped to the lookahead. Otherwise it returns 2, below the 3-byte minimum length
    /// of a deflate match.
    /// </summary>
    unsafe public static uint LongestMatchFast( internal_state *state, uint curMatch )
    {
        int window = *( ( int * )state + 12 );
        int scanAddress = window + *( ( int * )state + 25 );
        byte *scan = ( byte * )scanAddress;
        byte *strEnd = ( byte * )( scanAddress + 258 );
        byte *match = ( byte * )( window + ( int )curMatch );
        if ( ( *match == *scan ) && ( *( match + 1 ) == *( scan + 1 ) ) )
        {
            scan = scan + 2;
            match = match + 2;
            do
            {
                // Same eight-per-pass comparison as LongestMatch, starting after offset 2 and
                // stopping at strEnd.
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1; if ( *scan != *match ) { break; }
                scan = scan + 1; match = match + 1;
            } while ( ( *scan == *match ) && ( scan < strEnd ) );
            // The length is counted from the scan start exactly as in LongestMatch, from 3 up to
            // 258.
            int length = ( int )( scan - strEnd + 258 );
            if ( length < 3 )
            {
                return 2u;
            }
            *( ( int * )state + 26 ) = ( int )curMatch;
            uint lookahead = ( uint )*( ( int * )state + 27 );
            return ( ( uint )length <= lookahead ) ? ( uint )length : lookahead;
        }
        else
        {
            return 2u;
        }
    }

    /// <summary>
    /// Native callback for creating a backing file. It finds the storage object for UserData,
    /// passes the name and the current handle by reference to OnFileCreate, and writes the possibly
    /// changed handle back. The handler sets the return code through result; a UserData of 0
    /// returns -1 without touching File.
    /// </summary>
    unsafe public static int FileCreateCallback( uint UserData, ushort *FileName, int *File, sbyte Overwrite, sbyte IsJournalFile )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            // GetStorage maps the UserData value to the storage object whose handlers receive the
            // call; every callback below starts with the same lookup.
            SolFS.SolFSStorage storage = GetStorage( UserData );
            uint file = ( uint )( *File );
            // new string reads the native name up to its terminating zero character, so FileName
            // must be zero-terminated.
            storage.OnFileCreate( storage, new string( ( char * )FileName ), ref file, Overwrite != 0, IsJournalFile != 0, ref result );
            *File = ( int )file;
        }
        else
        {
            // -1 is what every callback here returns when no UserData was supplied.
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Works like FileCreateCallback, but the read-only flag is also two-way. The native byte
    /// becomes a bool for OnFileOpen and is written back as 1 or 0 after the handler runs.
    /// </summary>
    unsafe public static int FileOpenCallback( uint UserData, ushort *FileName, int *File, sbyte *ReadOnly, sbyte IsJournalFile )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            bool readOnly = ( *ReadOnly != 0 );
            SolFS.SolFSStorage storage = GetStorage( UserData );
            uint file = ( uint )( *File );
            storage.OnFileOpen( storage, new string( ( char * )FileName ), ref file, ref readOnly, IsJournalFile != 0, ref result );
            *File = ( int )file;
            *ReadOnly = ( sbyte )( readOnly ? 1 : 0 );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Passes the handle by reference to OnFileClose and copies it back, so any change the handler
    /// makes, such as setting it to 0, reaches the native caller.
    /// </summary>
    unsafe public static int FileCloseCallback( uint UserData, int *File )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            uint file = ( uint )( *File );
            storage.OnFileClose( storage, ref file, ref result );
            *File = ( int )file;
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Forwards a flush to OnFileFlush. The handle goes by value because only the result code comes
    /// back.
    /// </summary>
    public static int FileFlushCallback( uint UserData, int File )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            storage.OnFileFlush( storage, File, ref result );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    unsafe public static int FileDeleteCallback( uint UserData, ushort *FileName )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            storage.OnFileDelete( storage, new string( ( char * )FileName ), ref result );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// size starts at 0 and is always written to the native pointer after OnFileGetSize, so a
    /// handler that does not set it reports a size of 0.
    /// </summary>
    unsafe public static int FileGetSizeCallback( uint UserData, int File, ulong *Size )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            ulong size = 0uL;
            storage.OnFileGetSize( storage, File, ref size, ref result );
            *Size = size;
        }
        else
        {
            result = -1;
        }
        return result;
    }

    public static int FileSetSizeCallback( uint UserData, int File, ulong NewSize )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            storage.OnFileSetSize( storage, File, NewSize, ref result );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Offset and Origin pass through unchanged; their interpretation is left to OnFileSeek.
    /// </summary>
    public static int FileSeekCallback( uint UserData, int File, long Offset, ushort Origin )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            storage.OnFileSeek( storage, File, Offset, Origin, ref result );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Reads go through a fresh managed array of Count bytes that OnFileRead fills. All Count bytes
    /// are then copied to the native buffer whatever result says, so bytes the handler leaves
    /// untouched arrive as zeros. A Count above int.MaxValue turns negative in the casts, and the
    /// array allocation then throws.
    /// </summary>
    unsafe public static int FileReadCallback( uint UserData, int File, void *Buffer, uint Count )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] data = new byte[( int )Count];
            storage.OnFileRead( storage, File, data, Count, ref result );
            Marshal.Copy( data, 0, new IntPtr( Buffer ), ( int )Count );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Writes copy the Count native bytes into a managed array first, so OnFileWrite works only on
    /// the copy and never sees the native pointer.
    /// </summary>
    unsafe public static int FileWriteCallback( uint UserData, int File, void *Buffer, uint Count )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] data = new byte[( int )Count];
            Marshal.Copy( new IntPtr( Buffer ), data, 0, ( int )Count );
            storage.OnFileWrite( storage, File, data, Count, ref result );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Hash buffers are fixed at 32 bytes in both directions. OnHashCalculate fills a zeroed
    /// 32-byte array, which is then copied in full to HashBuffer.
    /// </summary>
    unsafe public static int HashCalculateCallback( uint UserData, void *Buffer, uint Count, void *HashBuffer )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] data = new byte[( int )Count];
            Marshal.Copy( new IntPtr( Buffer ), data, 0, ( int )Count );
            byte[] hash = new byte[32];
            storage.OnHashCalculate( storage, data, hash, ref result );
            Marshal.Copy( hash, 0, new IntPtr( HashBuffer ), 32 );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// The stored 32-byte hash is copied in, OnHashValidate sets valid, and Valid is written as 1
    /// or 0. If the handler leaves valid alone, the data is reported invalid.
    /// </summary>
    unsafe public static int HashValidateCallback( uint UserData, void *Buffer, uint Count, void *HashBuffer, sbyte *Valid )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] data = new byte[( int )Count];
            Marshal.Copy( new IntPtr( Buffer ), data, 0, ( int )Count );
            byte[] hash = new byte[32];
            Marshal.Copy( new IntPtr( HashBuffer ), hash, 0, 32 );
            bool valid = false;
            storage.OnHashValidate( storage, data, hash, ref valid, ref result );
            *Valid = ( sbyte )( valid ? 1 : 0 );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Encryption works in place. Key and data are copied into managed arrays, OnDataEncrypt
    /// transforms data, and the same DataSize bytes are copied back over the native data, so the
    /// transform must keep the length unchanged. ObjectID and PageIndex are passed along as given.
    /// </summary>
    unsafe public static int DataEncryptCallback( uint UserData, sbyte *Key, uint KeyLength, sbyte *Data, uint DataSize, uint ObjectID, uint PageIndex )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] key = new byte[( int )KeyLength];
            Marshal.Copy( new IntPtr( Key ), key, 0, ( int )KeyLength );
            byte[] data = new byte[( int )DataSize];
            Marshal.Copy( new IntPtr( Data ), data, 0, ( int )DataSize );
            storage.OnDataEncrypt( storage, key, data, ObjectID, PageIndex, ref result );
            Marshal.Copy( data, 0, new IntPtr( Data ), ( int )DataSize );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Mirror of DataEncryptCallback using OnDataDecrypt, with the same in-place, fixed-length
    /// rule.
    /// </summary>
    unsafe public static int DataDecryptCallback( uint UserData, sbyte *Key, uint KeyLength, sbyte *Data, uint DataSize, uint ObjectID, uint PageIndex )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] key = new byte[( int )KeyLength];
            Marshal.Copy( new IntPtr( Key ), key, 0, ( int )KeyLength );
            byte[] data = new byte[( int )DataSize];
            Marshal.Copy( new IntPtr( Data ), data, 0, ( int )DataSize );
            storage.OnDataDecrypt( storage, key, data, ObjectID, PageIndex, ref result );
            Marshal.Copy( data, 0, new IntPtr( Data ), ( int )DataSize );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// *OutSize enters as the capacity of OutData. The output array is allocated at that size,
    /// OnDataCompress reports the produced length through outSize, and only that many bytes are
    /// copied out. The handler must leave outSize no larger than the capacity, because the final
    /// copy reads that many bytes from the array. CompressionLevel passes through unchanged.
    /// </summary>
    unsafe public static int DataCompressCallback( uint UserData, sbyte *InData, uint InSize, sbyte *OutData, uint *OutSize, uint CompressionLevel )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] input = new byte[( int )InSize];
            Marshal.Copy( new IntPtr( InData ), input, 0, ( int )InSize );
            byte[] output = new byte[*( ( int * )OutSize )];
            int outSize = *( ( int * )OutSize );
            storage.OnDataCompress( storage, input, output, ref outSize, CompressionLevel, ref result );
            *( ( int * )OutSize ) = outSize;
            Marshal.Copy( output, 0, new IntPtr( OutData ), outSize );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Uses the same capacity-in, length-out convention as DataCompressCallback, with
    /// OnDataDecompress producing the output.
    /// </summary>
    unsafe public static int DataDecompressCallback( uint UserData, sbyte *InData, uint InSize, sbyte *OutData, uint *OutSize )
    {
        int result = 0;
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            byte[] input = new byte[( int )InSize];
            Marshal.Copy( new IntPtr( InData ), input, 0, ( int )InSize );
            byte[] output = new byte[*( ( int * )OutSize )];
            int outSize = *( ( int * )OutSize );
            storage.OnDataDecompress( storage, input, output, ref outSize, ref result );
            *( ( int * )OutSize ) = outSize;
            Marshal.Copy( output, 0, new IntPtr( OutData ), outSize );
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Reports progress to OnProgress. The stop flag is two-way: it starts from the native value
    /// and is written back as 1 or 0. With UserData 0 nothing happens and Stop keeps its value.
    /// CanStop is passed on as the raw byte.
    /// </summary>
    unsafe public static void ProgressCallback( uint UserData, uint Operation, uint Progress, uint Total, sbyte CanStop, sbyte *Stop )
    {
        if ( UserData != 0 )
        {
            SolFS.SolFSStorage storage = GetStorage( UserData );
            bool stop = *Stop != 0;
            storage.OnProgress( storage, Operation, Progress, Total, CanStop, ref stop );
            *Stop = ( sbyte )( stop ? 1 : 0 );
        }
    }

    /// <summary>
    /// Resets a zlib inflate stream for reuse without freeing its state. Counters in the stream and
    /// state structures are zeroed, and the three code-table pointers in state words 17, 18 and 25
    /// are aimed at the table space that starts 330 words into the state. Returns 0, or -2, the
    /// zlib stream-error code, when the stream or its state pointer at word 7 is null.
    /// </summary>
    unsafe public static int inflateReset( z_stream_s *stream )
    {
        if ( stream != null )
        {
            uint stateAddress = ( uint )*( ( int * )stream + 7 );
            if ( stateAddress != 0u )
            {
                inflate_state *state = ( inflate_state * )stateAddress;
                *( ( int * )state + 6 ) = 0;
                *( ( int * )stream + 5 ) = 0;
                *( ( int * )stream + 2 ) = 0;
                *( ( int * )stream + 6 ) = 0;
                *( int * )state = 0;
                *( ( int * )state + 1 ) = 0;
                *( ( int * )state + 3 ) = 0;
                *( ( int * )state + 8 ) = 0;
                *( ( int * )state + 9 ) = 0;
                *( ( int * )state + 12 ) = 0;
                *( ( int * )state + 13 ) = 0;
                // codes holds an address, not a count: the pointer to word 330 of the state cast
                // to int, which relies on 32-bit pointers.
                int codes = ( int )( ( int * )state + 330 );
                *( ( int * )state + 25 ) = codes;
                *( ( int * )state + 18 ) = codes;
                *( ( int * )state + 17 ) = codes;
                return 0;
            }
        }
        return -2;
    }

    /// <summary>
    /// Releases one use of a data cluster. When the atomic use count at word 7 drops to 0, a
    /// cluster whose flag word has bit 2 set is saved first, and the cluster is destroyed only if
    /// that save returned 0, so a failed save leaves it alive. The error is stored into *result
    /// only while *result is still 0, which keeps the first failure across a series of calls.
    /// </summary>
    unsafe public static void TDataClusterUnUse( DataClusterStruct *cluster, int *result )
    {
        int error = 0;
        if ( InterlockedDecrement( ( int * )cluster + 7 ) == 0 )
        {
            if ( ( *( ( int * )cluster + 8 ) & 2 ) != 0 )
            {
                error = TDataClusterSave( cluster );
            }
            if ( error == 0 )
            {
                TDataClusterDestroy( cluster );
            }
        }
        if ( *result == 0 )
        {
            *result = error;
        }
    }

    /// <summary>
    /// Orders clusters by the unsigned 64-bit key at the start of each item, returning -1, 0 or 1
    /// as a sorted-list comparer expects.
    /// </summary>
    unsafe public static int TDataClustersListCompareItems( void *first, void *second )
    {
        ulong firstKey = ( ulong )( *( long * )first );
        ulong secondKey = ( ulong )( *( long * )second );
        if ( firstKey < secondKey )
        {
            return -1;
        }
        else if ( firstKey > secondKey )
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Resizes the item array of a list whose word 0 is the array pointer and word 2 the capacity.
    /// Each item is a 4-byte pointer, so capacity 10 asks for 40 bytes. A capacity equal to the
    /// current one does nothing, and capacity 0 frees the array and clears the pointer.
    /// </summary>
    unsafe public static int TListSetCapacity( ListStruct *list, int capacity )
    {
        if ( capacity != *( ( int * )list + 2 ) )
        {
            if ( capacity != 0 )
            {
                uint items = ( uint )*( int * )list;
                void **newItems;
                if ( items == 0u )
                {
                    // The first allocation uses malloc and later ones use realloc on the existing
                    // block.
                    newItems = ( void ** )malloc( ( uint )( capacity << 2 ) );
                }
                else
                {
                    newItems = ( void ** )realloc( ( void * )items, ( uint )( capacity << 2 ) );
                }
                // On allocation failure -19 is returned before anything is stored, so the array
                // pointer and capacity keep their old values.
                if ( newItems == null )
                {
                    return -19;
                }
                *( int * )list = ( int )newItems;
            }
            else
            {
                free( ( void * )*( int * )list );
                *( int * )list = 0;
            }
            *( ( int * )list + 2 ) = capacity;
        }
        return 0;
    }

    /// <summary>
    /// Orders items by raw pointer address, so items sort by where they live in memory.
    /// </summary>
    unsafe public static int TListCompareItems( void *first, void *second )
    {
        if ( first < second )
        {
            return -1;
        }
        else
        {
            return ( first > second ) ? 1 : 0;
        }
    }

    /// <summary>
    /// Removes the item at index by decrementing the count at word 1 and then sliding the later
    /// items down one slot. Example: count 5 and index 1 make the count 4 and move 3 items from
    /// slots 2 to 4 into slots 1 to 3. Removing the last item needs no move because index then
    /// equals the new count. The index must be below the old count.
    /// </summary>
    unsafe public static void TListDelete( ListStruct *list, int index )
    {
        *( ( int * )list + 1 ) = *( ( int * )list + 1 ) + -1;
        int count = *( ( int * )list + 1 );
        if ( index < count )
        {
            int item = ( index << 2 ) + *( int * )list;
            memmove( ( void * )item, ( void * )( item + 4 ), ( uint )( ( count - index ) << 2 ) );
        }
    }

    /// <summary>
    /// Links a storage object into the tree. Word 5 gets the parent, word 11 the depth (1 for a
    /// root, otherwise the parent's depth plus 1), word 4 the holder and word 8 the object id. The
    /// holder's word 5 points back at the object, so each can find the other.
    /// </summary>
    unsafe public static void TStorageObjectSet( StorageObjectStruct *storageObject, StorageObjectStruct *parent, ObjectHolderStruct *holder, uint objectId )
    {
        *( ( int * )storageObject + 5 ) = ( int )parent;
        if ( parent == null )
        {
            *( ( int * )storageObject + 11 ) = 1;
        }
        else
        {
            *( ( int * )storageObject + 11 ) = *( ( int * )parent + 11 ) + 1;
        }
        *( ( int * )storageObject + 4 ) = ( int )holder;
        *( ( int * )holder + 5 ) = ( int )storageObject;
        *( ( int * )storageObject + 8 ) = ( int )objectId;
    }

    /// <summary>
    /// Starts a transaction owned by this object, in the pointer slot at word 12. It begins the
    /// transaction on the storage at word 0 with mode 2 and then adds the object to it. Returns -10
    /// if the slot is already in use.
    /// </summary>
    unsafe public static int TStorageObjectStartTransaction( StorageObjectStruct *storageObject )
    {
        int result;
        TransactionStruct **transaction = ( TransactionStruct ** )( ( int * )storageObject + 12 );
        if ( *( int * )transaction != 0 )
        {
            result = -10;
        }
        else
        {
            result = TStorageStartTransaction( ( StorageStruct * )*( int * )storageObject, transaction, 2u );
            if ( result == 0 )
            {
                result = TTransactionAddObject( *transaction, storageObject );
            }
        }
        return result;
    }

    /// <summary>
    /// Makes sure the object has a transaction. If one is already present, *started becomes 0.
    /// Otherwise *started becomes -1 and a new transaction is begun as in
    /// TStorageObjectStartTransaction; *started is set before the attempt, so it reads -1 even when
    /// starting fails. A caller that sees -1 owns the transaction and must commit it or roll it
    /// back.
    /// </summary>
    unsafe public static int TStorageObjectCheckTransaction( StorageObjectStruct *storageObject, sbyte *started )
    {
        int result = 0;
        TransactionStruct **transaction = ( TransactionStruct ** )( ( int * )storageObject + 12 );
        if ( *( int * )transaction != 0 )
        {
            *started = 0;
        }
        else
        {
            *started = -1;
            result = TStorageStartTransaction( ( StorageStruct * )*( int * )storageObject, transaction, 2u );
            if ( result == 0 )
            {
                result = TTransactionAddObject( *transaction, storageObject );
            }
        }
        return result;
    }

    /// <summary>
    /// Changes the object's data size under its critical section at word 9. If no transaction is
    /// present, one is opened here; it is committed on success or rolled back on any failure before
    /// the lock is released. An existing transaction is used as is and left open for its owner. The
    /// rollback's own result is ignored, so the earlier error is what gets returned.
    /// </summary>
    unsafe public static int TStorageObjectSetDataSize( StorageObjectStruct *storageObject, ulong size )
    {
        StoreEnterCriticalSection( *( ( int * )storageObject + 9 ) );
        int result = 0;
        sbyte ownTransaction;
        TransactionStruct **transaction = ( TransactionStruct ** )( ( int * )storageObject + 12 );
        if ( *( int * )transaction != 0 )
        {
            ownTransaction = 0;
        }
        else
        {
            ownTransaction = -1;
            result = TStorageStartTransaction( ( StorageStruct * )*( int * )storageObject, transaction, 2u );
            if ( result == 0 )
            {
                result = TTransactionAddObject( *transaction, storageObject );
            }
        }
        if ( result == 0 )
        {
            // The size change runs with 0 as its third argument inside whichever transaction is
            // current.
            result = TStorageObjectInternalSetDataSize( storageObject, size, 0, *transaction );
        }
        if ( ownTransaction != 0 )
        {
            if ( result == 0 )
            {
                result = TStorageCommitTransaction( ( StorageStruct * )*( int * )storageObject, *transaction );
            }
            else
            {
                TStorageRollbackTransaction( ( StorageStruct * )*( int * )storageObject, *transaction );
            }
        }
        StoreLeaveCriticalSection( *( ( int * )storageObject + 9 ) );
        return result;
    }

    /// <summary>
    /// Orders pages by the unsigned value in each item's second word.
    /// </summary>
    unsafe public static int TPagesListCompareItems( void *first, void *second )
    {
        uint firstPage = ( uint )*( ( int * )first + 1 );
        uint secondPage = ( uint )*( ( int * )second + 1 );
        if ( firstPage < secondPage )
        {
            return -1;
        }
        else
        {
            return ( firstPage > secondPage ) ? 1 : 0;
        }
    }

    /// <summary>
    /// Stores the path separator in the ushort at byte 6. Like the other setters that test the
    /// first byte, it returns -14 and changes nothing once that byte is nonzero. These options must
    /// therefore be set before the storage is created or opened, as StorageCreate and StorageOpen
    /// do.
    /// </summary>
    unsafe public static int TStorageSetSeparator( StorageStruct *storage, ushort separator )
    {
        int result = 0;
        if ( *( sbyte * )storage != 0 )
        {
            result = -14;
        }
        else
        {
            *( ( ushort * )storage + 3 ) = separator;
        }
        return result;
    }

    /// <summary>
    /// Sets the transactions flag at byte 3, under the same first-byte rule as
    /// TStorageSetSeparator.
    /// </summary>
    unsafe public static int TStorageSetUseTransactions( StorageStruct *storage, sbyte useTransactions )
    {
        int result = 0;
        if ( *( sbyte * )storage != 0 )
        {
            result = -14;
        }
        else
        {
            *( ( sbyte * )storage + 3 ) = useTransactions;
        }
        return result;
    }

    /// <summary>
    /// Sets the access-time flag at byte 4, under the same first-byte rule as TStorageSetSeparator.
    /// </summary>
    unsafe public static int TStorageSetUseAccessTime( StorageStruct *storage, sbyte useAccessTime )
    {
        int result = 0;
        if ( *( sbyte * )storage != 0 )
        {
            result = -14;
        }
        else
        {
            *( ( sbyte * )storage + 4 ) = useAccessTime;
        }
        return result;
    }

    /// <summary>
    /// Unlike the other setters, this one does not test the first byte, so case sensitivity can be
    /// changed at any time; it always returns 0.
    /// </summary>
    unsafe public static int TStorageSetCaseSensitive( StorageStruct *storage, sbyte caseSensitive )
    {
        *( ( sbyte * )storage + 8 ) = caseSensitive;
        return 0;
    }

    /// <summary>
    /// Reverses the byte order of a directory entry in place: five 32-bit fields, then 22 UTF-16
    /// characters starting at byte 20. Together they cover 20 + 44 = 64 bytes, the entry stride
    /// used by TStorageSwapData. Swapping is its own inverse, so the same call converts in either
    /// direction.
    /// </summary>
    unsafe public static void TStorageSwapDirectoryEntry( DirectoryEntryStruct *entry )
    {
        *( int * )entry = ( int )SwapLongWord( ( uint )*( int * )entry );
        *( ( int * )entry + 1 ) = ( int )SwapLongWord( ( uint )*( ( int * )entry + 1 ) );
        *( ( int * )entry + 2 ) = ( int )SwapLongWord( ( uint )*( ( int * )entry + 2 ) );
        *( ( int * )entry + 3 ) = ( int )SwapLongWord( ( uint )*( ( int * )entry + 3 ) );
        *( ( int * )entry + 4 ) = ( int )SwapLongWord( ( uint )*( ( int * )entry + 4 ) );
        ushort *name = ( ushort * )( ( byte * )entry + 20 );
        uint count = 22u;
        do
        {
            *name = SwapWord( *name );
            name = name + 1;
            count -= 1u;
        } while ( count > 0u );
    }

    /// <summary>
    /// Converts a page between native and stored byte order in place. The page type in the first
    /// ushort decides the layout, so it must be read in native order: it is swapped before use when
    /// fromStorage is set and read as is otherwise. Only then is the field itself swapped. A page
    /// of the type held in storage word 6 is treated as an array of ushorts across the page size in
    /// storage word 4. Every other page has 32-bit fields at bytes 4 and 8, followed by a layout
    /// chosen by type.
    /// </summary>
    unsafe public static void TStorageSwapData( StorageStruct *storage, BasePageHeaderStruct *page, sbyte fromStorage )
    {
        byte *data = ( byte * )page;
        uint pageType;
        if ( fromStorage != 0 )
        {
            pageType = SwapWord( *( ushort * )data );
        }
        else
        {
            pageType = *( ushort * )data;
        }
        *( ushort * )data = SwapWord( *( ushort * )data );
        if ( ( int )pageType == *( ( int * )storage + 6 ) )
        {
            // Word 0 was swapped above, so the loop starts at index 1. A 512-byte page gives 256
            // words, of which indexes 1 to 255 are swapped here.
            uint wordCount = ( ( uint )*( ( int * )storage + 4 ) ) >> 1;
            uint index = 1u;
            if ( 1u < wordCount )
            {
                do
                {
                    *( ( ushort * )data + index ) = SwapWord( *( ( ushort * )data + index ) );
                    index += 1u;
                } while ( index < wordCount );
            }
        }
        else
        {
            *( int * )( data + 4 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 4 ) );
            *( int * )( data + 8 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 8 ) );
            // The header page carries a ushort at byte 12, 64 UTF-16 characters from byte 14 to
            // 141, 32-bit and 16-bit fields from 144 to 171, and one directory entry at 172.
            if ( pageType == HeaderPageType )
            {
                *( ushort * )( data + 12 ) = SwapWord( *( ushort * )( data + 12 ) );
                ushort *text = ( ushort * )( data + 14 );
                uint count = 64u;
                do
                {
                    *text = SwapWord( *text );
                    text = text + 1;
                    count -= 1u;
                } while ( count > 0u );
                *( int * )( data + 144 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 144 ) );
                *( int * )( data + 148 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 148 ) );
                *( int * )( data + 152 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 152 ) );
                *( int * )( data + 156 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 156 ) );
                *( ushort * )( data + 160 ) = SwapWord( *( ushort * )( data + 160 ) );
                *( ushort * )( data + 162 ) = SwapWord( *( ushort * )( data + 162 ) );
                *( int * )( data + 164 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 164 ) );
                *( int * )( data + 168 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 168 ) );
                // The embedded directory entry is swapped with the same routine used for directory
                // pages and directory tags.
                TStorageSwapDirectoryEntry( ( DirectoryEntryStruct * )( data + 172 ) );
            }
            else
            {
                *( int * )( data + 12 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 12 ) );
                *( int * )( data + 16 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 16 ) );
                *( int * )( data + 20 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 20 ) );
                *( int * )( data + 24 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 24 ) );
                // Type 32 keeps a 32-bit value at byte 28, which is swapped in its own case below.
                // Only the other types get two ushorts swapped at bytes 28 and 30.
                if ( pageType != 32u )
                {
                    *( ushort * )( data + 28 ) = SwapWord( *( ushort * )( data + 28 ) );
                    *( ushort * )( data + 30 ) = SwapWord( *( ushort * )( data + 30 ) );
                }
                // Cases are offsets from 31: case 0 is type 31, case 1 is type 32, case 2 is type
                // 33 and case 6 is type 37. Other types need nothing past the common header.
                switch ( ( int )pageType - 31 )
                {
                    case 0:
                    {
                        // Type 31 stores ushorts from byte 32 to the end of the page: (pageSize -
                        // 32) / 2 of them, which is 240 for a 512-byte page.
                        uint wordCount = ( ( uint )( *( ( int * )storage + 4 ) - 32 ) ) >> 1;
                        uint index = 0u;
                        if ( 0u < wordCount )
                        {
                            do
                            {
                                *( ( ushort * )( data + 32 ) + index ) = SwapWord( *( ( ushort * )( data + 32 ) + index ) );
                                index += 1u;
                            } while ( index < wordCount );
                        }
                        break;
                    }
                    case 1:
                    {
                        // Type 32 holds a chain of tags. The used size at byte 32 is read in
                        // native order, in the same way as the page type, before its field is
                        // swapped.
                        ushort usedSize = *( ushort * )( data + 32 );
                        if ( fromStorage != 0 )
                        {
                            usedSize = SwapWord( usedSize );
                        }
                        // Tags begin at byte 36 and are walked only within limit, the smaller of
                        // the used size and the page size, so a damaged used size cannot carry the
                        // walk past the page.
                        ushort offset = 36;
                        *( int * )( data + 28 ) = ( int )SwapLongWord( ( uint )*( int * )( data + 28 ) );
                        *( ushort * )( data + 32 ) = SwapWord( *( ushort * )( data + 32 ) );
                        uint pageSize = ( uint )*( ( int * )storage + 4 );
                        uint limit = ( usedSize < pageSize ) ? usedSize : pageSize;
                        if ( 36u < limit )
                        {
                            ushort tagType = 0;
                            ushort tagSize = 0;
                            do
                            {
                                byte *tag = data + offset;
                                // Each tag needs a 12-byte header: type, size and two 32-bit
                                // values. A header that would not fit, a size below 12, or a tag
                                // that runs past limit stops the walk and leaves the rest of the
                                // page untouched.
                                if ( offset + 12u > limit )
                                {
                                    break;
                                }
                                ushort rawSize = *( ushort * )( tag + 2 );
                                uint currentSize = ( fromStorage != 0 ) ? SwapWord( rawSize ) : rawSize;
                                if ( currentSize < 12u || offset + currentSize > limit )
                                {
                                    break;
                                }
                                // tagType and tagSize must be native values for the switch and the
                                // advance. When converting to storage they are read before
                                // swapping; when converting from storage they are read after it.
                                if ( fromStorage == 0 )
                                {
                                    tagType = *( ushort * )tag;
                                    tagSize = *( ushort * )( tag + 2 );
                                }
                                *( ushort * )tag = SwapWord( *( ushort * )tag );
                                ushort swappedSize = SwapWord( *( ushort * )( tag + 2 ) );
                                *( ushort * )( tag + 2 ) = swappedSize;
                                if ( fromStorage != 0 )
                                {
                                    tagType = *( ushort * )tag;
                                    tagSize = swappedSize;
                                }
                                *( int * )( tag + 4 ) = ( int )SwapLongWord( ( uint )*( int * )( tag + 4 ) );
                                *( int * )( tag + 8 ) = ( int )SwapLongWord( ( uint )*( int * )( tag + 8 ) );
                                switch ( tagType )
                                {
                                    case 0:
                                    {
                                        // Type 0 needs at least 48 bytes: three doubles at bytes
                                        // 16, 24 and 32, and two 32-bit values at 40 and 44.
                                        if ( tagSize >= 48 )
                                        {
                                            *( double * )( tag + 16 ) = SwapDouble( *( double * )( tag + 16 ) );
                                            *( double * )( tag + 24 ) = SwapDouble( *( double * )( tag + 24 ) );
                                            *( double * )( tag + 32 ) = SwapDouble( *( double * )( tag + 32 ) );
                                            *( int * )( tag + 40 ) = ( int )SwapLongWord( ( uint )*( int * )( tag + 40 ) );
                                            *( int * )( tag + 44 ) = ( int )SwapLongWord( ( uint )*( int * )( tag + 44 ) );
                                        }
                                        break;
                                    }
                                    case 1:
                                    {
                                        // Type 1 holds 64-byte directory entries after the header;
                                        // a 140-byte tag holds (140 - 12) / 64 = 2 of them.
                                        uint entryCount = ( tagSize - 12u ) >> 6;
                                        if ( 0u < entryCount )
                                        {
                                            byte *entry = tag + 12;
                                            uint remaining = entryCount;
                                            do
                                            {
                                                TStorageSwapDirectoryEntry( ( DirectoryEntryStruct * )entry );
                                                entry = entry + 64;
                                                remaining -= 1u;
                                            } while ( remaining > 0u );
                                        }
                                        break;
                                    }
                                    case 3:
                                    {
                                        // Type 3 has one 32-bit value at byte 12 when the tag is
                                        // at least 16 bytes long.
                                        if ( tagSize >= 16 )
                                        {
                                            *( int * )( tag + 12 ) = ( int )SwapLongWord( ( uint )*( int * )( tag + 12 ) );
                                        }
                                        break;
                                    }
                                    case 5:
                                    {
                                        // Type 5 holds UTF-16 characters after the header. Any
                                        // other tag type keeps its body as raw bytes.
                                        uint charCount = ( tagSize - 12u ) >> 1;
                                        uint index = 0u;
                                        if ( 0u < charCount )
                                        {
                                            do
                                            {
                                                *( ( ushort * )( tag + 12 ) + index ) = SwapWord( *( ( ushort * )( tag + 12 ) + index ) );
                                                index += 1u;
                                            } while ( index < charCount );
                                        }
                                        break;
                                    }
                                    default:
                                    {
                                        break;
                                    }
                                }
                                // Advances by the native tag size. Example: with limit 100, a
                                // 40-byte tag at 36 moves offset to 76; a following tag there
                                // needs 76 + 12 <= 100 and must end by byte 100.
                                offset = ( ushort )( tagSize + offset );
                            } while ( offset < limit );
                        }
                        break;
                    }
                    case 2:
                    {
                        // Type 33 holds directory entries from byte 32. Their count is storage
                        // word 5 divided by the 64-byte entry size.
                        uint entryCount = ( ( uint )*( ( int * )storage + 5 ) ) >> 6;
                        if ( 0u < entryCount )
                        {
                            byte *entry = data + 32;
                            uint remaining = entryCount;
                            do
                            {
                                TStorageSwapDirectoryEntry( ( DirectoryEntryStruct * )entry );
                                entry = entry + 64;
                                remaining -= 1u;
                            } while ( remaining > 0u );
                        }
                        break;
                    }
                    case 6:
                    {
                        // Type 37 is swapped as ushorts from byte 32 to the page end, the same way
                        // as type 31.
                        uint wordCount = ( ( uint )( *( ( int * )storage + 4 ) - 32 ) ) >> 1;
                        uint index = 0u;
                        if ( 0u < wordCount )
                        {
                            do
                            {
                                *( ( ushort * )( data + 32 ) + index ) = SwapWord( *( ( ushort * )( data + 32 ) + index ) );
                                index += 1u;
                            } while ( index < wordCount );
                        }
                        break;
                    }
                    default:
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the storage's data and log file names and records the borrow flag at byte 56. With
    /// borrowNames nonzero the caller's pointers are stored directly, the data name in words 12 and
    /// 15 and the log name in words 13 and 17, and they must stay valid while the storage uses
    /// them. Otherwise fresh copies go into words 12 and 13. A null logName is kept as 0.
    /// </summary>
    unsafe public static int TStorageCopyFileNames( StorageStruct *storage, ushort *fileName, ushort *logName, sbyte borrowNames )
    {
        int result = 0;
        *( ( sbyte * )storage + 56 ) = borrowNames;
        if ( borrowNames != 0 )
        {
            *( ( int * )storage + 12 ) = ( int )fileName;
            *( ( int * )storage + 15 ) = ( int )fileName;
            *( ( int * )storage + 13 ) = ( int )logName;
            *( ( int * )storage + 17 ) = ( int )logName;
        }
        else
        {
            // The copy length comes from wcslen, so the name must be zero-terminated. A failed
            // copy returns -19; if the log-name copy is the one that fails, the data-name copy is
            // freed first.
            int fileNameCopy = ( int )StoreWideStrNNew( fileName, wcslen( fileName ) );
            *( ( int * )storage + 12 ) = fileNameCopy;
            if ( fileNameCopy == 0 )
            {
                result = -19;
            }
            else if ( logName != null )
            {
                int logNameCopy = ( int )StoreWideStrNNew( logName, wcslen( logName ) );
                *( ( int * )storage + 13 ) = logNameCopy;
                if ( logNameCopy == 0 )
                {
                    free( ( void * )*( ( int * )storage + 12 ) );
                    result = -19;
                }
            }
            else
            {
                *( ( int * )storage + 13 ) = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Tests one page header in the pages array, where each 36-byte header is indexed by page
    /// number. The page must be below pageCount, and its header must carry its own index at byte 4.
    /// Except for page 1, the object id at byte 20 must equal expectedObject, and the type must be
    /// nonzero and equal expectedType; uint.MaxValue and 65535 act as wildcards. checkKind 1 then
    /// requires ownerId at byte 12, with page 2 also accepted for owner 1. checkKind 2 compares
    /// ownerId with byte 16. Returns 1 or 0.
    /// </summary>
    unsafe public static sbyte TStorageCheckPage( StorageStruct *storage, AnyPageHeaderStruct *pages, sbyte *flags, uint *references, uint pageIndex, uint ownerId, uint pageCount, ushort checkKind, ushort expectedType, uint expectedObject, uint reserved, ushort reservedType, uint *reservedCounters )
    {
        sbyte valid = ( pageIndex < pageCount ) ? ( sbyte )1 : ( sbyte )0;
        if ( valid != 0 )
        {
            // The header offset is pageIndex * 36, so page 3's header starts at byte 108.
            byte *header = ( byte * )pages + pageIndex * 36u;
            bool matches = *( int * )( header + 4 ) == ( int )pageIndex;
            if ( matches && pageIndex != 1u )
            {
                if ( *( int * )( header + 20 ) != ( int )expectedObject && expectedObject != uint.MaxValue )
                {
                    matches = false;
                }
                else
                {
                    ushort pageType = *( ushort * )header;
                    if ( pageType == 0 || ( pageType != expectedType && expectedType != 65535 ) )
                    {
                        matches = false;
                    }
                }
            }
            valid = matches ? ( sbyte )1 : ( sbyte )0;
            if ( valid != 0 )
            {
                if ( checkKind == 1 )
                {
                    bool owned = *( int * )( header + 12 ) == ( int )ownerId || ( pageIndex == 2u && ownerId == 1u );
                    valid = owned ? ( sbyte )1 : ( sbyte )0;
                    // Each successful kind-1 check adds one to references[pageIndex], so a page
                    // reached from two entries ends with a count of 2.
                    if ( valid != 0 )
                    {
                        *( references + pageIndex ) = *( references + pageIndex ) + 1;
                    }
                }
                else if ( checkKind == 2 )
                {
                    valid = ( *( int * )( header + 16 ) == ( int )ownerId ) ? ( sbyte )1 : ( sbyte )0;
                }
            }
        }
        return valid;
    }

    /// <summary>
    /// Validates a directory entry whose object id sits in word 0 and repairs it in place. An id of
    /// 0 marks an empty slot and returns -1, the same as a valid entry. Any repair returns 0 and
    /// sets bit 2 in flags[ownerId].
    /// </summary>
    unsafe public static sbyte TStorageCheckDirectoryEntry( StorageStruct *storage, DirectoryEntryStruct *entry, AnyPageHeaderStruct *pages, sbyte *flags, uint *references, uint ownerId, uint pageCount, uint *counters )
    {
        sbyte valid = -1;
        uint objectId = ( uint )*( int * )entry;
        if ( objectId != 0u )
        {
            uint firstPage = ( uint )*( ( int * )entry + 1 );
            // The first page in word 1 must be a type-32 page of this object and owned by ownerId.
            // If it is not, the id and the first page are both cleared.
            if ( firstPage != 0u && TStorageCheckPage( storage, pages, flags, references, firstPage, ownerId, pageCount, 1, 32, objectId, 0u, 65535, counters ) == 0 )
            {
                valid = 0;
                *( int * )entry = 0;
                *( ( int * )entry + 1 ) = 0;
                *( flags + ownerId ) = ( sbyte )( *( flags + ownerId ) | 2 );
            }
            uint extraPage = ( uint )*( ( int * )entry + 4 );
            // The page in word 4 must be a type-31 page of the object. The id is read again from
            // word 0, so after the first repair cleared it, the expected object is 0. On failure
            // word 4 is cleared and word 3 is set to 22.
            if ( extraPage != 0u && TStorageCheckPage( storage, pages, flags, references, extraPage, ownerId, pageCount, 1, 31, ( uint )*( int * )entry, 0u, 65535, counters ) == 0 )
            {
                valid = 0;
                *( ( int * )entry + 3 ) = 22;
                *( ( int * )entry + 4 ) = 0;
                *( flags + ownerId ) = ( sbyte )( *( flags + ownerId ) | 2 );
            }
        }
        return valid;
    }

    /// <summary>
    /// Reports the read-only flag at byte 1. It returns -15 while the first byte is 0, the opposite
    /// condition to the one the setters refuse on.
    /// </summary>
    unsafe public static int TStorageIsReadOnly( StorageStruct *storage, sbyte *readOnly )
    {
        int result = 0;
        if ( *( sbyte * )storage == 0 )
        {
            result = -15;
        }
        else
        {
            *readOnly = *( ( sbyte * )storage + 1 );
        }
        return result;
    }

    /// <summary>
    /// Either output may be null and is then skipped. The info pointer is an address 18 bytes past
    /// the pointer in word 19, not a separate allocation.
    /// </summary>
    unsafe public static int TStorageGetInfo( StorageStruct *storage, uint *pageSize, ushort **info )
    {
        int result = 0;
        if ( *( sbyte * )storage == 0 )
        {
            result = -15;
        }
        else
        {
            if ( pageSize != null )
            {
                *( int * )pageSize = *( ( int * )storage + 4 );
            }
            if ( info != null )
            {
                *( int * )info = *( ( int * )storage + 19 ) + 18;
            }
        }
        return result;
    }

    /// <summary>
    /// Stores the percentage in word 3 as given, with no range check and no test of the first byte.
    /// </summary>
    unsafe public static void TStorageSetAutoCompact( StorageStruct *storage, uint percent )
    {
        *( ( int * )storage + 3 ) = ( int )percent;
    }

    /// <summary>
    /// Puts a page holder at the head of the storage's page cache, once: bit 128 of the ushort at
    /// byte 28 marks it as cached, so a second call does nothing. The list is doubly linked, with
    /// next at holder word 4 and previous at word 5. The head slot is storage word 128 (byte 512),
    /// and storage + 496 is a sentinel whose next field, 16 bytes in, is that slot. The old head's
    /// previous link is written without a null test, so the head slot must always point at a node,
    /// possibly the sentinel.
    /// </summary>
    unsafe public static int TStorageAddPageToCache( StorageStruct *storage, PageHolderStruct *holder )
    {
        if ( ( *( ( ushort * )holder + 14 ) & 128 ) == 0 )
        {
            int first = *( ( int * )storage + 128 );
            *( ( int * )holder + 4 ) = first;
            *( ( int * )holder + 5 ) = ( int )storage + 496;
            *( ( int * )storage + 128 ) = ( int )holder;
            *( ( int * )first + 5 ) = ( int )holder;
            *( ( short * )holder + 14 ) = ( short )( *( ( ushort * )holder + 14 ) | 128 );
            // When the count in word 133 exceeds the limit in word 132, TStoragePageDataLoaded is
            // called. Its result is dropped, and the method always returns 0.
            if ( *( ( int * )storage + 133 ) > *( ( int * )storage + 132 ) )
            {
                TStoragePageDataLoaded( storage );
            }
        }
        return 0;
    }

    /// <summary>
    /// Zeroes the limit in word 132 for the duration of the call, so that TStoragePageDataLoaded
    /// acts on the whole cache, and then restores the limit. Everything runs under the critical
    /// section in word 111, and the count in word 133 is decremented afterwards. Returns the result
    /// of TStoragePageDataLoaded.
    /// </summary>
    unsafe public static int TStorageEmptyCache( StorageStruct *storage )
    {
        StoreEnterCriticalSection( *( ( int * )storage + 111 ) );
        int limit = *( ( int * )storage + 132 );
        *( ( int * )storage + 132 ) = 0;
        int result = TStoragePageDataLoaded( storage );
        InterlockedDecrement( ( int * )storage + 133 );
        *( ( int * )storage + 132 ) = limit;
        StoreLeaveCriticalSection( *( ( int * )storage + 111 ) );
        return result;
    }

    /// <summary>
    /// Performs no I/O. It refuses with -17 when the read-only byte 1 is set; otherwise it sets
    /// bits 2 and 64 in the holder's flag word at byte 28.
    /// </summary>
    unsafe public static int TStorageWritePage( StorageStruct *storage, PageHolderStruct *holder, TransactionStruct *transaction )
    {
        int result = 0;
        if ( *( ( sbyte * )storage + 1 ) != 0 )
        {
            result = -17;
        }
        else
        {
            *( ( short * )holder + 14 ) = ( short )( *( ( ushort * )holder + 14 ) | 66 );
        }
        return result;
    }

    /// <summary>
    /// Releases an object and each of its ancestors, following the parent links in word 5 up to the
    /// root. For each one it enters the object's critical section, drops the use count in word 10,
    /// and offers the object to the cache. TStorageAddObjectToCache leaves that section again, so
    /// entries and exits pair up. With alreadyLocked nonzero, the caller is taken to hold the first
    /// object's section: it is not entered again here, but it is still left.
    /// </summary>
    unsafe public static void TStorageReturnObject( StorageStruct *storage, StorageObjectStruct *storageObject, sbyte alreadyLocked )
    {
        StorageObjectStruct *first = storageObject;
        if ( storageObject != null )
        {
            StorageObjectStruct *parent;
            do
            {
                // The parent is read before the cache call releases this object's lock.
                parent = ( StorageObjectStruct * )*( ( int * )storageObject + 5 );
                if ( alreadyLocked == 0 || storageObject != first )
                {
                    StoreEnterCriticalSection( *( ( int * )storageObject + 9 ) );
                }
                InterlockedDecrement( ( int * )storageObject + 10 );
                TStorageAddObjectToCache( ( StorageStruct * )*( int * )storageObject, storageObject );
                storageObject = parent;
            } while ( parent != null );
        }
    }

    /// <summary>
    /// Caches an object only when its use count (word 10) is 0, it has no transaction (word 12),
    /// and bit 512 of word 1 is clear; setting that bit keeps it from being linked twice. It is
    /// inserted at the list head with next in word 2 and previous in word 3. The head slot is
    /// storage word 64 (byte 256), and the sentinel at storage + 248 has that slot 8 bytes in. The
    /// cache lock at word 21 is held throughout, and the object's lock at word 9, which the caller
    /// must hold, is released on both paths.
    /// </summary>
    unsafe public static void TStorageAddObjectToCache( StorageStruct *storage, StorageObjectStruct *storageObject )
    {
        StoreEnterCriticalSection( *( ( int * )storage + 21 ) );
        if ( ( *( ( int * )storageObject + 10 ) == 0 ) && ( *( ( int * )storageObject + 12 ) == 0 ) && ( ( *( ( int * )storageObject + 1 ) & 512 ) == 0 ) )
        {
            int first = *( ( int * )storage + 64 );
            *( ( int * )storageObject + 2 ) = first;
            *( ( int * )storageObject + 3 ) = ( int )storage + 248;
            *( ( int * )storage + 64 ) = ( int )storageObject;
            *( ( int * )first + 3 ) = ( int )storageObject;
            *( ( int * )storageObject + 1 ) = *( ( int * )storageObject + 1 ) | 512;
            StoreLeaveCriticalSection( *( ( int * )storageObject + 9 ) );
        }
        else
        {
            StoreLeaveCriticalSection( *( ( int * )storageObject + 9 ) );
        }
        StoreLeaveCriticalSection( *( ( int * )storage + 21 ) );
    }

    /// <summary>
    /// Directories and files are removed by the same routine, TStorageDeleteObject.
    /// </summary>
    unsafe public static int TStorageDeleteDirectory( StorageStruct *storage, ushort *directoryName )
    {
        return TStorageDeleteObject( storage, directoryName );
    }

    unsafe public static int TStorageDeleteFile( StorageStruct *storage, ushort *fileName )
    {
        return TStorageDeleteObject( storage, fileName );
    }

    /// <summary>
    /// The time getters and setters share two routines. The last argument picks the field (1 for
    /// creation, 2 for modification, 4 for last access), and the other two time arguments are
    /// passed as null or 0.
    /// </summary>
    unsafe public static int TStorageGetCreationTime( StorageStruct *storage, ushort *fileName, double *time )
    {
        return TStorageInternalGetFileTimes( storage, fileName, time, null, null, 1u );
    }

    unsafe public static int TStorageSetCreationTime( StorageStruct *storage, ushort *fileName, double time )
    {
        return TStorageInternalSetFileTimes( storage, fileName, time, 0d, 0d, 1u );
    }

    unsafe public static int TStorageGetModificationTime( StorageStruct *storage, ushort *fileName, double *time )
    {
        return TStorageInternalGetFileTimes( storage, fileName, null, time, null, 2u );
    }

    unsafe public static int TStorageSetModificationTime( StorageStruct *storage, ushort *fileName, double time )
    {
        return TStorageInternalSetFileTimes( storage, fileName, 0d, time, 0d, 2u );
    }

    unsafe public static int TStorageGetLastAccessTime( StorageStruct *storage, ushort *fileName, double *time )
    {
        return TStorageInternalGetFileTimes( storage, fileName, null, null, time, 4u );
    }

    unsafe public static int TStorageSetLastAccessTime( StorageStruct *storage, ushort *fileName, double time )
    {
        return TStorageInternalSetFileTimes( storage, fileName, 0d, 0d, time, 4u );
    }

    /// <summary>
    /// Steps a search. -12 marks the end, and a search without an enumerator also yields -12. On
    /// -12 the search is closed here. A later TStorageFindClose is still harmless, because that
    /// method clears every pointer it frees.
    /// </summary>
    unsafe public static int TStorageFindNext( StorageStruct *storage, StorageSearchStruct *search )
    {
        int result;
        StorageEnumeratorStruct *enumerator = ( StorageEnumeratorStruct * )*( int * )search;
        if ( enumerator != null )
        {
            result = TStorageEnumeratorGetNext( enumerator, search );
        }
        else
        {
            result = -12;
        }
        if ( result == -12 )
        {
            TStorageFindClose( storage, search );
        }
        return result;
    }

    /// <summary>
    /// Ends a search. The object the enumerator holds in word 2 is returned to the storage and the
    /// enumerator is destroyed; then the name and mask strings in search words 1 and 2 are freed.
    /// Each pointer is set to 0 after release, so a second call finds nothing to free. Always
    /// returns 0.
    /// </summary>
    unsafe public static int TStorageFindClose( StorageStruct *storage, StorageSearchStruct *search )
    {
        StorageEnumeratorStruct *enumerator = ( StorageEnumeratorStruct * )*( int * )search;
        if ( enumerator != null )
        {
            uint current = ( uint )*( ( int * )enumerator + 2 );
            if ( current != 0u )
            {
                TStorageReturnObject( ( StorageStruct * )*( int * )enumerator, ( StorageObjectStruct * )current, 0 );
                *( ( int * )enumerator + 2 ) = 0;
            }
            TStorageEnumeratorDestroy( enumerator );
        }
        *( int * )search = 0;
        uint fileName = ( uint )*( ( int * )search + 1 );
        if ( fileName != 0u )
        {
            free( ( void * )fileName );
            *( ( int * )search + 1 ) = 0;
        }
        uint mask = ( uint )*( ( int * )search + 2 );
        if ( mask != 0u )
        {
            free( ( void * )mask );
            *( ( int * )search + 2 ) = 0;
        }
        return 0;
    }

    /// <summary>
    /// Orders notifications by word 1 first and by word 0 second, both compared as unsigned values.
    /// </summary>
    unsafe public static int TChangeNotificationsListCompareItems( void *first, void *second )
    {
        uint firstMajor = ( uint )*( ( int * )first + 1 );
        uint secondMajor = ( uint )*( ( int * )second + 1 );
        uint firstMinor = ( uint )*( int * )first;
        uint secondMinor = ( uint )*( int * )second;
        if ( firstMajor < secondMajor )
        {
            return -1;
        }
        else if ( firstMajor > secondMajor )
        {
            return 1;
        }
        else if ( firstMinor < secondMinor )
        {
            return -1;
        }
        else
        {
            return ( firstMinor > secondMinor ) ? 1 : 0;
        }
    }

    /// <summary>
    /// Frees a change record and everything it owns. The list in word 10 is emptied, its item array
    /// is freed if it has capacity, and the list itself is freed. Then the two names in words 4 and
    /// 5 are freed, and finally the record, which must not be used afterwards.
    /// </summary>
    unsafe public static void TStorageFreeChange( StorageChangeStruct *change )
    {
        ListStruct *list = ( ListStruct * )*( ( int * )change + 10 );
        if ( list != null )
        {
            TListSetCount( list, 0 );
            if ( 0 != *( ( int * )list + 2 ) )
            {
                free( ( void * )*( int * )list );
                *( int * )list = 0;
                *( ( int * )list + 2 ) = 0;
            }
            free( ( void * )list );
        }
        uint oldName = ( uint )*( ( int * )change + 4 );
        if ( oldName != 0u )
        {
            free( ( void * )oldName );
        }
        uint newName = ( uint )*( ( int * )change + 5 );
        if ( newName != 0u )
        {
            free( ( void * )newName );
        }
        free( ( void * )change );
    }

    /// <summary>
    /// Converts two ASCII hex digits to a byte, with the first digit giving the high nibble. The
    /// additions wrap at 256, so +208 subtracts 48, +201 subtracts 55 and +169 subtracts 87; '7'
    /// gives 7, and both 'C' and 'c' give 12. Any other character counts as 0, so "3F" gives 63 and
    /// "G1" gives 1.
    /// </summary>
    unsafe public static byte HexToByte( sbyte *text )
    {
        sbyte high = *text;
        byte highValue, lowValue;
        if ( high >= 48 && high <= 57 )
        {
            highValue = ( byte )( high + 208 );
        }
        else if ( high >= 65 && high <= 70 )
        {
            highValue = ( byte )( high + 201 );
        }
        else if ( high >= 97 && high <= 102 )
        {
            highValue = ( byte )( high + 169 );
        }
        else
        {
            highValue = 0;
        }
        text = text + 1;
        sbyte low = *text;
        if ( low >= 48 && low <= 57 )
        {
            lowValue = ( byte )( low + 208 );
        }
        else if ( low >= 65 && low <= 70 )
        {
            lowValue = ( byte )( low + 201 );
        }
        else if ( low >= 97 && low <= 102 )
        {
            lowValue = ( byte )( low + 169 );
        }
        else
        {
            lowValue = 0;
        }
        return ( byte )( ( highValue << 4 ) | lowValue );
    }

    /// <summary>
    /// Writes a fixed version constant and always succeeds.
    /// </summary>
    unsafe public static int StorageGetVersion( uint *version )
    {
        *( int * )version = 33554432;
        return 0;
    }

    /// <summary>
    /// Checks the file with a temporary storage instance and destroys the instance afterwards.
    /// Returns -19 when the instance cannot be allocated.
    /// </summary>
    unsafe public static int StorageIsValidStorage( ushort *fileName )
    {
        StorageStruct *storage = ( StorageStruct * )TStorageCreate();
        int result;
        if ( storage == null )
        {
            result = -19;
        }
        else
        {
            result = TStorageIsValidStorage( storage, fileName, 0, 0u );
            TStorageDestroy( storage );
        }
        return result;
    }

    /// <summary>
    /// Creates a new storage file and hands back its handle, which is stored in *storageHandle
    /// straight away. The options are applied before TStorageCreateNew because the setters refuse
    /// once the storage is active. The log file name from GetFileLogName is freed after the call.
    /// </summary>
    unsafe public static int StorageCreate( ushort *fileName, sbyte overwrite, uint pageSize, ushort *info, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime )
    {
        int result;
        int handle = ( int )TStorageCreate();
        *storageHandle = handle;
        if ( handle == 0 )
        {
            result = -19;
        }
        else
        {
            ushort *logName = GetFileLogName( fileName );
            if ( logName != null )
            {
                TStorageSetSeparator( ( StorageStruct * )*storageHandle, separator );
                TStorageSetUseTransactions( ( StorageStruct * )*storageHandle, useTransactions );
                TStorageSetUseAccessTime( ( StorageStruct * )*storageHandle, useAccessTime );
                result = TStorageCreateNew( ( StorageStruct * )*storageHandle, fileName, logName, 0, overwrite, pageSize, info );
                free( ( void * )logName );
            }
            else
            {
                result = -19;
            }
            // Any failure, including a missing log name, destroys the instance and resets
            // *storageHandle to 0, so a nonzero handle always means success.
            if ( result != 0 )
            {
                TStorageDestroy( ( StorageStruct * )*storageHandle );
                *storageHandle = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Opens an existing storage the same way StorageCreate creates one, with its derived log name
    /// and the same cleanup on failure.
    /// </summary>
    unsafe public static int StorageOpen( ushort *fileName, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime )
    {
        int result;
        int handle = ( int )TStorageCreate();
        *storageHandle = handle;
        if ( handle == 0 )
        {
            result = -19;
        }
        else
        {
            ushort *logName = GetFileLogName( fileName );
            if ( logName != null )
            {
                TStorageSetSeparator( ( StorageStruct * )*storageHandle, separator );
                TStorageSetUseTransactions( ( StorageStruct * )*storageHandle, useTransactions );
                TStorageSetUseAccessTime( ( StorageStruct * )*storageHandle, useAccessTime );
                result = TStorageOpen( ( StorageStruct * )*storageHandle, fileName, logName, 0, 0, 0u );
                free( ( void * )logName );
            }
            else
            {
                result = -19;
            }
            if ( result != 0 )
            {
                TStorageDestroy( ( StorageStruct * )*storageHandle );
                *storageHandle = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// A read-only open passes no log file name and passes -1 as the fifth argument where
    /// StorageOpen passes 0. Cleanup on failure matches StorageOpen.
    /// </summary>
    unsafe public static int StorageOpenReadOnly( ushort *fileName, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime )
    {
        int result;
        int handle = ( int )TStorageCreate();
        *storageHandle = handle;
        if ( handle == 0 )
        {
            result = -19;
        }
        else
        {
            TStorageSetSeparator( ( StorageStruct * )handle, separator );
            TStorageSetUseTransactions( ( StorageStruct * )*storageHandle, useTransactions );
            TStorageSetUseAccessTime( ( StorageStruct * )*storageHandle, useAccessTime );
            result = TStorageOpen( ( StorageStruct * )*storageHandle, fileName, null, 0, -1, 0u );
            if ( result != 0 )
            {
                TStorageDestroy( ( StorageStruct * )*storageHandle );
                *storageHandle = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Destroys the instance even when closing fails and returns the close result, so the handle is
    /// invalid after any call with a nonzero value.
    /// </summary>
    unsafe public static int StorageClose( int storage )
    {
        if ( storage == 0 )
        {
            return -24;
        }
        else
        {
            int result = TStorageClose( ( StorageStruct * )storage );
            TStorageDestroy( ( StorageStruct * )storage );
            return result;
        }
    }

    /// <summary>
    /// The exported functions from here on share one shape: a handle of 0 returns -24, and any
    /// other value is cast back to its structure and forwarded.
    /// </summary>
    unsafe public static int StorageOpenRootData( int storage, int *file )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageOpenRootData( ( StorageStruct * )storage, ( StorageFileHandlerStruct ** )file, 0u ); }
    }

    unsafe public static int StorageIsReadOnly( int storage, sbyte *readOnly )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageIsReadOnly( ( StorageStruct * )storage, readOnly ); }
    }

    unsafe public static int StorageGetInfo( int storage, uint *pageSize, ushort **info )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetInfo( ( StorageStruct * )storage, pageSize, info ); }
    }

    unsafe public static int StorageGetSizes( int storage, sbyte *fixedSize, ulong *totalSize, ulong *freeSize )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetSizes( ( StorageStruct * )storage, fixedSize, totalSize, freeSize ); }
    }

    unsafe public static int StorageSetCaseSensitive( int storage, sbyte caseSensitive )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetCaseSensitive( ( StorageStruct * )storage, caseSensitive ); }
    }

    /// <summary>
    /// Forwards the value and returns 0, because the setter has no result of its own.
    /// </summary>
    unsafe public static int StorageSetAutoCompact( int storage, uint percent )
    {
        if ( storage == 0 ) { return -24; } else { TStorageSetAutoCompact( ( StorageStruct * )storage, percent ); return 0; }
    }

    unsafe public static int StorageCompact( int storage, sbyte *compacted )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageCompact( ( StorageStruct * )storage, compacted ); }
    }

    unsafe public static int StorageFileExists( int storage, ushort *fileName, sbyte *exists )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageFileExists( ( StorageStruct * )storage, fileName, exists ); }
    }

    unsafe public static int StorageCreateDirectory( int storage, ushort *directoryName )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageCreateDirectory( ( StorageStruct * )storage, directoryName ); }
    }

    unsafe public static int StorageDeleteDirectory( int storage, ushort *directoryName )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageDeleteDirectory( ( StorageStruct * )storage, directoryName ); }
    }

    unsafe public static int StorageGetFileEncryption( int storage, ushort *fileName, uint *encryption )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetFileEncryption( ( StorageStruct * )storage, fileName, encryption ); }
    }

    unsafe public static int StorageSetFileEncryption( int storage, ushort *fileName, uint encryption, ushort *oldPassword, uint oldPasswordLength, ushort *newPassword, uint newPasswordLength )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetFileEncryption( ( StorageStruct * )storage, fileName, encryption, oldPassword, oldPasswordLength, newPassword, newPasswordLength ); }
    }

    unsafe public static int StorageCheckFilePassword( int storage, ushort *fileName, uint encryption, sbyte option, ushort *password, uint passwordLength, sbyte *valid )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageCheckFilePassword( ( StorageStruct * )storage, fileName, encryption, option, password, passwordLength, valid ); }
    }

    unsafe public static int StorageGetFileCompression( int storage, ushort *fileName, uint *compression, uint *compressionLevel, uint *pagesPerCluster )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetFileCompression( ( StorageStruct * )storage, fileName, compression, compressionLevel, pagesPerCluster ); }
    }

    /// <summary>
    /// pagesPerCluster is cut to 16 bits when forwarded, so values above 65535 wrap.
    /// </summary>
    unsafe public static int StorageSetFileCompression( int storage, ushort *fileName, uint compression, uint compressionLevel, uint pagesPerCluster, ushort *password, uint passwordLength )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetFileCompression( ( StorageStruct * )storage, fileName, compression, compressionLevel, ( ushort )pagesPerCluster, password, passwordLength ); }
    }

    unsafe public static int StorageGetFileAttributes( int storage, ushort *fileName, uint *attributes )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetFileAttributes( ( StorageStruct * )storage, fileName, attributes ); }
    }

    unsafe public static int StorageSetFileAttributes( int storage, ushort *fileName, uint attributes )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetFileAttributes( ( StorageStruct * )storage, fileName, attributes ); }
    }

    unsafe public static int StorageLink( int storage, ushort *linkName, ushort *destinationName )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageLink( ( StorageStruct * )storage, linkName, destinationName ); }
    }

    unsafe public static int StorageGetLinkDestination( int storage, ushort *linkName, ushort **destinationName )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetLinkDestination( ( StorageStruct * )storage, linkName, destinationName ); }
    }

    unsafe public static int StorageGetFileCreationTime( int storage, ushort *fileName, double *time )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetCreationTime( ( StorageStruct * )storage, fileName, time ); }
    }

    unsafe public static int StorageSetFileCreationTime( int storage, ushort *fileName, double time )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetCreationTime( ( StorageStruct * )storage, fileName, time ); }
    }

    unsafe public static int StorageGetFileModificationTime( int storage, ushort *fileName, double *time )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetModificationTime( ( StorageStruct * )storage, fileName, time ); }
    }

    unsafe public static int StorageSetFileModificationTime( int storage, ushort *fileName, double time )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetModificationTime( ( StorageStruct * )storage, fileName, time ); }
    }

    unsafe public static int StorageGetFileLastAccessTime( int storage, ushort *fileName, double *time )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetLastAccessTime( ( StorageStruct * )storage, fileName, time ); }
    }

    unsafe public static int StorageSetFileLastAccessTime( int storage, ushort *fileName, double time )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetLastAccessTime( ( StorageStruct * )storage, fileName, time ); }
    }

    unsafe public static int StorageGetFileTag( int storage, ushort *fileName, ushort tagId, void *tagData, uint *tagDataLength )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageGetFileTag( ( StorageStruct * )storage, fileName, tagId, tagData, tagDataLength ); }
    }

    unsafe public static int StorageSetFileTag( int storage, ushort *fileName, ushort tagId, void *tagData, uint tagDataLength )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageSetFileTag( ( StorageStruct * )storage, fileName, tagId, tagData, tagDataLength ); }
    }

    unsafe public static int StorageDeleteFileTag( int storage, ushort *fileName, ushort tagId )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageDeleteFileTag( ( StorageStruct * )storage, fileName, tagId ); }
    }

    /// <summary>
    /// Searches are started with 7 and 0 as the two extra arguments.
    /// </summary>
    unsafe public static int StorageFindFirst( int storage, StorageSearchStruct *search, ushort *mask, uint attributes )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageFindFirst( ( StorageStruct * )storage, search, mask, attributes, 7u, 0u ); }
    }

    unsafe public static int StorageFindNext( int storage, StorageSearchStruct *search )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageFindNext( ( StorageStruct * )storage, search ); }
    }

    unsafe public static int StorageFindClose( int storage, StorageSearchStruct *search )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageFindClose( ( StorageStruct * )storage, search ); }
    }

    /// <summary>
    /// Passes the share flags ahead of the encryption settings and adds 1 and 0 as extra arguments.
    /// The resulting handler pointer is written through file.
    /// </summary>
    unsafe public static int StorageCreateFileCompressed( int storage, ushort *fileName, sbyte openExisting, sbyte createNew, sbyte readEnabled, sbyte writeEnabled, uint encryption, ushort *password, uint passwordLength, uint compression, uint compressionLevel, uint pagesPerCluster, int *file, sbyte shareDenyRead, sbyte shareDenyWrite )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageCreateFile( ( StorageStruct * )storage, fileName, openExisting, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, 1u, encryption, password, passwordLength, compression, compressionLevel, pagesPerCluster, ( StorageFileHandlerStruct ** )file, 0u ); }
    }

    /// <summary>
    /// Closes the file handler with -1 as its flag and destroys it whether or not closing
    /// succeeded, returning the close result.
    /// </summary>
    unsafe public static int StorageCloseFile( int file )
    {
        if ( file == 0 )
        {
            return -24;
        }
        else
        {
            int result = TStorageFileHandlerClose( ( StorageFileHandlerStruct * )file, -1 );
            TStorageFileHandlerDestroy( ( StorageFileHandlerStruct * )file );
            return result;
        }
    }

    unsafe public static int StorageFlushFile( int file )
    {
        if ( file == 0 ) { return -24; } else { return TStorageFileHandlerFlush( ( StorageFileHandlerStruct * )file ); }
    }

    unsafe public static int StorageDeleteFile( int storage, ushort *fileName )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageDeleteFile( ( StorageStruct * )storage, fileName ); }
    }

    unsafe public static int StorageMoveFile( int storage, ushort *oldFileName, ushort *newFileName )
    {
        if ( storage == 0 ) { return -24; } else { return TStorageMoveFile( ( StorageStruct * )storage, oldFileName, newFileName, 0 ); }
    }

    unsafe public static int StorageSeekFileLong( int file, long offset, ushort origin, ulong *position )
    {
        if ( file == 0 ) { return -24; } else { return TStorageFileHandlerSeek( ( StorageFileHandlerStruct * )file, offset, origin, position ); }
    }

    unsafe public static int StorageReadFile( int file, void *buffer, int count, uint *read )
    {
        if ( file == 0 ) { return -24; } else { return TStorageFileHandlerRead( ( StorageFileHandlerStruct * )file, buffer, count, read ); }
    }

    unsafe public static int StorageWriteFile( int file, void *buffer, int count, uint *written )
    {
        if ( file == 0 ) { return -24; } else { return TStorageFileHandlerWrite( ( StorageFileHandlerStruct * )file, buffer, count, written ); }
    }

    /// <summary>
    /// zlib allocation hook: it ignores opaque and allocates items * size bytes with malloc.
    /// </summary>
    unsafe public static void *zcalloc( void *opaque, uint items, uint size )
    {
        return malloc( items * size );
    }

    unsafe public static void zcfree( void *opaque, void *address )
    {
        free( address );
    }

    /// <summary>
    /// Compresses input into output behind a 4-byte prefix that holds the uncompressed size.
    /// *outputSize enters as the output capacity. The prefix is byte-swapped when storage byte 5 is
    /// set. Returns -1 on success and 0 when compress2 fails.
    /// </summary>
    unsafe public static sbyte PackZLib( StorageStruct *storage, sbyte *input, uint inputSize, sbyte *output, uint *outputSize, uint level )
    {
        *( ( int * )outputSize ) = *( ( int * )outputSize ) + -4;
        // compress2 receives a capacity already reduced by the 4 prefix bytes and replaces it with
        // the compressed length; 4 is added back afterwards. Example: capacity 100 leaves 96 for
        // compress2, and a 40-byte result gives *outputSize 44.
        if ( compress2( output + 4, outputSize, input, inputSize, ( int )level ) == 0 )
        {
            if ( *( ( sbyte * )storage + 5 ) != 0 )
            {
                *( int * )output = ( int )SwapLongWord( inputSize );
            }
            else
            {
                *( int * )output = ( int )inputSize;
            }
            *( ( int * )outputSize ) = *( ( int * )outputSize ) + 4;
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Reverses PackZLib. The 4-byte prefix, swapped when storage byte 5 is set, gives the expected
    /// size and is passed to uncompress as the output capacity, so output must hold at least that
    /// many bytes. Returns -1 on success and 0 on failure.
    /// </summary>
    unsafe public static sbyte UnPackZLib( StorageStruct *storage, sbyte *input, uint inputSize, sbyte *output, uint *outputSize )
    {
        if ( *( ( sbyte * )storage + 5 ) != 0 )
        {
            *( ( int * )outputSize ) = ( int )SwapLongWord( ( uint )*( ( int * )input ) );
        }
        else
        {
            *( int * )outputSize = *( int * )input;
        }
        // uncompress takes the capacity in *outputSize and writes back the produced length. On
        // success that length is replaced by the prefix value again.
        if ( uncompress( output, outputSize, input + 4, inputSize - 4u ) == 0 )
        {
            if ( *( ( sbyte * )storage + 5 ) != 0 )
            {
                *( ( int * )outputSize ) = ( int )SwapLongWord( ( uint )*( ( int * )input ) );
            }
            else
            {
                *( int * )outputSize = *( int * )input;
            }
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Swaps the two bytes of a 16-bit value: 0x1234 becomes 0x3412.
    /// </summary>
    public static ushort SwapWord( ushort value )
    {
        return ( ushort )( ( ( ushort )( value << 8 ) ) | ( value >> 8 ) );
    }

    public static uint SwapLongWord( uint value )
    {
        // Reverses the four bytes of a 32-bit value; shifts drop the bits that move out of range.
        // For 0x11223344 the left part gives 0x44330000 and the right part 0x00002211, so the
        // result is 0x44332211.
        return ( ( ( value & 65280u ) | ( value << 16 ) ) << 8 ) | ( ( ( value & 16711680u ) | ( value >> 16 ) ) >> 8 );
    }

    /// <summary>
    /// Joins two 32-bit halves into one 64-bit value: high 1 and low 2 give 0x0000000100000002.
    /// </summary>
    unsafe public static void StoreToLongLongWord( uint low, uint high, ulong *value )
    {
        *( ( long * )value ) = ( long )high << 32 | low;
    }

    /// <summary>
    /// Splits a 64-bit value into its low and high 32-bit halves, the inverse of
    /// StoreToLongLongWord.
    /// </summary>
    unsafe public static void StoreFromLongLongWord( ulong value, uint *low, uint *high )
    {
        *low = ( uint )value;
        *high = ( uint )( value >> 32 );
    }

    /// <summary>
    /// Closes a Windows handle. On success the handle is set to 0 and 0 is returned; on failure it
    /// is left in place and the Windows error code is returned.
    /// </summary>
    unsafe public static int StoreCloseFile( int *handle )
    {
        if ( CloseHandle( ( void * )*handle ) != 0 )
        {
            *handle = 0;
            return 0;
        }
        else
        {
            return ( int )GetLastError();
        }
    }

    /// <summary>
    /// Returns 0 when the buffers were flushed, or the Windows error code otherwise.
    /// </summary>
    unsafe public static int StoreFlushFile( int handle )
    {
        if ( FlushFileBuffers( ( void * )handle ) != 0 )
        {
            return 0;
        }
        return ( int )GetLastError();
    }

    /// <summary>
    /// Allocates a critical section with malloc and keeps its address in an int, which assumes
    /// 32-bit pointers; 24 bytes is the structure's size on 32-bit Windows.
    /// StoreFreeCriticalSection must release it, because that call both deletes the section and
    /// frees the block.
    /// </summary>
    unsafe public static void StoreCreateCriticalSection( int *section )
    {
        _RTL_CRITICAL_SECTION *criticalSection = ( _RTL_CRITICAL_SECTION * )malloc( 24u );
        InitializeCriticalSection( criticalSection );
        *section = ( int )criticalSection;
    }

    /// <summary>
    /// Deletes and frees the section but leaves the stored pointer unchanged, so that pointer must
    /// not be used again.
    /// </summary>
    unsafe public static void StoreFreeCriticalSection( int *section )
    {
        DeleteCriticalSection( ( _RTL_CRITICAL_SECTION * )*section );
        free( ( void * )*section );
    }

    /// <summary>
    /// Lock and unlock take the int field that StoreCreateCriticalSection filled, and every Enter
    /// needs a matching Leave on the same thread.
    /// </summary>
    unsafe public static void StoreEnterCriticalSection( int section )
    {
        EnterCriticalSection( ( _RTL_CRITICAL_SECTION * )section );
    }

    unsafe public static void StoreLeaveCriticalSection( int section )
    {
        LeaveCriticalSection( ( _RTL_CRITICAL_SECTION * )section );
    }

    /// <summary>
    /// Matches a UTF-16 name against a wildcard mask, where '?' stands for one character and '*'
    /// for any run; comparison is case-sensitive or not. Returns 0 for no match and nonzero for a
    /// match. Once the name is used up, trailing '*' are skipped and a final ".*" is accepted. A
    /// final '.' is accepted only when no dot was seen among the name characters examined at the
    /// top of the loop. Example: "*.*" matches "readme", while "*." does not match "a.b".
    /// </summary>
    unsafe public static sbyte IsMatchMask( ushort *name, ushort *mask, sbyte caseSensitive )
    {
        sbyte matched = -1;
        sbyte hasDot = 0;
        ushort *maskPos = mask;
        ushort *namePos = name;
        ushort *starPos = null;
        int skipped = 0;
        bool nameEnded = false;
        do
        {
            // The main loop stops when the name ends, or when a literal character fails with no
            // earlier '*' to fall back on.
            ushort nameChar = *namePos;
            if ( nameChar == 0 )
            {
                nameEnded = true;
                break;
            }
            if ( nameChar == 46 )
            {
                hasDot = -1;
            }
            ushort maskChar = *maskPos;
            // '?' consumes one name character without testing it.
            if ( maskChar == 63 )
            {
                maskPos = maskPos + 1;
                namePos = namePos + 1;
            }
            else if ( maskChar == 42 )
            {
                // A '*' records its position for backtracking and then absorbs any following '?'
                // and '*'. Each absorbed '?' consumes one name character and is counted in
                // skipped.
                starPos = maskPos;
                skipped = 0;
                maskPos = maskPos + 1;
                while ( true )
                {
                    maskChar = *maskPos;
                    if ( maskChar == 63 )
                    {
                        maskPos = maskPos + 1;
                        namePos = namePos + 1;
                        ++skipped;
                        if ( *namePos == 0 )
                        {
                            break;
                        }
                    }
                    else if ( maskChar != 42 )
                    {
                        break;
                    }
                    else
                    {
                        maskPos = maskPos + 1;
                    }
                }
                // Skips name characters until one equals the mask character after the wildcards.
                // If the mask has ended there, no character can match, and the whole rest of the
                // name is skipped.
                while ( *namePos != 0 )
                {
                    bool differs;
                    if ( caseSensitive != 0 )
                    {
                        differs = wcsncmp( maskPos, namePos, 1u ) != 0;
                    }
                    else
                    {
                        differs = _wcsnicmp( maskPos, namePos, 1u ) != 0;
                    }
                    if ( !differs )
                    {
                        break;
                    }
                    namePos = namePos + 1;
                }
            }
            else
            {
                bool equal;
                if ( caseSensitive != 0 )
                {
                    equal = wcsncmp( maskPos, namePos, 1u ) == 0;
                }
                else
                {
                    equal = _wcsnicmp( maskPos, namePos, 1u ) == 0;
                }
                matched = equal ? ( sbyte )1 : ( sbyte )0;
                if ( matched != 0 )
                {
                    maskPos = maskPos + 1;
                    namePos = namePos + 1;
                }
                else
                {
                    // On a mismatch after a '*', the mask goes back to the '*' and the name back
                    // by the number of '?' it absorbed, and matching resumes from there. Without a
                    // '*', the match fails.
                    matched = ( starPos != null ) ? ( sbyte )1 : ( sbyte )0;
                    if ( matched != 0 )
                    {
                        maskPos = starPos;
                        namePos = namePos - skipped;
                    }
                }
            }
        } while ( matched != 0 );
        if ( nameEnded && matched != 0 )
        {
            while ( *maskPos == 42 )
            {
                maskPos = maskPos + 1;
            }
            // A mask that ends in ".*" matches the end of the name.
            if ( *maskPos == 46 && *( maskPos + 1 ) == 42 && *( maskPos + 2 ) == 0 )
            {
                maskPos = maskPos + 2;
            }
            if ( hasDot == 0 && *maskPos == 46 && *( maskPos + 1 ) == 0 )
            {
                maskPos = maskPos + 1;
            }
            matched = ( *maskPos == 0 ) ? ( sbyte )1 : ( sbyte )0;
        }
        return matched;
    }

    /// <summary>
    /// Clears the frequency counts for a new deflate block: 286 literal/length entries from byte
    /// 140, 30 distance entries from byte 2432, and 19 bit-length entries from byte 2676. Each
    /// count is the first ushort of a 4-byte entry. It then sets the count of literal 256, at 140 +
    /// 256 * 4 = 1164, to 1, because the end-of-block code appears once in every block, and zeroes
    /// four more state words.
    /// </summary>
    unsafe public static void InitBlock( internal_state *state )
    {
        byte *literalEntry = ( byte * )state + 140;
        uint literalCount = 286u;
        do
        {
            *( short * )literalEntry = 0;
            literalEntry = literalEntry + 4;
            literalCount -= 1u;
        } while ( literalCount > 0u );
        byte *distanceEntry = ( byte * )state + 2432;
        uint distanceCount = 30u;
        do
        {
            *( short * )distanceEntry = 0;
            distanceEntry = distanceEntry + 4;
            distanceCount -= 1u;
        } while ( distanceCount > 0u );
        byte *bitLengthEntry = ( byte * )state + 2676;
        uint bitLengthCount = 19u;
        do
        {
            *( short * )bitLengthEntry = 0;
            bitLengthEntry = bitLengthEntry + 4;
            bitLengthCount -= 1u;
        } while ( bitLengthCount > 0u );
        *( short * )( ( byte * )state + 1164 ) = 1;
        *( ( int * )state + 1449 ) = 0;
        *( ( int * )state + 1448 ) = 0;
        *( ( int * )state + 1450 ) = 0;
        *( ( int * )state + 1446 ) = 0;
    }

    /// <summary>
    /// Counts how often each bit-length code will be used to send a code-length table in run-length
    /// form. Lengths are read from the second ushort of each 4-byte tree entry. A run of a nonzero
    /// length adds one count for the length, unless it repeats the last length sent, plus one for
    /// entry 16, the repeat code. Runs of zeros use entry 17 for 3 to 10 and entry 18 for 11 to
    /// 138. Runs shorter than the minimum add their count to the length itself.
    /// </summary>
    unsafe public static void ScanTree( internal_state *state, ct_data_s *tree, int maxCode )
    {
        int currentLength;
        int lastLength = -1;
        int nextLength = *( ushort * )( ( byte * )tree + 2 );
        int count = 0;
        int maxCount = 7;
        int minCount = 4;
        if ( nextLength == 0 )
        {
            maxCount = 138;
            minCount = 3;
        }
        *( short * )( ( byte * )tree + ( maxCode << 2 ) + 6 ) = unchecked( ( short )65535 );
        if ( 0 <= maxCode )
        {
            byte *entry = ( byte * )tree + 6;
            uint remaining = ( uint )( maxCode + 1 );
            do
            {
                currentLength = nextLength;
                nextLength = *( ushort * )entry;
                count += 1;
                // maxCount and minCount fit the kind of run: 138 and 3 after zeros, 6 and 3 when a
                // length repeats the one just sent, and 7 and 4 otherwise.
                if ( count >= maxCount || currentLength != nextLength )
                {
                    if ( count < minCount )
                    {
                        // Example: two 5s in a row with minCount 4 add 2 to the count for length
                        // 5. Seven 5s after a different length reach maxCount 7 and add 1 for
                        // length 5 and 1 for the repeat code.
                        short *frequency = ( short * )( ( byte * )state + ( currentLength << 2 ) + 2676 );
                        *frequency = ( short )( *( ushort * )frequency + ( ushort )count );
                    }
                    else if ( currentLength != 0 )
                    {
                        if ( currentLength != lastLength )
                        {
                            short *frequency = ( short * )( ( byte * )state + ( currentLength << 2 ) + 2676 );
                            *frequency = ( short )( *( ushort * )frequency + 1 );
                        }
                        *( short * )( ( byte * )state + 2740 ) = ( short )( *( ushort * )( ( byte * )state + 2740 ) + 1 );
                    }
                    else if ( count <= 10 )
                    {
                        *( short * )( ( byte * )state + 2744 ) = ( short )( *( ushort * )( ( byte * )state + 2744 ) + 1 );
                    }
                    else
                    {
                        *( short * )( ( byte * )state + 2748 ) = ( short )( *( ushort * )( ( byte * )state + 2748 ) + 1 );
                    }
                    // After each run the counter restarts and the limits are chosen from the
                    // length that comes next.
                    count = 0;
                    lastLength = currentLength;
                    if ( nextLength == 0 )
                    {
                        maxCount = 138;
                        minCount = 3;
                    }
                    else if ( currentLength == nextLength )
                    {
                        maxCount = 6;
                        minCount = 3;
                    }
                    else
                    {
                        maxCount = 7;
                        minCount = 4;
                    }
                }
                entry = entry + 4;
                remaining -= 1u;
            } while ( remaining > 0u );
        }
    }
}
