using System;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace SolFS
{
	/// <summary>
	/// Represents a Solid File System Storage
	/// </summary>
	public partial class SolFSStorage : System.ComponentModel.Component
	{
		/// <summary>
		/// Static table of storages, created in the static constructor; StorageCurHash starts at 1.
		/// </summary>
		public static System.Collections.Hashtable Storages;
		public static int StorageCurHash;
		protected int m_Storage;
		protected int thisHashInt;
		protected bool m_Active;
		protected bool m_Closed;
		protected bool m_ReadOnly;
		protected bool m_FixedSize;
		protected bool m_UseTransactions;
		protected bool m_UseAccessTime;
		protected bool m_CaseSensitive;
		protected ushort m_PathSeparator;
		protected string m_FileName;
		protected string m_Logo;
		protected string m_FilesPassword;
		protected string m_StoragePassword;
		protected SolFSEncryption m_FilesEncryption;
		protected SolFSEncryption m_StorageEncryption;
		protected SolFSCompression m_Compression;
		protected uint m_AutoCompact;
		protected uint m_PageSize;
		protected uint m_CompressionLevel;
		protected SolFSCreateFileEvent FOnCreateFile;
		protected SolFSOpenFileEvent FOnOpenFile;
		protected SolFSCloseFileEvent FOnCloseFile;
		protected SolFSFlushFileEvent FOnFlushFile;
		protected SolFSDeleteFileEvent FOnDeleteFile;
		protected SolFSGetFileSizeEvent FOnGetFileSize;
		protected SolFSSetFileSizeEvent FOnSetFileSize;
		protected SolFSSeekFileEvent FOnSeekFile;
		protected SolFSReadFileEvent FOnReadFile;
		protected SolFSWriteFileEvent FOnWriteFile;
		protected SolFSCalculateHashEvent FOnCalculateHash;
		protected SolFSValidateHashEvent FOnValidateHash;
		protected SolFSCryptDataEvent FOnEncryptData;
		protected SolFSCryptDataEvent FOnDecryptData;
		protected SolFSCompressDataEvent FOnCompressData;
		protected SolFSDecompressDataEvent FOnDecompressData;
		protected SolFSProgressEvent FOnProgress;

		protected string getSeparatorString()
		{
			return new string ((char)m_PathSeparator, 1);
		}
		
		/// <summary>
		/// U1 marshals the bool as a single byte for the native caller.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		protected bool IsCB()
		{
    	// True if any file-access callback is set; setting only one of them is enough to select
    	// the callback path.
    	if (FOnCreateFile == null && 
    			FOnOpenFile == null	&& 
    			FOnDeleteFile == null && 
    			FOnCloseFile == null &&
    			FOnFlushFile == null &&
    			FOnSeekFile == null &&
    			FOnGetFileSize == null &&
    			FOnSetFileSize == null &&
    			FOnReadFile == null &&
    			FOnWriteFile == null)
    		{
    		return false;
    	}
    	else
    	{
    		return true;
    	}
    }
    
		[return: MarshalAs(UnmanagedType.U1)]
		protected bool IsEncryptionCB()
		{
    	// True if any hash or encryption callback is set.
    	if (FOnCalculateHash == null && 
    			FOnValidateHash == null && 
    			FOnEncryptData == null && 
    			FOnDecryptData == null)
    		{
    		return false;
    	}
    	else
    	{
    		return true;
    	}
    }
    
		[return: MarshalAs(UnmanagedType.U1)]
		protected bool IsCompressionCB()
		{
    	// True if either compression callback is set.
    	if (FOnCompressData == null && 
    			FOnDecompressData == null)
    		{
    		return false;
    	}
    	else
    	{
    		return true;
    	}
    }
    
		/// <summary>
		/// Passes the key to the native library as a zero-terminated ASCII byte buffer. A null key
		/// throws before any memory is allocated.
		/// Characters outside ASCII are encoded as '?'.
		/// </summary>
		public static void SetRegistrationKey(string Key)

		{
			
			unsafe
			{
																// Creates an ASCII-encoded representation of the key
		int len = Key.Length;
		// Every character needs a byte
		sbyte *KeyPtr;
		byte[] bytes = new byte[len];
		for (int i = 0; i < len; i++)
		bytes[i] = 0;
		Encoding.ASCII.GetBytes(Key,0,len,bytes,0);
		// This memory is unmanaged, so it is released in the finally block even when CheckError
		// throws.
		KeyPtr = (sbyte *)Module.malloc((UInt32)len + 1);
		KeyPtr[len] = 0;
		try
		{
			IntPtr KeyPtrLocal = new System.IntPtr(KeyPtr);
								// Copies the unmanaged string to the (empty) allocated memory
			Marshal.Copy (bytes, 0, KeyPtrLocal, len);
																// Call the import library
		Module.CheckError(Module.StorageSetRegistrationKey (KeyPtr));
		}
		finally
		{
																// Gets rid of the unmanaged allocated bytes
		Module.free(KeyPtr);
		}
			}
		}
		
		/// <summary>
		/// Checks the file named by FileName. It is allowed only on a component that has not been
		/// closed and while no storage is open.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsSolFSStorage()

		{
																// Make sure that the component has not been closed
				CheckClosed();
																// Make sure that the storage is not currently open
				CheckNotActive();
																// Call the import library
				return IsSolFSStorage(m_FileName);
		}
		
		/// <summary>
		/// Runs on the closed file named by FileName, using the current PageSize and
		/// StoragePassword.
		/// </summary>
		public void CheckAndRepair(int Flags)

		{
																// Make sure that the component has not been closed
				CheckClosed();
																// Make sure that the storage is not currently open
				CheckNotActive();
																// Call the import library
				CheckAndRepair(m_FileName, Flags, (int)m_PageSize, m_StoragePassword);
		}
		
		/// <summary>
		/// Static, so it works without an instance. A null fileName sends a null pointer, and each
		/// BSTR is freed in the finally block whether or not the native call fails.
		/// </summary>
		public static void FormatFixedSize(string fileName, long fileSize, int pageSize, string logo, int flags)

		{

			unsafe
			{
				ushort *FileNamePtr;
				ushort *LogoPtr;
				if (fileName == null)
				FileNamePtr = null;
				else
				{
					FileNamePtr = (ushort *)System.Runtime.InteropServices.Marshal.StringToBSTR(fileName).ToPointer();
				}
				// The logo pointer depends on fileName being null, not on logo.
				if (fileName == null)
				LogoPtr = null;
				else
				{
					LogoPtr = (ushort *)System.Runtime.InteropServices.Marshal.StringToBSTR(logo).ToPointer();
				}

				try
				{
																// Call the import library
		Module.CheckError(Module.StorageFormatFixedSize(FileNamePtr, (ulong)fileSize, (uint)pageSize, LogoPtr, (uint)flags, 0, 0));
				}
				finally
				{
					if (FileNamePtr != null) 
					{
						System.Runtime.InteropServices.Marshal.FreeBSTR (new System.IntPtr(FileNamePtr));
					}
					if (LogoPtr != null) 
					{
						System.Runtime.InteropServices.Marshal.FreeBSTR (new System.IntPtr(LogoPtr));
					}
				}
			}
		}
		
		/// <summary>
		/// Restores every setting to its default. Path separator 92 is '\', page size is 512 and
		/// AutoCompact is 25. m_Storage 0 means no storage is open, and Close relies on this.
		/// </summary>
		public void Init()

		{
																// Default Values
				m_ReadOnly = false;
				m_UseTransactions = false;
				m_UseAccessTime = false;
				m_PathSeparator = 92;
				m_FileName = System.String.Empty;
				m_Logo = System.String.Empty;
				m_FilesPassword = System.String.Empty;
				m_StoragePassword = System.String.Empty;
				m_FilesEncryption = SolFSEncryption.ecNoEncryption;
				m_StorageEncryption = SolFSEncryption.ecNoEncryption;
				m_Compression = SolFSCompression.crNoCompression;
				m_AutoCompact = 25;
				m_PageSize = 512;
				m_CompressionLevel = 0;
				m_FixedSize = false;
				m_CaseSensitive = true;
				m_Closed = false;
				thisHashInt = -1;
				m_Storage = 0;
				FOnCreateFile = null;
				FOnOpenFile = null;
				FOnCloseFile = null;
				FOnFlushFile = null;
				FOnDeleteFile = null;
				FOnGetFileSize = null;
				FOnSetFileSize = null;
				FOnSeekFile = null;
				FOnReadFile = null;
				FOnWriteFile = null;
				FOnCalculateHash = null;
				FOnValidateHash = null;
				FOnEncryptData = null;
				FOnDecryptData = null;
				FOnCompressData = null;
				FOnDecompressData = null;
		}
		
		/// <summary>
		/// Creates the storage
		/// </summary>
		public SolFSStorage(System.String fileName, bool overwrite, 
												int pageSize, bool useTransactions, bool useAccessTime,
												ushort pathSeparator, System.String logo,
												SolFSCreateFileEvent OnCreateFile, 
												SolFSOpenFileEvent OnOpenFile, 
												SolFSCloseFileEvent OnCloseFile, 
												SolFSFlushFileEvent OnFlushFile, 
												SolFSDeleteFileEvent OnDeleteFile, 
												SolFSGetFileSizeEvent OnGetFileSize, 
												SolFSSetFileSizeEvent OnSetFileSize, 
												SolFSSeekFileEvent OnSeekFile, 
												SolFSReadFileEvent OnReadFile, 
												SolFSWriteFileEvent OnWriteFile)
		{
			// Init runs first so that the arguments written after it override the defaults instead
			// of being reset.
			Init();
			
			this.m_UseTransactions = useTransactions;
			this.m_UseAccessTime = useAccessTime;
			this.m_PathSeparator = pathSeparator;
			
			this.FOnCreateFile=OnCreateFile;
			this.FOnOpenFile=OnOpenFile;
			this.FOnCloseFile=OnCloseFile;
			this.FOnFlushFile=OnFlushFile;
			this.FOnDeleteFile=OnDeleteFile;
			this.FOnGetFileSize=OnGetFileSize;
			this.FOnSetFileSize=OnSetFileSize;
			this.FOnSeekFile=OnSeekFile;
			this.FOnReadFile=OnReadFile;
			this.FOnWriteFile=OnWriteFile;
			
			// The callbacks are stored before CheckCB and CreateCB run, so those calls can see
			// them.
			CheckCB();
			CreateCB(fileName, overwrite, pageSize, logo);
		}

		/// <summary>
		/// Opens the storage
		/// </summary>
		public SolFSStorage(System.String fileName, bool useTransactions, 
                        bool useAccessTime, ushort pathSeparator, bool readOnly,
												SolFSCreateFileEvent OnCreateFile, 
												SolFSOpenFileEvent OnOpenFile, 
												SolFSCloseFileEvent OnCloseFile, 
												SolFSFlushFileEvent OnFlushFile, 
												SolFSDeleteFileEvent OnDeleteFile, 
												SolFSGetFileSizeEvent OnGetFileSize, 
												SolFSSetFileSizeEvent OnSetFileSize, 
												SolFSSeekFileEvent OnSeekFile, 
												SolFSReadFileEvent OnReadFile, 
												SolFSWriteFileEvent OnWriteFile)
		{

			Init();
			
			this.m_UseTransactions = useTransactions;
			this.m_UseAccessTime = useAccessTime;
			this.m_PathSeparator = pathSeparator;
			this.m_ReadOnly = readOnly;

			this.FOnCreateFile=OnCreateFile;
			this.FOnOpenFile=OnOpenFile;
			this.FOnCloseFile=OnCloseFile;
			this.FOnFlushFile=OnFlushFile;
			this.FOnDeleteFile=OnDeleteFile;
			this.FOnGetFileSize=OnGetFileSize;
			this.FOnSetFileSize=OnSetFileSize;
			this.FOnSeekFile=OnSeekFile;
			this.FOnReadFile=OnReadFile;
			this.FOnWriteFile=OnWriteFile;
			
			// The callbacks are stored before CheckCB and OpenCB run, so those calls can see them.
			CheckCB();
			OpenCB(fileName);
		}
		
		/// <summary>
		/// Creates the storage
		/// </summary>
		public SolFSStorage(System.String fileName, bool overwrite, 
												int pageSize, bool useTransactions, bool useAccessTime,
												ushort pathSeparator, System.String logo)
	
		{
			Init();
			
			this.m_UseTransactions = useTransactions;
			this.m_UseAccessTime = useAccessTime;
			this.m_PathSeparator = pathSeparator;
			
			Create(fileName, overwrite, pageSize, logo);
		}

		/// <summary>
		/// Opens the storage
		/// </summary>
		public SolFSStorage(System.String fileName, bool useTransactions, 
				bool useAccessTime, ushort pathSeparator, bool openReadOnly): base()
		{

			Init();
			
			this.m_UseTransactions = useTransactions;
			this.m_UseAccessTime = useAccessTime;
			this.m_PathSeparator = pathSeparator;
			m_Closed = false;
			
			thisHashInt = -1;
			// Read-only opening goes through OpenReadOnly, not through the m_ReadOnly flag.
			if (openReadOnly)
			{
				OpenReadOnly(fileName)	;	
			}
			else
			{
				Open(fileName);
			}
		}

		/// <summary>
		/// Opens the storage
		/// </summary>
		public SolFSStorage(System.String fileName, bool useTransactions, 
				bool useAccessTime, ushort pathSeparator)
		{

			Init();
			
			this.m_UseTransactions = useTransactions;
			this.m_UseAccessTime = useAccessTime;
			this.m_PathSeparator = pathSeparator;
			
			Open(fileName);
			return ;
		}

		/// <summary>
		/// Initializes a new SolFSStorage instance given its container
		/// </summary>
		public SolFSStorage(System.ComponentModel.IContainer container)
		{

			// Adding to the container lets the container dispose this component together with its
			// other components.
			Init();
			// Required for Windows.Forms Class Composition Designer support
			container.Add(this);
		}

		/// <summary>
		/// Initializes a new SolFSStorage instance
		/// </summary>
		public SolFSStorage()
		{
						// Required for Windows.Forms Class Composition Designer support
			Init();
		}

		/// <summary>
		/// Safe to call more than once; when m_Storage is 0 nothing happens. The handle is cleared
		/// only if StorageClose succeeds, because CheckError throws before the reset.
		/// </summary>
		public virtual void Close()
		{
			if (m_Storage != 0)
			{
								// Call the import library
		Module.CheckError(Module.StorageClose(m_Storage));
				m_Storage = 0;
				m_Active = false;
			}
		}

		protected void CheckClosed()
		{
			if (m_Closed)
				throw new ESolFSError("The component is closed", -24);
		}

		protected void CheckActive()
		{
			if (!m_Active)
				throw new ESolFSError("The storage is not open", -15);
		}

		protected void CheckNotActive()
		{
			if (m_Active)
				throw new ESolFSError("The storage is open", -14);
		}

		/// <summary>
		/// The callback path needs every one of the ten file callbacks.
		/// </summary>
		protected void CheckCB()
		{
			if (FOnCreateFile == null || FOnOpenFile == null || FOnCloseFile == null || FOnFlushFile == null ||
				FOnDeleteFile == null || FOnGetFileSize == null || FOnSetFileSize == null || FOnSeekFile == null ||
				FOnReadFile == null || FOnWriteFile == null)
				throw new ESolFSError("All ten file callbacks are needed", -24);
		}

		/// <summary>
		/// Registers this instance in Storages, so the engine can reach it through its key (UserData).
		/// </summary>
		protected uint UserData()
		{
			if (thisHashInt == -1)
			{
				thisHashInt = StorageCurHash++;
				Storages[thisHashInt] = this;
			}
			return (uint)thisHashInt;
		}

		protected static unsafe ushort *Bstr(string value)
		{
			return value == null ? null : (ushort *)Marshal.StringToBSTR(value).ToPointer();
		}

		protected static unsafe void FreeBstr(ushort *value)
		{
			if (value != null)
				Marshal.FreeBSTR(new IntPtr(value));
		}

		public void Create(string fileName, bool overwrite, int pageSize, string logo)
		{
			CheckClosed();
			CheckNotActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				ushort *logoLocal = Bstr(logo);
				try
				{
					int storage = 0;
					Module.CheckError(Module.StorageCreate(fileNameLocal, (sbyte)(overwrite ? 1 : 0), (uint)pageSize, logoLocal, &storage, m_PathSeparator, (sbyte)(m_UseTransactions ? 1 : 0), (sbyte)(m_UseAccessTime ? 1 : 0)));
					m_Storage = storage;
				}
				finally
				{
					FreeBstr(fileNameLocal);
					FreeBstr(logoLocal);
				}
			}
			Opened(fileName);
		}

		public void CreateCB(string fileName, bool overwrite, int pageSize, string logo)
		{
			CheckClosed();
			CheckNotActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				ushort *logoLocal = Bstr(logo);
				try
				{
					int storage = 0;
					Module.CheckError(Module.StorageCreateCB(fileNameLocal, (sbyte)(overwrite ? 1 : 0), (uint)pageSize, logoLocal, &storage, m_PathSeparator, (sbyte)(m_UseTransactions ? 1 : 0), (sbyte)(m_UseAccessTime ? 1 : 0), UserData()));
					m_Storage = storage;
				}
				finally
				{
					FreeBstr(fileNameLocal);
					FreeBstr(logoLocal);
				}
			}
			Opened(fileName);
		}

		public void Open(string fileName)
		{
			Open(fileName, false);
		}

		public void OpenReadOnly(string fileName)
		{
			Open(fileName, true);
		}

		protected void Open(string fileName, bool readOnly)
		{
			CheckClosed();
			CheckNotActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					int storage = 0;
					sbyte useTransactions = (sbyte)(m_UseTransactions ? 1 : 0), useAccessTime = (sbyte)(m_UseAccessTime ? 1 : 0);
					if (readOnly)
						Module.CheckError(Module.StorageOpenReadOnly(fileNameLocal, &storage, m_PathSeparator, useTransactions, useAccessTime));
					else
						Module.CheckError(Module.StorageOpen(fileNameLocal, &storage, m_PathSeparator, useTransactions, useAccessTime));
					m_Storage = storage;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
			Opened(fileName);
		}

		public void OpenCB(string fileName)
		{
			CheckClosed();
			CheckNotActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					int storage = 0;
					Module.CheckError(Module.StorageOpenCB(fileNameLocal, &storage, m_PathSeparator, (sbyte)(m_UseTransactions ? 1 : 0), (sbyte)(m_UseAccessTime ? 1 : 0), (sbyte)(m_ReadOnly ? 1 : 0), UserData()));
					m_Storage = storage;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
			Opened(fileName);
		}

		/// <summary>
		/// Opens or creates the storage named by FileName with the settings made through the
		/// properties.
		/// </summary>
		public void Open(StorageOpenMode mode)
		{
			CheckClosed();
			CheckNotActive();
			bool openExisting;
			if (IsCB())
			{
				CheckCB();
				openExisting = mode == StorageOpenMode.somOpenExisting;
				if (mode == StorageOpenMode.somOpenAlways)
				{
					try
					{
						OpenCB(m_FileName);
						return;
					}
					catch (ESolFSError)
					{
					}
				}
			}
			else
				openExisting = (mode == StorageOpenMode.somOpenAlways && System.IO.File.Exists(m_FileName)) || mode == StorageOpenMode.somOpenExisting;
			if (!openExisting)
			{
				bool overwrite = mode != StorageOpenMode.somCreateNew;
				if (IsCB())
					CreateCB(m_FileName, overwrite, (int)m_PageSize, m_Logo);
				else
					Create(m_FileName, overwrite, (int)m_PageSize, m_Logo);
			}
			else if (IsCB())
				OpenCB(m_FileName);
			else
				Open(m_FileName, m_ReadOnly);
		}

		/// <summary>
		/// After an open or create: applies CaseSensitive and AutoCompact, tells the engine about
		/// custom handlers and reads the storage's settings back.
		/// </summary>
		protected void Opened(string fileName)
		{
			m_Active = true;
			m_FileName = fileName;
			try
			{
				unsafe
				{
					Module.CheckError(Module.StorageSetCaseSensitive(m_Storage, (sbyte)(m_CaseSensitive ? 1 : 0)));
					Module.CheckError(Module.StorageSetAutoCompact(m_Storage, m_AutoCompact));
					if (IsEncryptionCB() || IsCompressionCB())
						Module.CheckError(Module.StorageSetCustomHandlers(m_Storage, UserData(), (uint)((IsEncryptionCB() ? 1 : 0) | (IsCompressionCB() ? 2 : 0))));
					sbyte flag = 0;
					Module.CheckError(Module.StorageIsReadOnly(m_Storage, &flag));
					m_ReadOnly = flag != 0;
					ulong total, free;
					Module.CheckError(Module.StorageGetSizes(m_Storage, &flag, &total, &free));
					m_FixedSize = flag != 0;
					uint pageSize = 0;
					ushort *logo = null;
					Module.CheckError(Module.StorageGetInfo(m_Storage, &pageSize, &logo));
					m_PageSize = pageSize;
					m_Logo = new string((char *)logo);
				}
			}
			catch
			{
				Close();
				throw;
			}
		}

		public static bool IsSolFSStorage(string fileName)
		{
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					int result = Module.StorageIsValidStorage(fileNameLocal);
					if (result == -40)
						return false;
					Module.CheckError(result);
					return true;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		/// <summary>
		/// Checks and repairs the closed storage file; progress reaches OnProgress.
		/// </summary>
		public void CheckAndRepair(string fileName, int flags, int pageSize, string password)
		{
			CheckClosed();
			CheckNotActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				ushort *passwordLocal = Bstr(password);
				try
				{
					Module.CheckError(Module.StorageCheckAndRepair(fileNameLocal, (uint)pageSize, passwordLocal, password == null ? 0u : (uint)password.Length, (uint)flags, FOnProgress == null ? 0u : UserData()));
				}
				finally
				{
					FreeBstr(fileNameLocal);
					FreeBstr(passwordLocal);
				}
			}
		}

		/// <summary>
		/// Closes the storage, marks the component closed and takes it out of Storages.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!m_Closed)
					Close();
			}
			finally
			{
				m_Closed = true;
				if (thisHashInt != -1)
					Storages.Remove(thisHashInt);
				thisHashInt = -1;
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Each file and directory operation below first requires a component that has not been
		/// closed and an open storage. The name is then passed as a BSTR that is freed in finally.
		/// </summary>
		public void DeleteFile(string fileName)
		{
						// See if the conditions are met to make this call acceptable
			CheckClosed();
			CheckActive();
			
			unsafe
			{
				ushort *fileNameLocal;
				if (fileName == null)
				fileNameLocal = null;
				else
				{
					fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageDeleteFile(m_Storage, fileNameLocal));
				}
				finally
				{
					// Unlike SetFileAttributes, this frees without a null check, so a null
					// fileName reaches FreeBSTR with a null pointer.
					Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
				}
			}
		}

		public void CreateDirectory(string directory)
		{
			
						// See if the conditions are met to make this call acceptable
			CheckClosed();
			CheckActive();
			
			unsafe
			{
				ushort *directoryLocal;
				if (directory == null)
				directoryLocal = null;
				else
				{
					directoryLocal = (ushort *)Marshal.StringToBSTR(directory).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageCreateDirectory(m_Storage, directoryLocal));
				}
				finally
				{
					Marshal.FreeBSTR (new System.IntPtr(directoryLocal));
				}
			}
		}

		public void DeleteDirectory(string directory)
		{
						// See if the conditions are met to make this call acceptable
			CheckClosed();
			CheckActive();
			
			unsafe
			{
				ushort *directoryLocal;
				if (directory == null)
				directoryLocal = null;
				else
				{
					directoryLocal = (ushort *)Marshal.StringToBSTR(directory).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageDeleteDirectory(m_Storage, directoryLocal));
				}
				finally
				{
					Marshal.FreeBSTR (new System.IntPtr(directoryLocal));
				}
			}
		}

		/// <summary>
		/// Creates every missing directory along the path in a single native call.
		/// </summary>
		public void ForceCreateDirectories(string path)
		{

						// See if the conditions are met to make this call acceptable
			CheckClosed();
			CheckActive();

			unsafe
			{
				ushort *pathLocal;
				if (path == null)
				pathLocal = null;
				else
				{
					pathLocal = (ushort *)Marshal.StringToBSTR(path).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageForceCreateDirectories(m_Storage, pathLocal));
				}
				finally
				{
					Marshal.FreeBSTR (new System.IntPtr(pathLocal));
				}
			}
		}

		public void SetFileAttributes(string fileName, int attributes)
		{
																// See if the conditions are met to make this call acceptable
			CheckClosed();
			CheckActive();
			
			unsafe
			{
				ushort *fileNameLocal;
				if (fileName == null)
				fileNameLocal = null;
				else
				{
					fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageSetFileAttributes(m_Storage, fileNameLocal, (uint)attributes));
				}
				finally
				{
					if (fileNameLocal != null)
					{
						Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
					}
				}
			}
		}

		/// <summary>
		/// Copies TagDataSize bytes from TagData into unmanaged memory. TagData must hold at least
		/// that many bytes, or Marshal.Copy throws. TagID is narrowed to 16 bits and TagDataSize is
		/// cast to uint. The unmanaged buffer is freed in the outer finally block, even if
		/// converting the name fails.
		/// </summary>
		public void SetFileTag(string fileName, int TagID, byte[] TagData, int TagDataSize)
		{
						// Make sure that the component is opened
			CheckClosed();
			CheckActive();
			
			unsafe
			{
				sbyte *localTagData;
				localTagData = (sbyte *) Module.malloc((uint)TagDataSize);
				try 
				{
					// Copies the unmanaged string to the (empty) allocated memory
					Marshal.Copy (TagData, 0, new System.IntPtr(localTagData), TagDataSize);

					ushort *fileNameLocal;
					if (fileName == null)
					fileNameLocal = null;
					else
					{
						fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
					}
					try
					{
								// Call the import library
					Module.CheckError(Module.StorageSetFileTag(m_Storage, fileNameLocal, (ushort)TagID, localTagData, (uint)TagDataSize));
					}
					finally
					{
						if (fileNameLocal != null)
						{
							Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
						}
					}
				}
				finally
				{
								// Gets rid of the unmanaged allocated bytes
								Module.free(localTagData);
				}
			}
		}
		
		/// <summary>
		/// TagID is narrowed to 16 bits, so only its low bits reach the native call.
		/// </summary>
		public void DeleteFileTag(string fileName, int TagID)
		{
						// Make sure that the component is opened
			CheckClosed();
			CheckActive();
			
			unsafe
			{
				ushort *fileNameLocal;
				if (fileName == null)
				fileNameLocal = null;
				else
				{
					fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
				}
				try
				{
					Module.CheckError(Module.StorageDeleteFileTag(m_Storage, fileNameLocal, (ushort)TagID));
				}
				finally
				{
					if (fileNameLocal != null)
					{
						Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
					}
				}
			}
		}
		
		/// <summary>
		/// Local times are converted to UTC before the OLE date conversion, so the stored value is
		/// UTC. A DateTime already marked Utc is left unchanged.
		/// </summary>
		public void SetFileCreationTime(string fileName, System.DateTime Value)
		{

						// Make sure that the component has not been closed
			CheckClosed();
						// Make sure that the component is opened
			CheckActive();

			unsafe
			{
				double utcTime = Value.ToUniversalTime().ToOADate();

				ushort *fileNameLocal;
				if (fileName == null)
				fileNameLocal = null;
				else
				{
					fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
				}
				try
				{
																// Call the import library
			Module.CheckError(Module.StorageSetFileCreationTime(m_Storage, fileNameLocal, utcTime));
				}
				finally
				{
					Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
				}
			}
		}
		
		public void SetFileModificationTime(string fileName, System.DateTime Value)
		{

						// Make sure that the component has not been closed
			CheckClosed();
						// Make sure that the component is opened
			CheckActive();

			unsafe
			{
				double utcTime = Value.ToUniversalTime().ToOADate();

				ushort *fileNameLocal;
				if (fileName == null)
				fileNameLocal = null;
				else
				{
					fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageSetFileModificationTime(m_Storage, fileNameLocal, utcTime));
				}
				finally
				{
					Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
				}
			}
		}
		
		public void SetFileLastAccessTime(string fileName, System.DateTime Value)
		{

						// Make sure that the component has not been closed
			CheckClosed();
						// Make sure that the component is opened
			CheckActive();

			unsafe
			{
				double utcTime = Value.ToUniversalTime().ToOADate();

				ushort *fileNameLocal;
				if (fileName == null)
				fileNameLocal = null;
				else
				{
					fileNameLocal = (ushort *)Marshal.StringToBSTR(fileName).ToPointer();
				}
				try
				{
																// Call the import library
		Module.CheckError(Module.StorageSetFileLastAccessTime(m_Storage, fileNameLocal, utcTime));
				}
				finally
				{
					Marshal.FreeBSTR (new System.IntPtr(fileNameLocal));
				}
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool FileExists(string fileName)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					sbyte exists = 0;
					Module.CheckError(Module.StorageFileExists(m_Storage, fileNameLocal, &exists));
					return exists != 0;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		/// <summary>
		/// Renames a file or directory, or moves it to another directory.
		/// </summary>
		public void MoveFile(string oldFileName, string newFileName)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *oldFileNameLocal = Bstr(oldFileName);
				ushort *newFileNameLocal = Bstr(newFileName);
				try
				{
					Module.CheckError(Module.StorageMoveFile(m_Storage, oldFileNameLocal, newFileNameLocal));
				}
				finally
				{
					FreeBstr(oldFileNameLocal);
					FreeBstr(newFileNameLocal);
				}
			}
		}

		public int GetFileAttributes(string fileName)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					uint attributes = 0;
					Module.CheckError(Module.StorageGetFileAttributes(m_Storage, fileNameLocal, &attributes));
					return (int)attributes;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		/// <summary>
		/// Returns the bytes of the tag; TagID is narrowed to 16 bits as in SetFileTag.
		/// </summary>
		public byte[] GetFileTag(string fileName, int TagID)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					uint size = 0;
					Module.CheckError(Module.StorageGetFileTag(m_Storage, fileNameLocal, (ushort)TagID, null, &size));
					byte[] tagData = new byte[size];
					fixed (byte *tagDataLocal = tagData)
						Module.CheckError(Module.StorageGetFileTag(m_Storage, fileNameLocal, (ushort)TagID, tagDataLocal, &size));
					return tagData;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		/// <summary>
		/// The stored times are UTC; they come back as local times.
		/// </summary>
		public System.DateTime GetFileCreationTime(string fileName)
		{
			return GetFileTime(fileName, 1);
		}

		public System.DateTime GetFileModificationTime(string fileName)
		{
			return GetFileTime(fileName, 2);
		}

		public System.DateTime GetFileLastAccessTime(string fileName)
		{
			return GetFileTime(fileName, 4);
		}

		protected System.DateTime GetFileTime(string fileName, int which)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					double time = 0;
					if (which == 1)
						Module.CheckError(Module.StorageGetFileCreationTime(m_Storage, fileNameLocal, &time));
					else if (which == 2)
						Module.CheckError(Module.StorageGetFileModificationTime(m_Storage, fileNameLocal, &time));
					else
						Module.CheckError(Module.StorageGetFileLastAccessTime(m_Storage, fileNameLocal, &time));
					return System.DateTime.SpecifyKind(System.DateTime.FromOADate(time), System.DateTimeKind.Utc).ToLocalTime();
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		public void CreateLink(string linkName, string destinationName)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *linkNameLocal = Bstr(linkName);
				ushort *destinationNameLocal = Bstr(destinationName);
				try
				{
					Module.CheckError(Module.StorageLink(m_Storage, linkNameLocal, destinationNameLocal));
				}
				finally
				{
					FreeBstr(linkNameLocal);
					FreeBstr(destinationNameLocal);
				}
			}
		}

		public string GetLinkDestination(string linkName)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *linkNameLocal = Bstr(linkName);
				ushort *destination = null;
				try
				{
					Module.CheckError(Module.StorageGetLinkDestination(m_Storage, linkNameLocal, &destination));
					return new string((char *)destination);
				}
				finally
				{
					FreeBstr(linkNameLocal);
					Module.free(destination);
				}
			}
		}

		/// <summary>
		/// Starts a search: the mask is a path whose last name may hold wildcards, and only entries
		/// that share an attribute bit with attributes are found. False when nothing is found.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool StorageSearchFile(ref StorageSearch search, string mask, int attributes)
		{
			CheckClosed();
			CheckActive();
			StorageSearch.Init(ref search);
			unsafe
			{
				ushort *maskLocal = Bstr(mask);
				try
				{
					StorageSearchStruct native;
					StorageSearch.StorageSearch2TStorageSearch(search, &native);
					return SearchResult(ref search, &native, Module.StorageFindFirst(m_Storage, &native, maskLocal, (uint)attributes));
				}
				finally
				{
					FreeBstr(maskLocal);
				}
			}
		}

		/// <summary>
		/// Finds the next entry; false (and the search closed) at the end.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool StorageNextFile(ref StorageSearch search)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				StorageSearchStruct native;
				StorageSearch.StorageSearch2TStorageSearch(search, &native);
				return SearchResult(ref search, &native, Module.StorageFindNext(m_Storage, &native));
			}
		}

		public void StorageSearchClose(ref StorageSearch search)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				StorageSearchStruct native;
				StorageSearch.StorageSearch2TStorageSearch(search, &native);
				Module.CheckError(Module.StorageFindClose(m_Storage, &native));
			}
			StorageSearch.Init(ref search);
		}

		protected unsafe bool SearchResult(ref StorageSearch search, StorageSearchStruct *native, int result)
		{
			if (result == -12)
			{
				StorageSearch.Init(ref search);
				return false;
			}
			Module.CheckError(result);
			StorageSearch.TStorageSearch2StorageSearch(native, ref search);
			return true;
		}

		/// <summary>
		/// Opens the storage's root data as a stream.
		/// </summary>
		public SolFSStream OpenRootData()
		{
			CheckClosed();
			CheckActive();
			int stream = 0;
			unsafe
			{
				Module.CheckError(Module.StorageOpenRootData(m_Storage, &stream));
			}
			return new SolFSStream(stream);
		}

		/// <summary>
		/// Re-encrypts a closed file with a new method and password, after checking the old one.
		/// </summary>
		public void SetFileEncryption(string fileName, SolFSEncryption encryption, string oldPassword, string newPassword)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				ushort *oldPasswordLocal = Bstr(oldPassword);
				ushort *newPasswordLocal = Bstr(newPassword);
				try
				{
					Module.CheckError(Module.StorageSetFileEncryption(m_Storage, fileNameLocal, (uint)encryption, oldPasswordLocal, oldPassword == null ? 0u : (uint)oldPassword.Length, newPasswordLocal, newPassword == null ? 0u : (uint)newPassword.Length));
				}
				finally
				{
					FreeBstr(fileNameLocal);
					FreeBstr(oldPasswordLocal);
					FreeBstr(newPasswordLocal);
				}
			}
		}

		public SolFSEncryption GetFileEncryption(string fileName)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					uint encryption = 0;
					Module.CheckError(Module.StorageGetFileEncryption(m_Storage, fileNameLocal, &encryption));
					return (SolFSEncryption)encryption;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool CheckFilePassword(string fileName, string password)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				ushort *passwordLocal = Bstr(password);
				try
				{
					sbyte valid = 0;
					Module.CheckError(Module.StorageCheckFilePassword(m_Storage, fileNameLocal, 0, 0, passwordLocal, password == null ? 0u : (uint)password.Length, &valid));
					return valid != 0;
				}
				finally
				{
					FreeBstr(fileNameLocal);
					FreeBstr(passwordLocal);
				}
			}
		}

		/// <summary>
		/// Recompresses a closed file in place; password opens it when it is encrypted.
		/// </summary>
		public void SetFileCompression(string fileName, SolFSCompression compression, int level, int pagesPerCluster, string password)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				ushort *passwordLocal = Bstr(password);
				try
				{
					Module.CheckError(Module.StorageSetFileCompression(m_Storage, fileNameLocal, (uint)compression, (uint)level, (uint)pagesPerCluster, passwordLocal, password == null ? 0u : (uint)password.Length));
				}
				finally
				{
					FreeBstr(fileNameLocal);
					FreeBstr(passwordLocal);
				}
			}
		}

		public SolFSCompression GetFileCompression(string fileName, ref int level, ref int pagesPerCluster)
		{
			CheckClosed();
			CheckActive();
			unsafe
			{
				ushort *fileNameLocal = Bstr(fileName);
				try
				{
					uint compression = 0, levelLocal = 0, pagesPerClusterLocal = 0;
					Module.CheckError(Module.StorageGetFileCompression(m_Storage, fileNameLocal, &compression, &levelLocal, &pagesPerClusterLocal));
					level = (int)levelLocal;
					pagesPerCluster = (int)pagesPerClusterLocal;
					return (SolFSCompression)compression;
				}
				finally
				{
					FreeBstr(fileNameLocal);
				}
			}
		}

		/// <summary>
		/// Moves pages from the end of the storage into free ones and shrinks the file; true when
		/// it shrank.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Compact()
		{
			CheckClosed();
			CheckActive();
			sbyte compacted = 0;
			unsafe
			{
				Module.CheckError(Module.StorageCompact(m_Storage, &compacted));
			}
			return compacted != 0;
		}

		public long TotalSize
		{
			get
			{
				return (long)GetSizes(false);
			}
		}

		public long FreeSpace
		{
			get
			{
				return (long)GetSizes(true);
			}
		}

		protected ulong GetSizes(bool free)
		{
			CheckClosed();
			CheckActive();
			sbyte fixedSize = 0;
			ulong totalSize = 0, freeSize = 0;
			unsafe
			{
				Module.CheckError(Module.StorageGetSizes(m_Storage, &fixedSize, &totalSize, &freeSize));
			}
			return free ? freeSize : totalSize;
		}

		/// <summary>
		/// The engine's version (major in the high word).
		/// </summary>
		public static uint GetVersion()
		{
			uint version = 0;
			unsafe
			{
				Module.CheckError(Module.StorageGetVersion(&version));
			}
			return version;
		}

		/// <summary>
		/// Returns -1 for a null name or when no separator is found; otherwise returns the index of
		/// the last separator.
		/// </summary>
		public int LastPathSeparator(string fileName)
		{
			if (fileName == null)
				return -1;
			return fileName.LastIndexOf((char)m_PathSeparator);
		}

		/// <summary>
		/// A null or empty input returns just the separator; a trailing separator is never doubled.
		/// Example with '\': "a" gives "a\" and "a\" stays "a\".
		/// </summary>
		public string AddLastPathSeparator(string fileName)
		{
				if (!(fileName == null) && fileName.Length > 0)
				{
								// If the last character in the string is a PathSeparator
						if (fileName.EndsWith(this.getSeparatorString()))
						{
								// Nothing to add
										return (string) fileName.Clone();
						}
								// Add the PathSeparator
						System.Text.StringBuilder FileNameCalcBuilder = new System.Text.StringBuilder(fileName);
						FileNameCalcBuilder.Append ((char)m_PathSeparator);
						return FileNameCalcBuilder.ToString();
				}
				else
				{
						return this.getSeparatorString();
				}
		}

		/// <summary>
		/// A separator at index 0 also gives empty. Example: "\a\b.txt" gives "\a", while "\b.txt"
		/// gives "".
		/// </summary>
		public string ExtractFileDir(string fileName)
		{
				// Find the last position of the path separator
				int SeparatorPos =LastPathSeparator(fileName);
				// If found the last one, and it is not at the beginning
				if (SeparatorPos != -1 && SeparatorPos != 0)
				{
						// Return a substring
						return fileName.Substring(0, SeparatorPos);
				}
				else
				{
						// Otherwise, returns empty string
						return System.String.Empty;
				}
		}
		
		/// <summary>
		/// Like ExtractFileDir, but keeps the trailing separator. Example: "\a\b.txt" gives "\a\".
		/// </summary>
		public string ExtractFilePath(string fileName)
		{
				// Find the last position of the path separator
				int SeparatorPos =LastPathSeparator(fileName);
				// If found the last one, and it is not at the beginning
				if (SeparatorPos != -1 && SeparatorPos != 0)
				{
						// Return a substring
						return fileName.Substring(0, SeparatorPos + 1);
				}
				else
				{
						// Otherwise, returns empty string
						return System.String.Empty;
				}
		}
		
		/// <summary>
		/// Returns the text after the last separator. A name with no separator gives "", not the
		/// whole name. Example: "\a\b.txt" gives "b.txt".
		/// </summary>
		public string ExtractFileName(string fileName)
		{
				// Find the last position of the path separator
				int SeparatorPos =LastPathSeparator(fileName);
				// If found the last one
				if (SeparatorPos != -1)
				{
						// Return a substring
						return fileName.Substring(SeparatorPos + 1, fileName.Length - SeparatorPos - 1);
				}
				else
				{
						// Otherwise, returns empty string
						return System.String.Empty;
				}
		}

		public bool Active 
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return m_Active;
			}
		}

		public virtual bool FixedSize 
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				CheckClosed();
				return m_FixedSize;
			}
		}

		public virtual bool CaseSensitive 
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return m_CaseSensitive;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				CheckClosed();
				m_CaseSensitive = value;
			}
		}
		
		/// <summary>
		/// The value is applied to the native storage immediately if one is open. It is recorded
		/// only after the native call succeeds.
		/// </summary>
		public virtual uint AutoCompact
		{
			set
			{
				CheckClosed();
				if(m_Active)
				{
					Module.CheckError(Module.StorageSetAutoCompact(m_Storage, value));
				}
				m_AutoCompact= value;	
			}
		}
		
		public SolFSCompression Compression 
		{
			get
			{
				return m_Compression;
			}
			set
			{
				CheckClosed();
				m_Compression = value;
			}
		}
		
		public int CompressionLevel
		{
			get
			{
				return (int) m_CompressionLevel;
			}
			set
			{
				CheckClosed();
				m_CompressionLevel = (uint)value;
			}
		}
		
		public SolFSEncryption FilesEncryption 
		{
			get
			{
				return m_FilesEncryption;
			}
			set
			{
				CheckClosed();
				m_FilesEncryption = value;
			}
		}
		
		public SolFSEncryption StorageEncryption 
		{
			get
			{
				return m_StorageEncryption;
			}
			// Storage-level settings such as this can change only while no storage is open.
			set
			{
				CheckClosed();
				CheckNotActive();
				m_StorageEncryption = value;
			}
		}
		
		public string FileName 
		{
			get
			{
				return m_FileName;
			}
			set
			{
				CheckClosed();
				CheckNotActive();
				if (value != null)
				{
					m_FileName = (string) value.Clone();
				}
				else
				{
					m_FileName = System.String.Empty;
				}
			}
		}
		
		public string Logo 
		{
			get
			{
				return m_Logo;
			}
			set
			{
				CheckClosed();
				CheckNotActive();
				if (value != null)
				{
					m_Logo = (string) value.Clone();
				}
				else
				{
					m_Logo = System.String.Empty;
				}
			}
		}
		
		public int PageSize 
		{
			get
			{
				return (int) m_PageSize;
			}
			set
			{
				CheckClosed();
				CheckNotActive();
				m_PageSize = (uint) value;
			}
		}
		
		public string FilesPassword 
		{
			get
			{
				return m_FilesPassword;
			}
			// Unlike StoragePassword, this can be changed while the storage is open.
			set
			{
				CheckClosed();
				if (value != null)
				{
					m_FilesPassword = (string) value.Clone();
				}
				else
				{
					m_FilesPassword = System.String.Empty;
				}
			}
		}
		
		public string StoragePassword 
		{
			get
			{
				return m_StoragePassword;
			}
			set
			{
				CheckClosed();
				CheckNotActive();
				if (value != null)
				{
					m_StoragePassword = (string) value.Clone();
				}
				else
				{
					m_StoragePassword = System.String.Empty;
				}
			}
		}


		public ushort PathSeparator 
		{
			get
			{
				return m_PathSeparator;
			}
			set
			{
				CheckClosed();
				CheckNotActive();
				m_PathSeparator = value;
			}
		}

		public virtual bool ReadOnly 
		{
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				CheckClosed();
				CheckNotActive();
				m_ReadOnly = value;
			}
		}
		
		public bool UseAccessTime
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return m_UseAccessTime;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				CheckClosed();
				CheckNotActive();
				m_UseAccessTime = value;
			}
		}
		
		public bool UseTransactions 
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return m_UseTransactions;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				CheckClosed();
				CheckNotActive();
				m_UseTransactions = value;
			}
		}
		
		/// <summary>
		/// Each callback setter below throws while a storage is open, so the callback set stays
		/// fixed for the life of an open storage.
		/// </summary>
		public SolFSCreateFileEvent OnFileCreate
		{
			get
			{
				return FOnCreateFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnCreateFile = value;
			}
		}
		
		public SolFSOpenFileEvent OnFileOpen
		{
			get
			{
				return FOnOpenFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnOpenFile = value;
			}
		}
		
		public SolFSCloseFileEvent OnFileClose
		{
			get
			{
				return FOnCloseFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnCloseFile = value;
			}
		}
		
		/// <summary>
		/// This property has only a getter; the setter is on OnFiileFlush.
		/// </summary>
		public SolFSFlushFileEvent OnFileFlush
		{
			get
			{
				return FOnFlushFile;
			}
			
		}
		
		public SolFSDeleteFileEvent OnFileDelete
		{
			get
			{
				return FOnDeleteFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnDeleteFile = value;
			}
		}
		
		public SolFSGetFileSizeEvent OnFileGetSize
		{
			get
			{
				return FOnGetFileSize;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnGetFileSize = value;
			}
		}
		
		public SolFSSetFileSizeEvent OnFileSetSize
		{
			get
			{
				return FOnSetFileSize;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnSetFileSize = value;
			}
		}
		
		public SolFSSeekFileEvent OnFileSeek
		{
			get
			{
				return FOnSeekFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnSeekFile = value;
			}
		}
		
		public SolFSReadFileEvent OnFileRead
		{
			get
			{
				return FOnReadFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnReadFile = value;
			}
		}
		
		public SolFSWriteFileEvent OnFileWrite
		{
			get
			{
				return FOnWriteFile;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnWriteFile = value;
			}
		}
		
		public SolFSFlushFileEvent OnFiileFlush
		{
		  set
		  {
		    // Make sure that the component is not already opened
		    CheckNotActive();
		    FOnFlushFile = value;
		  }
		}
		
		public SolFSCalculateHashEvent OnHashCalculate
		{
			get
			{
				return FOnCalculateHash;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				this.FOnCalculateHash = value;
			}
		}
		
		public SolFSValidateHashEvent OnHashValidate
		{
			get
			{
				return FOnValidateHash;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnValidateHash = value;
			}
		}
			
		public SolFSCryptDataEvent OnDataEncrypt
		{
			get
			{
				return FOnEncryptData;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnEncryptData = value;
			}
		}
		
		public SolFSCryptDataEvent OnDataDecrypt
		{
			get
			{
				return FOnDecryptData;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnDecryptData = value;
			}
		}
		
		public SolFSCompressDataEvent OnDataCompress
		{
			get
			{
				return FOnCompressData;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
				FOnCompressData = value;
			}
		}
		
		public SolFSDecompressDataEvent OnDataDecompress
		{
			get
			{
				return FOnDecompressData;
			}
	
			set
			{
				// Make sure that the component is not already opened
				CheckNotActive();
	 			FOnDecompressData = value;
			}
		}
		
		/// <summary>
		/// OnProgress alone among the callbacks can be changed while a storage is open.
		/// </summary>
		public SolFSProgressEvent OnProgress
		{
			get
			{
				return FOnProgress;
			}
	
			set
			{
				FOnProgress = value;
			}
		}

		/// <summary>
		/// Returns the native storage handle, which is 0 when no storage is open.
		/// </summary>
		public int getHandle()
		{
			return m_Storage;
		}

		static SolFSStorage()
		{
			Storages = new System.Collections.Hashtable();
			StorageCurHash = 1;
		}
	}
}
