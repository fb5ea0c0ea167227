namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the DeleteFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSDeleteFileEvent(SolFSStorage Sender, string FileName, ref int Result);
}
