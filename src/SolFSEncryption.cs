namespace SolFS
{
	/// <summary>Specifies encryption method.</summary>
	public enum SolFSEncryption
	{
		/// <summary>Unknown encryption type.</summary>
		ecUnknown = -1,
		/// <summary>AES256 with HMAC256.</summary>
		ecAES256_HMAC256 = 3,
		/// <summary>Custom defined encryption type.</summary>
		ecCustom256 = 2,
		/// <summary>AES256 with Hash (encrypted hash)</summary>
		ecAES256_SHA256 = 1,
		/// <summary>No pages encryption.</summary>
		ecNoEncryption = 0
	}

}
