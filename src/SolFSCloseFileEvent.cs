namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the CloseFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSCloseFileEvent(SolFSStorage Sender, ref uint FileHandle, ref int Result);
}
