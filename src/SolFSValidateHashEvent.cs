namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the ValidateHash event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSValidateHashEvent(SolFSStorage Sender, byte[] Input, byte[] Hash, ref bool Valid, ref int Result);
}
