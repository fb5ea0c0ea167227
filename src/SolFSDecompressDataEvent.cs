namespace SolFS {
	/// <summary>
	/// Represents the method that will handle the DecompressData event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSDecompressDataEvent(SolFSStorage Sender, byte[] Input, byte[] Output, ref int OutSize, ref int Result);
}
