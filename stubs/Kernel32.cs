// Stand-in for the Windows calls the engine makes: files (CreateFileA, ReadFile, WriteFile,
// SetFilePointer, GetFileSize, SetEndOfFile, FlushFileBuffers, CloseHandle, DeleteFileA,
// GetLastError, WideCharToMultiByte), critical sections and GetSystemTime. A file handle is
// the small index of a FileStream in a table; Win32 error numbers come back as positive codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

[StructLayout( LayoutKind.Sequential )]
internal struct _SYSTEMTIME
{
    public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
}

[StructLayout( LayoutKind.Sequential )]
internal struct _OVERLAPPED { }

[StructLayout( LayoutKind.Sequential )]
internal struct _SECURITY_ATTRIBUTES { }

[StructLayout( LayoutKind.Explicit, Size = 24 )]
internal struct _RTL_CRITICAL_SECTION
{
    [FieldOffset( 0 )] public IntPtr LockObject;
}

internal partial class Module
{
    static readonly List<FileStream> files = new List<FileStream> { null };
    [ThreadStatic] static uint lastError;

    public static uint GetLastError() { return lastError; }

    static int Fail( uint error )
    {
        lastError = error;
        return 0;
    }

    unsafe static FileStream FileOf( void *handle )
    {
        lock ( files )
        {
            long index = ( long )handle;
            return index > 0 && index < files.Count ? files[( int )index] : null;
        }
    }

    unsafe public static int WideCharToMultiByte( uint codePage, uint flags, ushort *wide, int length, sbyte *output, int outputSize, sbyte *defaultChar, int *usedDefault )
    {
        // Code page, flags, defaultChar and usedDefault are ignored, and the text always comes out
        // as UTF-8, whereas Windows converts to the code page requested.
        int count = length < 0 ? ( int )wcslen( wide ) + 1 : length;
        byte[] bytes = Encoding.UTF8.GetBytes( new string( ( char * )wide, 0, count ) );
        if ( outputSize == 0 )
        {
            return bytes.Length;
        }
        if ( bytes.Length > outputSize )
        {
            return Fail( 122 );
        }
        Marshal.Copy( bytes, 0, ( IntPtr )output, bytes.Length );
        return bytes.Length;
    }

    unsafe public static void *CreateFileA( sbyte *name, uint access, uint share, _SECURITY_ATTRIBUTES *attributes, uint disposition, uint flags, void *template )
    {
        string path = new string( name );
        // Flags, attributes and template are ignored. Opening an existing file under CREATE_ALWAYS
        // or OPEN_ALWAYS leaves the last error untouched, whereas Windows sets it to
        // ERROR_ALREADY_EXISTS.
        FileMode mode = disposition switch { 1 => FileMode.CreateNew, 2 => FileMode.Create, 4 => FileMode.OpenOrCreate, 5 => FileMode.Truncate, _ => FileMode.Open };
        // Only the GENERIC_WRITE and GENERIC_READ bits count, and a request with neither still
        // opens the file for reading, unlike Windows. Share keeps just the read and write bits, so
        // FILE_SHARE_DELETE has no effect.
        FileAccess fileAccess = ( access & 0x40000000u ) == 0 ? FileAccess.Read : ( access & 0x80000000u ) == 0 ? FileAccess.Write : FileAccess.ReadWrite;
        try
        {
            FileStream stream = new FileStream( path, mode, fileAccess, ( FileShare )( share & 3 ) );
            lock ( files )
            {
                int index = files.IndexOf( null, 1 );
                if ( index < 0 )
                {
                    index = files.Count;
                    files.Add( stream );
                }
                files[index] = stream;
                return ( void * )index;
            }
        }
        catch ( FileNotFoundException ) { Fail( 2 ); }
        catch ( DirectoryNotFoundException ) { Fail( 3 ); }
        catch ( UnauthorizedAccessException ) { Fail( 5 ); }
        catch ( IOException ) { Fail( File.Exists( path ) && mode == FileMode.CreateNew ? 80u : 32u ); }
        return ( void * )-1;
    }

    unsafe public static int CloseHandle( void *handle )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            return Fail( 6 );
        }
        stream.Dispose();
        lock ( files )
        {
            files[( int )handle] = null;
        }
        return 1;
    }

    unsafe public static int ReadFile( void *handle, void *buffer, uint count, uint *read, _OVERLAPPED *overlapped )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            return Fail( 6 );
        }
        try
        {
            uint done = 0;
            int n;
            while ( done < count && ( n = stream.Read( new Span<byte>( ( byte * )buffer + done, ( int )( count - done ) ) ) ) > 0 )
            {
                done += ( uint )n;
            }
            *read = done;
            return 1;
        }
        catch ( IOException ) { return Fail( 30 ); }
        catch ( NotSupportedException ) { return Fail( 5 ); }
    }

    unsafe public static int WriteFile( void *handle, void *buffer, uint count, uint *written, _OVERLAPPED *overlapped )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            return Fail( 6 );
        }
        try
        {
            stream.Write( new ReadOnlySpan<byte>( buffer, ( int )count ) );
            *written = count;
            return 1;
        }
        catch ( IOException ) { return Fail( 112 ); }
        catch ( NotSupportedException ) { return Fail( 5 ); }
    }

    unsafe public static uint SetFilePointer( void *handle, int low, int *high, uint method )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            Fail( 6 );
            return uint.MaxValue;
        }
        long offset = high != null ? ( ( long )*high << 32 ) | ( uint )low : low;
        // A seek before the start of the file throws IOException here, whereas Windows returns
        // INVALID_SET_FILE_POINTER with ERROR_NEGATIVE_SEEK.
        long position = stream.Seek( offset, ( SeekOrigin )method );
        if ( high != null )
        {
            *high = ( int )( position >> 32 );
        }
        lastError = 0;
        return ( uint )position;
    }

    unsafe public static uint GetFileSize( void *handle, uint *high )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            Fail( 6 );
            return uint.MaxValue;
        }
        long length = stream.Length;
        if ( high != null )
        {
            *high = ( uint )( length >> 32 );
        }
        lastError = 0;
        return ( uint )length;
    }

    unsafe public static int SetEndOfFile( void *handle )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            return Fail( 6 );
        }
        try
        {
            stream.SetLength( stream.Position );
            return 1;
        }
        catch ( IOException ) { return Fail( 112 ); }
        catch ( NotSupportedException ) { return Fail( 5 ); }
    }

    unsafe public static int FlushFileBuffers( void *handle )
    {
        FileStream stream = FileOf( handle );
        if ( stream == null )
        {
            return Fail( 6 );
        }
        stream.Flush( true );
        return 1;
    }

    unsafe public static int DeleteFileA( sbyte *name )
    {
        string path = new string( name );
        if ( !File.Exists( path ) )
        {
            return Fail( 2 );
        }
        try
        {
            File.Delete( path );
            return 1;
        }
        catch ( IOException ) { return Fail( 32 ); }
        catch ( UnauthorizedAccessException ) { return Fail( 5 ); }
    }

    unsafe public static void InitializeCriticalSection( _RTL_CRITICAL_SECTION *section )
    {
        section->LockObject = GCHandle.ToIntPtr( GCHandle.Alloc( new object() ) );
    }

    unsafe public static void DeleteCriticalSection( _RTL_CRITICAL_SECTION *section )
    {
        GCHandle.FromIntPtr( section->LockObject ).Free();
        section->LockObject = IntPtr.Zero;
    }

    unsafe public static void EnterCriticalSection( _RTL_CRITICAL_SECTION *section )
    {
        Monitor.Enter( GCHandle.FromIntPtr( section->LockObject ).Target );
    }

    unsafe public static void LeaveCriticalSection( _RTL_CRITICAL_SECTION *section )
    {
        Monitor.Exit( GCHandle.FromIntPtr( section->LockObject ).Target );
    }

    unsafe public static void GetSystemTime( _SYSTEMTIME *time )
    {
        DateTime now = DateTime.UtcNow;
        time->wYear = ( ushort )now.Year;
        time->wMonth = ( ushort )now.Month;
        time->wDayOfWeek = ( ushort )now.DayOfWeek;
        time->wDay = ( ushort )now.Day;
        time->wHour = ( ushort )now.Hour;
        time->wMinute = ( ushort )now.Minute;
        time->wSecond = ( ushort )now.Second;
        time->wMilliseconds = ( ushort )now.Millisecond;
    }
}
