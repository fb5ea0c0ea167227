namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the CalculateHash event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSCalculateHashEvent(SolFSStorage Sender, byte[] Input, byte[] Output, ref int Result);
}
