namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the OpenFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSOpenFileEvent(SolFSStorage Sender, string FileName, ref uint FileHandle, ref bool ReadOnly, bool IsJournalFile, ref int Result);
}
