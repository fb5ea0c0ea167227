/*
 * Wraps one file inside a SolFSStorage as a .NET Stream over an integer handle held in m_Stream.
 * The constructors funnel their options into InternalCreate, which marshals the name and password
 * as BSTRs, opens or creates the file through Module.StorageCreateFileCompressed and stores the
 * returned handle. Read, Write, Seek, SetLength, Flush and Close pass that handle to the matching
 * Module call and hand each result to Module.CheckError. m_Position is a managed copy of the
 * position, moved by the byte counts that reads and writes report and replaced by the value each
 * seek returns. Once Close succeeds, the members that call CheckClosed, directly or through Seek,
 * throw.
 */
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
        /// <summary>
        /// Set by Close and by InternalCreate until the native open succeeds; CheckClosed throws an
        /// error with code -24 while it is true.
        /// </summary>
        private bool m_Closed;
        private System.Int64 m_Position;
        /// <summary>
        /// Native file handle, reset to 0 by Close.
        /// </summary>
        private int m_Stream;
        public SolFSStream(SolFSStorage storage, string fileName, [MarshalAs(UnmanagedType.U1)] bool createNew, [MarshalAs(UnmanagedType.U1)] bool readEnabled, [MarshalAs(UnmanagedType.U1)] bool writeEnabled, [MarshalAs(UnmanagedType.U1)] bool shareDenyRead, [MarshalAs(UnmanagedType.U1)] bool shareDenyWrite, string password, SolFSEncryption encryption, int reseved)
        {
            // openExisting is passed as the negation of createNew, so createNew false gives
            // openExisting 1 and createNew 0. Compression is off, with level 0 and one page per
            // cluster.
            InternalCreate(storage, fileName, !createNew, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, (uint)encryption, reseved, SolFSCompression.crNoCompression, 0, 1);
        }
        public SolFSStream(SolFSStorage storage, string fileName, [MarshalAs(UnmanagedType.U1)] bool createNew, [MarshalAs(UnmanagedType.U1)] bool readEnabled, [MarshalAs(UnmanagedType.U1)] bool writeEnabled, [MarshalAs(UnmanagedType.U1)] bool shareDenyRead, [MarshalAs(UnmanagedType.U1)] bool shareDenyWrite, string password, SolFSEncryption encryption, int reseved, SolFSCompression compression, int compressionLevel, short pagesPerCluster)
        {
            InternalCreate(storage, fileName, !createNew, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, (uint)encryption, reseved, compression, (uint)compressionLevel, (ushort)pagesPerCluster);
        }
        public SolFSStream(SolFSStorage storage, string fileName)
        {
            // Both openExisting and createNew are passed as true, as are read, write and both
            // share-deny flags. Password, encryption and compression come from the storage, with
            // 16 pages per cluster.
            InternalCreate(storage, fileName, true, true, true, true, true, true, storage.FilesPassword, (uint)storage.FilesEncryption, 0, storage.Compression, (uint)storage.CompressionLevel, 16
                );
        }
        /// <summary>
        /// Adopts a handle that is already open without any native call, and reports both reading
        /// and writing as allowed.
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
            Module.CheckError(Module.StorageSetFileSizeLong(m_Stream, (ulong)value));
        }
        public override void Flush()
        {
            CheckClosed();
            Module.CheckError(Module.StorageFlushFile(m_Stream));
        }
        public override void Close()
        {
            CheckClosed();
            // The handle is cleared only after CheckError returns, so if the native close fails
            // the stream stays marked open.
            Module.CheckError(Module.StorageCloseFile(m_Stream));
            m_Stream = 0;
            m_Closed = true;
        }
        public override bool CanRead { [return: MarshalAs(UnmanagedType.U1)] get { CheckClosed();  return m_CanRead; } }
        public override bool CanSeek { [return: MarshalAs(UnmanagedType.U1)] get { CheckClosed(); return true; } }
        public override bool CanWrite { [return: MarshalAs(UnmanagedType.U1)] get { CheckClosed();  return m_CanWrite; } }
        /// <summary>
        /// The setter goes through Seek, so the stored position is whatever the native seek
        /// reports.
        /// </summary>
        public override long Position { get { CheckClosed();  return m_Position; } set { Seek(value, SeekOrigin.Begin); } }

        public void __dtor()
        {
            // Suppresses finalization, then closes the stream if it is still open, so cleanup runs once.
            GC.SuppressFinalize(this);
            if (!m_Closed)
                Close();
        }

        private void InternalCreate(SolFSStorage storage, string fileName, bool openExisting, bool createNew, bool readEnabled, bool writeEnabled, bool shareDenyRead, bool shareDenyWrite, string password, uint encryption, int reserved, SolFSCompression compression, uint compressionLevel, ushort pagesPerCluster)
        {
            // Starts out closed, so a failed native open leaves an object whose members throw
            // instead of using handle 0.
            m_Closed = true;
            m_Position = 0L;
            m_CanRead = readEnabled;
            m_CanWrite = writeEnabled;
            unsafe
            {
                ushort *fileNamePtr = fileName == null ? null : (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
                // The length sent with the password is its character count, or 0 when it is null.
                ushort *passwordPtr = password == null ? null : (ushort *)Marshal.StringToBSTR(password).ToPointer();
                try
                {
                    int stream = 0;
                    // Each flag is sent as sbyte 1 or 0, and the native call writes the new handle
                    // through the pointer to the local.
                    Module.CheckError(Module.StorageCreateFileCompressed(storage.getHandle(), fileNamePtr, (sbyte)(openExisting ? 1 : 0), (sbyte)(createNew ? 1 : 0), (sbyte)(readEnabled ? 1 : 0), (sbyte)(writeEnabled ? 1 : 0), encryption, passwordPtr, password == null ? 0u : (uint)password.Length, (uint)compression, compressionLevel, pagesPerCluster, &stream, (sbyte)(shareDenyRead ? 1 : 0), (sbyte)(shareDenyWrite ? 1 : 0)));
                    m_Stream = stream;
                    m_Closed = false;
                }
                finally
                {
                    // The BSTRs are freed in the finally block, whether or not CheckError throws.
                    if (fileNamePtr != null)
                        Marshal.FreeBSTR(new IntPtr(fileNamePtr));
                    if (passwordPtr != null)
                        Marshal.FreeBSTR(new IntPtr(passwordPtr));
                }
            }
        }

        private void CheckClosed()
        {
            if (m_Closed)
                throw new ESolFSError("The stream is closed", -24);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckClosed();
            uint read = 0;
            unsafe
            {
                // The pinned buffer pointer is advanced by offset, so native code reads into
                // buffer starting at that index.
                fixed (byte *p = buffer)
                    Module.CheckError(Module.StorageReadFile(m_Stream, p + offset, count, &read));
            }
            // Advances by the count the native call reports, which can be less than count, and
            // returns that same value.
            m_Position += read;
            return (int)read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckClosed();
            uint written = 0;
            unsafe
            {
                fixed (byte *p = buffer)
                    Module.CheckError(Module.StorageWriteFile(m_Stream, p + offset, count, &written));
            }
            m_Position += written;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckClosed();
            ulong position = 0;
            unsafe
            {
                // SeekOrigin is cast directly, so Begin, Current and End are sent as 0, 1 and 2.
                Module.CheckError(Module.StorageSeekFileLong(m_Stream, offset, (ushort)origin, &position));
            }
            m_Position = (long)position;
            return m_Position;
        }

        /// <summary>
        /// Seeks to the end to learn the size, then back to the kept position.
        /// </summary>
        public override long Length
        {
            get
            {
                // For example, at position 10 in a 100-byte file, the seek to the end returns 100,
                // the second seek restores 10, and 100 is returned.
                long position = m_Position;
                long length = Seek(0, SeekOrigin.End);
                Seek(position, SeekOrigin.Begin);
                return length;
            }
        }
    }
}
