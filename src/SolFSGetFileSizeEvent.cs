namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the GetFileSize event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSGetFileSizeEvent(SolFSStorage Sender, int File, ref ulong Size, ref int Result);
}
