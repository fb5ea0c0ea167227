namespace SolFS {
	/// <summary>
	/// Represents the method that will handle the FlushFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSFlushFileEvent(SolFSStorage Sender, int File, ref int Result);
}
