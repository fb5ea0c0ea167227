// Stand-in for zlib's compress2 and uncompress, over the framework's ZLibStream (same zlib
// stream format). Return codes as zlib's: 0 ok, -3 bad data, -5 output buffer too small.
using System;
using System.IO;
using System.IO.Compression;

internal partial class Module
{
    unsafe public static int compress2( sbyte *destination, uint *destinationLength, sbyte *source, uint sourceLength, int level )
    {
        MemoryStream packed = new MemoryStream();
        // A level outside zlib's range, such as 10 or -2, still compresses here, while zlib's
        // compress2 returns -2 for it.
        CompressionLevel compressionLevel = level == 0 ? CompressionLevel.NoCompression : ( level > 0 && level < 6 ) ? CompressionLevel.Fastest : level == 9 ? CompressionLevel.SmallestSize : CompressionLevel.Optimal;
        using ( ZLibStream zlib = new ZLibStream( packed, compressionLevel, true ) )
        {
            zlib.Write( new ReadOnlySpan<byte>( source, ( int )sourceLength ) );
        }
        if ( packed.Length > *destinationLength )
        {
            return -5;
        }
        packed.GetBuffer().AsSpan( 0, ( int )packed.Length ).CopyTo( new Span<byte>( destination, ( int )packed.Length ) );
        *destinationLength = ( uint )packed.Length;
        return 0;
    }

    unsafe public static int uncompress( sbyte *destination, uint *destinationLength, sbyte *source, uint sourceLength )
    {
        try
        {
            using ( UnmanagedMemoryStream input = new UnmanagedMemoryStream( ( byte * )source, sourceLength ) )
            using ( ZLibStream zlib = new ZLibStream( input, CompressionMode.Decompress ) )
            {
                Span<byte> output = new Span<byte>( destination, ( int )*destinationLength );
                int done = 0, n;
                while ( done < output.Length && ( n = zlib.Read( output.Slice( done ) ) ) > 0 )
                {
                    done += n;
                }
                if ( done == output.Length && zlib.ReadByte() >= 0 )
                {
                    return -5;
                }
                *destinationLength = ( uint )done;
                return 0;
            }
        }
        catch ( InvalidDataException )
        {
            return -3;
        }
    }
}
