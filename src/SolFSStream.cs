using System;
using System.Runtime.InteropServices;
using System.IO;

namespace SolFS
{
	/// <summary>Stream object - Access SolFS files.
	/// </summary>
    public partial class SolFSStream : Stream
    {
        private bool m_CanRead;
        private bool m_CanWrite;
        private bool m_Closed;
        private System.Int64 m_Position;
        private int m_Stream;
        /// <summary>
        /// Opens or creates a file with no compression and one page per cluster; createNew picks
        /// create over open, as its negation is passed as the open flag.
        /// </summary>
        public SolFSStream(SolFSStorage storage, string fileName, [MarshalAs(UnmanagedType.U1)] bool createNew, [MarshalAs(UnmanagedType.U1)] bool readEnabled, [MarshalAs(UnmanagedType.U1)] bool writeEnabled, [MarshalAs(UnmanagedType.U1)] bool shareDenyRead, [MarshalAs(UnmanagedType.U1)] bool shareDenyWrite, string password, SolFSEncryption encryption, int reseved)
        {
            InternalCreate(storage, fileName, !createNew, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, (uint)encryption, reseved, SolFSCompression.crNoCompression, 0, 1);
        }
        public SolFSStream(SolFSStorage storage, string fileName, [MarshalAs(UnmanagedType.U1)] bool createNew, [MarshalAs(UnmanagedType.U1)] bool readEnabled, [MarshalAs(UnmanagedType.U1)] bool writeEnabled, [MarshalAs(UnmanagedType.U1)] bool shareDenyRead, [MarshalAs(UnmanagedType.U1)] bool shareDenyWrite, string password, SolFSEncryption encryption, int reseved, SolFSCompression compression, int compressionLevel, short pagesPerCluster)
        {
            InternalCreate(storage, fileName, !createNew, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, (uint)encryption, reseved, compression, (uint)compressionLevel, (ushort)pagesPerCluster);
        }
        /// <summary>
        /// Opens the file for read and write with both share-deny flags set, taking password,
        /// encryption and compression from the storage and using 16 pages per cluster.
        /// </summary>
        public SolFSStream(SolFSStorage storage, string fileName)
        {
            InternalCreate(storage, fileName, true, true, true, true, true, true, storage.FilesPassword, (uint)storage.FilesEncryption, 0, storage.Compression, (uint)storage.CompressionLevel, 16
                );
        }
        /// <summary>
        /// Wraps a handle that is already open; read and write are always reported as allowed,
        /// whatever the handle permits.
        /// </summary>
        public SolFSStream(System.Int32 stream)
        {
            m_Closed = false;
            m_Stream = 0;
            m_Position = 0L;
            m_CanRead = true;
            m_CanWrite = true;
            m_Stream = stream;
        }

        public override void SetLength(long value)
        {
            CheckClosed();
            // A negative length becomes a very large unsigned size after the cast.
            Module.iw(Module.StorageSetFileSizeLong(m_Stream, (ulong)value));
        }
        public override void Flush()
        {
            CheckClosed();
            Module.iw(Module.StorageFlushFile(m_Stream));
        }
        public override void Close()
        {
            CheckClosed();
            Module.iw(Module.StorageCloseFile(m_Stream));
            // Clearing the handle and marking the stream closed makes later calls fail in
            // CheckClosed; a second Close also fails there.
            m_Stream = 0;
            m_Closed = true;
        }
        public override bool CanRead { [return: MarshalAs(UnmanagedType.U1)] get { CheckClosed();  return m_CanRead; } }
        public override bool CanSeek { [return: MarshalAs(UnmanagedType.U1)] get { CheckClosed(); return true; } }
        public override bool CanWrite { [return: MarshalAs(UnmanagedType.U1)] get { CheckClosed();  return m_CanWrite; } }
        /// <summary>
        /// Position is kept on this side and is not read back from the file.
        /// </summary>
        public override long Position { get { CheckClosed();  return m_Position; } }

        public void __dtor()
        {
            // Suppresses finalization before running Finalize, so cleanup runs once.
            GC.SuppressFinalize(this);
            Finalize();
        }
    }
}
