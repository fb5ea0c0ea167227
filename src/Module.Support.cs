/*
 * Shared engine helpers: a nonzero status becomes an ESolFSError, a key indexes the SolFSStorage
 * table, and a double's bytes are reversed. Wide strings are copied into malloc buffers, which are
 * null when allocation fails and are released through free, and a list's count is set with new
 * slots zeroed.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module
{
    public static void CheckError( int code )
    {
        if ( code != 0 )
        {
            throw new SolFS.ESolFSError( "Storage error " + code, code );
        }
    }

    public static SolFS.SolFSStorage GetStorage( uint key )
    {
        return ( SolFS.SolFSStorage )SolFS.SolFSStorage.Storages[( int )key];
    }

    public static double SwapDouble( double value )
    {
        return BitConverter.Int64BitsToDouble( System.Buffers.Binary.BinaryPrimitives.ReverseEndianness( BitConverter.DoubleToInt64Bits( value ) ) );
    }

    unsafe public static ushort *StoreWideStrNNew( ushort *text, uint length )
    {
        ushort *copy = ( ushort * )malloc( ( length + 1 ) * 2 );
        if ( copy != null )
        {
            memmove( copy, text, length * 2 );
            copy[length] = 0;
        }
        return copy;
    }

    unsafe public static ushort *GetFileLogName( ushort *fileName )
    {
        uint length = fileName == null ? 0u : wcslen( fileName );
        // Five extra 16-bit units hold ".log" and the terminator: a 5-char name needs 10 units, 20
        // bytes; a null name yields just ".log".
        ushort *logName = ( ushort * )malloc( ( length + 5 ) * 2 );
        if ( logName != null )
        {
            memmove( logName, fileName, length * 2 );
            logName[length] = '.';
            logName[length + 1] = 'l';
            logName[length + 2] = 'o';
            logName[length + 3] = 'g';
            logName[length + 4] = 0;
        }
        return logName;
    }

    unsafe public static int TListSetCount( ListStruct *list, int count )
    {
        int result = 0;
        if ( count > list->Capacity )
        {
            result = TListSetCapacity( list, count );
        }
        // When growing the capacity fails, Count is left as it was and that nonzero code is
        // returned.
        if ( result == 0 )
        {
            if ( count > list->Count )
            {
                // New slots are zeroed as 4-byte ints; shrinking only lowers Count.
                new Span<int>( ( int * )list->Items + list->Count, count - list->Count ).Clear();
            }
            list->Count = count;
        }
        return result;
    }
}
