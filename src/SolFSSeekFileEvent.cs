namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the SeekFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSSeekFileEvent(SolFSStorage Sender, int File, long Offset, ushort Origin, ref int Result);
}
