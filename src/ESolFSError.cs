using System;

namespace SolFS
{

	/// <summary>
	/// Simple implementation of an exception with an ErrorCode property
	/// </summary>
	public class ESolFSError : System.Exception
	{
		/// <summary>
		/// Holds -1 when the exception was raised without a native error code.
		/// </summary>
		protected int FErrorCode;

		public ESolFSError(string Message, int ErrorCode) : base(Message)
		{
			FErrorCode = ErrorCode;
		}

		public ESolFSError(string Message) : base(Message)

		{
			FErrorCode = -1;
		}

		public int ErrorCode
		{
			get
			{
				return FErrorCode;
			}
		}
	}
}
