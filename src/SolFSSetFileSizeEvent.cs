namespace SolFS {
	/// <summary>
	/// Represents the method that will handle the SetFileSize event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSSetFileSizeEvent(SolFSStorage Sender, int File, ulong NewSize, ref int Result);
}
