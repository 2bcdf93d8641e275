using System;
using System.Security.Permissions;

namespace Mirotix.Shared.Report.Version1.Xmp
{
	/// <summary>
	/// An exception generated when writing to or reading from an XMP stream failed.
	/// </summary>
	public class XmpException : Exception
	{
		/// <summary>
		/// Null when the failure has no numeric code.
		/// </summary>
		public int? ErrorCode;

		/// <summary>
		/// Initialises a new instance of the <see cref="Mirotix.Shared.Report.Version1.Xmp.XmpException"/> class.
		/// </summary>
		public XmpException()
			: base()
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="Mirotix.Shared.Report.Version1.Xmp.XmpException"/> class.
		/// </summary>
		public XmpException(int? errorCode, string message)
			: base(message)
		{
			ErrorCode = errorCode;
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="Mirotix.Shared.Report.Version1.Xmp.XmpException"/> class.
		/// </summary>
		public XmpException(int? errorCode, string message, Exception innerException)
			: base(message, innerException)
		{
			ErrorCode = errorCode;
		}
	}
}
