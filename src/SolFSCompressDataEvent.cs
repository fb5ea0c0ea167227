namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the CompressData event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSCompressDataEvent(SolFSStorage Sender, byte[] Input, byte[] Output, ref int OutSize, uint CompressionLevel, ref int Result);
}
