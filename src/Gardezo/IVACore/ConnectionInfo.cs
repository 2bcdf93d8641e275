using System;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.IVACore
{
	/// <summary>
	/// The <typeparamref name="ConnectionInfo"/> class is used to represent
	/// relevant connection information for a connection type.
	/// </summary>
	public class ConnectionInfo
	{
		/// <summary>
		/// Provides access to the connection type that this
		/// <typeparamref name="ConnectionInfo"/> represents.
		/// </summary>
		public ConnectionType Type { get; private set; }

		/// <summary>
		/// Provides access to the connection string that this
		/// <typeparamref name="ConnectionInfo"/> represents for a
		/// specific connection type.
		/// </summary>
		public string ConnectionString { get; private set; }

		/// <summary>
		/// Provides access to the last connection timestamp
		/// that this <typeparamref name="ConnectionInfo"/>
		/// represents for a specific connection type.
		/// </summary>
		public DateTime? LastConnection { get; set; }

		/// <summary>
		/// Creates a <typeparamref name="ConnectionInfo"/> from the
		/// specified connection type and connection string.
		/// </summary>
		/// <param name="type">The type of connection.</param>
		/// <param name="connectionString">The connection string for the connection.</param>
		public ConnectionInfo(ConnectionType type, string connectionString)
		{
			Type = type;
			ConnectionString = connectionString;
		}
	}
}
