// Stand-in for the C runtime that the engine was linked against: malloc, realloc, free and
// operator new from one arena mapped below 2 GiB (the engine keeps addresses in 32-bit ints),
// memmove, memcmp, the 16-bit wcs* string calls and InterlockedIncrement/Decrement.
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module
{
    [DllImport( "libc", SetLastError = true )]
    static extern IntPtr mmap( IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset );

    const long ArenaSize = 1L << 30;
    static readonly object arenaLock = new object();
    static long arenaBase, arenaTop, arenaEnd;
    // Free blocks by size class (block size 1 << class); each keeps the next free block in its
    // first 8 bytes. A block's class is stored in the 8 bytes in front of it.
    static readonly long[] freeLists = new long[32];

    static void ArenaInit()
    {
        // PROT_READ|PROT_WRITE; MAP_PRIVATE|MAP_ANONYMOUS|MAP_NORESERVE|MAP_FIXED_NOREPLACE
        for ( long hint = 0x10000000; hint + ArenaSize <= 0x80000000L; hint += 0x8000000 )
        {
            for ( long size = ArenaSize; size >= ( 64L << 20 ); size >>= 1 )
            {
                long at = ( long )mmap( ( IntPtr )hint, ( UIntPtr )size, 3, 0x2 | 0x20 | 0x4000 | 0x100000, -1, IntPtr.Zero );
                if ( at == hint )
                {
                    arenaBase = arenaTop = at;
                    arenaEnd = at + size;
                    return;
                }
            }
        }
        throw new OutOfMemoryException( "no address space below 2 GiB for the engine's arena" );
    }

    unsafe public static void *malloc( uint size )
    {
        int sizeClass = 4;
        while ( ( 1L << sizeClass ) < ( long )size + 8 )
        {
            ++sizeClass;
        }
        lock ( arenaLock )
        {
            if ( arenaBase == 0 )
            {
                ArenaInit();
            }
            long block = freeLists[sizeClass];
            if ( block != 0 )
            {
                freeLists[sizeClass] = *( long * )block;
            }
            else
            {
                if ( arenaTop + ( 1L << sizeClass ) > arenaEnd )
                {
                    return null;
                }
                block = arenaTop;
                arenaTop += 1L << sizeClass;
            }
            *( long * )block = sizeClass;
            return ( void * )( block + 8 );
        }
    }

    unsafe public static void *@new( uint size )
    {
        // When the arena is full this returns null, unlike C++ operator new, which throws
        // std::bad_alloc.
        return malloc( size );
    }

    unsafe public static void free( void *p )
    {
        if ( p == null )
        {
            return;
        }
        long block = ( long )p - 8;
        lock ( arenaLock )
        {
            int sizeClass = ( int )*( long * )block;
            *( long * )block = freeLists[sizeClass];
            freeLists[sizeClass] = block;
        }
    }

    unsafe public static void *realloc( void *p, uint size )
    {
        if ( p == null )
        {
            return malloc( size );
        }
        long capacity = ( 1L << ( int )*( ( long * )p - 1 ) ) - 8;
        if ( size <= capacity )
        {
            return p;
        }
        void *q = malloc( size );
        if ( q != null )
        {
            Buffer.MemoryCopy( p, q, size, capacity );
            free( p );
        }
        return q;
    }

    unsafe public static void *memmove( void *destination, void *source, uint count )
    {
        Buffer.MemoryCopy( source, destination, count, count );
        return destination;
    }

    unsafe public static int memcmp( void *first, void *second, uint count )
    {
        return new ReadOnlySpan<byte>( first, ( int )count ).SequenceCompareTo( new ReadOnlySpan<byte>( second, ( int )count ) );
    }

    unsafe public static uint wcslen( ushort *text )
    {
        uint length = 0;
        while ( text[length] != 0 )
        {
            ++length;
        }
        return length;
    }

    unsafe public static ushort *wcsncpy( ushort *destination, ushort *source, uint count )
    {
        uint i = 0;
        for ( ; i < count && source[i] != 0; ++i )
        {
            destination[i] = source[i];
        }
        for ( ; i < count; ++i )
        {
            destination[i] = 0;
        }
        return destination;
    }

    unsafe static int WideCompare( ushort *first, ushort *second, uint count, bool ignoreCase )
    {
        for ( uint i = 0; i < count; ++i )
        {
            int a = first[i], b = second[i];
            if ( ignoreCase )
            {
                a = char.ToLowerInvariant( ( char )a );
                b = char.ToLowerInvariant( ( char )b );
            }
            if ( a != b )
            {
                return a < b ? -1 : 1;
            }
            if ( a == 0 )
            {
                break;
            }
        }
        return 0;
    }

    unsafe public static int wcscmp( ushort *first, ushort *second ) { return WideCompare( first, second, uint.MaxValue, false ); }
    unsafe public static int _wcsicmp( ushort *first, ushort *second ) { return WideCompare( first, second, uint.MaxValue, true ); }
    unsafe public static int wcsncmp( ushort *first, ushort *second, uint count ) { return WideCompare( first, second, count, false ); }
    unsafe public static int _wcsnicmp( ushort *first, ushort *second, uint count ) { return WideCompare( first, second, count, true ); }

    unsafe public static int InterlockedIncrement( int *value ) { return Interlocked.Increment( ref *value ); }
    unsafe public static int InterlockedDecrement( int *value ) { return Interlocked.Decrement( ref *value ); }
}
