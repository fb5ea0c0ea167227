namespace SolFS
{
	/// <summary>
	/// Represents the method that will handle the ProgressEvent event of a <see cref="SolFS.SolFSStorage">SolFSStorage</see> object.
	/// </summary>
	public delegate void SolFSProgressEvent(SolFSStorage Sender, uint Operation, uint Progress, uint Total, sbyte CanStop, ref bool Stop);
}
