namespace SolFS {
	/// <summary>
	/// Represents the method that will handle the CryptData event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSCryptDataEvent(SolFSStorage Sender, byte[] Input, byte[] Output, uint ObjectID, uint PageIndex, ref int Result);
}
