namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the ReadFile event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSReadFileEvent(SolFSStorage Sender, int File, byte[] Buffer, uint Count, ref int Result);
}
