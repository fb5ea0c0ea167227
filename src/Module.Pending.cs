// Engine functions that are declared with their final signatures but not written yet:
// each returns -24 until the issue that fills it lands.
internal partial class Module
{
    unsafe public static StorageStruct *TStorageCreate() { return null; }
    unsafe public static void TStorageDestroy( StorageStruct *storage ) { }
    unsafe public static int TStorageCreateNew( StorageStruct *storage, ushort *fileName, ushort *logName, sbyte useCallbacks, sbyte overwrite, uint pageSize, ushort *logo ) { return -24; }
    unsafe public static int TStorageOpen( StorageStruct *storage, ushort *fileName, ushort *logName, sbyte useCallbacks, sbyte readOnly, uint userData ) { return -24; }
    unsafe public static int TStorageIsValidStorage( StorageStruct *storage, ushort *fileName, sbyte useCallbacks, uint userData ) { return -24; }
    unsafe public static int TStorageClose( StorageStruct *storage ) { return -24; }
    unsafe public static int TStoragePageDataLoaded( StorageStruct *storage ) { return -24; }
    unsafe public static int TStorageStartTransaction( StorageStruct *storage, TransactionStruct **transaction, uint kind ) { return -24; }
    unsafe public static int TTransactionAddObject( TransactionStruct *transaction, StorageObjectStruct *storageObject ) { return -24; }
    unsafe public static int TStorageCommitTransaction( StorageStruct *storage, TransactionStruct *transaction ) { return -24; }
    unsafe public static void TStorageRollbackTransaction( StorageStruct *storage, TransactionStruct *transaction ) { }
    unsafe public static int StorageCreateCB( ushort *fileName, sbyte overwrite, uint pageSize, ushort *info, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime, uint userData ) { return -24; }
    unsafe public static int StorageOpenCB( ushort *fileName, int *storageHandle, ushort separator, sbyte useTransactions, sbyte useAccessTime, sbyte readOnly, uint userData ) { return -24; }
    unsafe public static int StorageSetRegistrationKey( sbyte *key ) { return -24; }
    unsafe public static int TStorageDeleteObject( StorageStruct *storage, ushort *fileName ) { return -24; }
    unsafe public static int TStorageInternalGetFileTimes( StorageStruct *storage, ushort *fileName, double *creation, double *modification, double *lastAccess, uint which ) { return -24; }
    unsafe public static int TStorageInternalSetFileTimes( StorageStruct *storage, ushort *fileName, double creation, double modification, double lastAccess, uint which ) { return -24; }
    unsafe public static int TStorageFileExists( StorageStruct *storage, ushort *fileName, sbyte *exists ) { return -24; }
    unsafe public static int TStorageCreateDirectory( StorageStruct *storage, ushort *directoryName ) { return -24; }
    unsafe public static int StorageForceCreateDirectories( int storage, ushort *path ) { return -24; }
    unsafe public static int TStorageGetFileAttributes( StorageStruct *storage, ushort *fileName, uint *attributes ) { return -24; }
    unsafe public static int TStorageSetFileAttributes( StorageStruct *storage, ushort *fileName, uint attributes ) { return -24; }
    unsafe public static int TStorageLink( StorageStruct *storage, ushort *linkName, ushort *destinationName ) { return -24; }
    unsafe public static int TStorageGetLinkDestination( StorageStruct *storage, ushort *linkName, ushort **destinationName ) { return -24; }
    unsafe public static int TStorageGetFileTag( StorageStruct *storage, ushort *fileName, ushort tagId, void *tagData, uint *tagDataLength ) { return -24; }
    unsafe public static int TStorageSetFileTag( StorageStruct *storage, ushort *fileName, ushort tagId, void *tagData, uint tagDataLength ) { return -24; }
    unsafe public static int TStorageDeleteFileTag( StorageStruct *storage, ushort *fileName, ushort tagId ) { return -24; }
    unsafe public static int TStorageMoveFile( StorageStruct *storage, ushort *oldFileName, ushort *newFileName, sbyte flags ) { return -24; }
    unsafe public static int TStorageFindFirst( StorageStruct *storage, StorageSearchStruct *search, ushort *mask, uint attributes, uint flags, uint reserved ) { return -24; }
    unsafe public static int TStorageEnumeratorGetNext( StorageEnumeratorStruct *enumerator, StorageSearchStruct *search ) { return -24; }
    unsafe public static void TStorageEnumeratorDestroy( StorageEnumeratorStruct *enumerator ) { }
    unsafe public static int TStorageCreateFile( StorageStruct *storage, ushort *fileName, sbyte open, sbyte create, sbyte read, sbyte write, sbyte shareDenyRead, sbyte shareDenyWrite, uint kind, uint encryption, ushort *password, uint passwordLength, uint compression, uint compressionLevel, uint pagesPerCluster, StorageFileHandlerStruct **handler, uint flags ) { return -24; }
    unsafe public static int TStorageFileHandlerRead( StorageFileHandlerStruct *handler, void *buffer, int count, uint *read ) { return -24; }
    unsafe public static int TStorageFileHandlerWrite( StorageFileHandlerStruct *handler, void *buffer, int count, uint *written ) { return -24; }
    unsafe public static int TStorageFileHandlerSeek( StorageFileHandlerStruct *handler, long offset, ushort origin, ulong *position ) { return -24; }
    unsafe public static int TStorageFileHandlerFlush( StorageFileHandlerStruct *handler ) { return -24; }
    unsafe public static int TStorageFileHandlerClose( StorageFileHandlerStruct *handler, sbyte flush ) { return -24; }
    unsafe public static void TStorageFileHandlerDestroy( StorageFileHandlerStruct *handler ) { }
    unsafe public static int TStorageObjectInternalSetDataSize( StorageObjectStruct *storageObject, ulong size, int flags, TransactionStruct *transaction ) { return -24; }
    unsafe public static int TStorageOpenRootData( StorageStruct *storage, StorageFileHandlerStruct **handler, uint flags ) { return -24; }
    unsafe public static int StorageSetFileSizeLong( int file, ulong size ) { return -24; }
    unsafe public static int TStorageGetFileEncryption( StorageStruct *storage, ushort *fileName, uint *encryption ) { return -24; }
    unsafe public static int TStorageSetFileEncryption( StorageStruct *storage, ushort *fileName, uint encryption, ushort *oldPassword, uint oldPasswordLength, ushort *newPassword, uint newPasswordLength ) { return -24; }
    unsafe public static int TStorageCheckFilePassword( StorageStruct *storage, ushort *fileName, uint encryption, sbyte option, ushort *password, uint passwordLength, sbyte *valid ) { return -24; }
    unsafe public static int TStorageGetFileCompression( StorageStruct *storage, ushort *fileName, uint *compression, uint *compressionLevel, uint *pagesPerCluster ) { return -24; }
    unsafe public static int TStorageSetFileCompression( StorageStruct *storage, ushort *fileName, uint compression, uint compressionLevel, ushort pagesPerCluster, ushort *password, uint passwordLength ) { return -24; }
    unsafe public static int TDataClusterSave( DataClusterStruct *cluster ) { return -24; }
    unsafe public static void TDataClusterDestroy( DataClusterStruct *cluster ) { }
    unsafe public static int TStorageGetSizes( StorageStruct *storage, sbyte *fixedSize, ulong *totalSize, ulong *freeSize ) { return -24; }
    unsafe public static int TStorageCompact( StorageStruct *storage, sbyte *compacted ) { return -24; }
    unsafe public static int StorageFormatFixedSize( ushort *fileName, ulong fileSize, uint pageSize, ushort *logo, uint flags, uint userData, sbyte useCallbacks ) { return -24; }
    unsafe public static int StorageCheckAndRepair( ushort *fileName, uint pageSize, ushort *password, uint passwordLength, uint flags, uint userData ) { return -24; }
    unsafe public static int StorageSetCustomHandlers( int storage, uint userData, uint flags ) { return -24; }
}
