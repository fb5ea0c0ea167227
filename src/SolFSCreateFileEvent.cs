namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the CreateFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSCreateFileEvent(SolFSStorage Sender, string FileName, ref uint FileHandle, bool Overwrite, bool IsJournalFile, ref int Result);
}
