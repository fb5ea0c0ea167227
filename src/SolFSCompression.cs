namespace SolFS
{
	/// <summary> Specifies compression method.</summary>
	public enum SolFSCompression
	{
		/// <summary>Unknown compression.</summary>
		crUnknown = -1,
		/// <summary>ZLib compression.</summary>
		crZLib = 3,
		/// <summary>Custom/user defined compression method.</summary>
		crCustom = 2,
		/// <summary>Default compression (ZLib (or other) compression with default level).</summary>
		crDefault = 1,
		/// <summary>No compression.</summary>
		crNoCompression = 0
	}

}
