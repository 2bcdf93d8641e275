/*
 * Stores JSON objects in one SQLite table, one row per string id. A read-only store skips creating
 * the table, and its Put, Remove and Clear return without effect, while Get and TryGet still read.
 * Each SQL statement is prepared on first use and then reused under a lock on the connection.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SQLite;
using Mirotix.Platform;
using PreserveAttribute = Mirotix.Platform.PreserveAttribute;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace IVAApp.Data
{
	public class Store : IDisposable
	{
		private readonly bool m_readOnly;
		private readonly SQLiteConnection m_connection;
		private readonly JsonSerializerSettings m_jsonSettings;

		private bool m_disposed;

		private SQLiteCommand m_putCommand;
		private SQLiteCommand m_getCommand;
		private SQLiteCommand m_removeCommand;
		private SQLiteCommand m_clearCommand;

		public Store(string fileName, bool readOnly)
		{
			FileName = fileName;
			m_readOnly = readOnly;
			m_connection = new SQLiteConnection(fileName, true);

			// Read-only mode creates neither the table nor the serializer settings, which stay
			// null; this causes no error only because every write returns early.
			if (!m_readOnly)
			{
				m_connection.CreateCommand("CREATE TABLE IF NOT EXISTS documents(id TEXT PRIMARY KEY NOT NULL, json TEXT NOT NULL);").ExecuteNonQuery();
				m_jsonSettings = new JsonSerializerSettings();
				m_jsonSettings.Converters.Add(new StringEnumConverter { AllowIntegerValues = false });
			}
		}

		~Store()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer passes false, so the connection is closed only through Dispose, and the
		/// flag turns repeated calls into no-ops.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (m_disposed)
				return;

			if (disposing)
				m_connection.Dispose();

			m_disposed = true;
		}

		public string FileName { get; private set; }

		public void Put(string id, JObject json)
		{
			if (m_readOnly)
				return;

			lock (m_connection)
			{
				// The cached command is rebound on every call, so the lock also stops concurrent
				// callers from overwriting each other's parameters.
				if (m_putCommand == null)
					m_putCommand = m_connection.CreateCommand("INSERT OR REPLACE INTO documents(id, json) VALUES(@id, @json);");

				// Storing an id that already exists replaces the earlier row rather than failing.
				m_putCommand.Bind("@id", id);
				m_putCommand.Bind("@json", JsonConvert.SerializeObject(json, m_jsonSettings));
				m_putCommand.ExecuteNonQuery();
			}
		}

		public JObject Get(string id)
		{
			JObject json;
			if (TryGet(id, out json))
				return json;

			throw new KeyNotFoundException(id);
		}

		public bool TryGet(string id, out JObject json)
		{
			lock (m_connection)
			{
				if (m_getCommand == null)
					m_getCommand = m_connection.CreateCommand("SELECT * FROM documents WHERE id = @id;");

				m_getCommand.Bind("@id", id);
				// Because id is the primary key, at most one row matches, and the first one is
				// returned at once. A stored value that is not a JSON object makes the cast throw.
				foreach (var row in m_getCommand.ExecuteQuery<Document>())
				{
					json = (JObject) JToken.Parse(row.Json);
					return true;
				}

				json = null;
				return false;
			}
		}

		public void Remove(string id)
		{
			if (m_readOnly)
				return;

			lock (m_connection)
			{
				if (m_removeCommand == null)
					m_removeCommand = m_connection.CreateCommand("DELETE FROM documents WHERE id = @id;");

				m_removeCommand.Bind("@id", id);
				m_removeCommand.ExecuteNonQuery();
			}
		}

		public void Clear()
		{
			if (m_readOnly)
				return;

			lock (m_connection)
			{
				if (m_clearCommand == null)
					m_clearCommand = m_connection.CreateCommand("DELETE FROM documents;");

				m_clearCommand.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Rows from ExecuteQuery are mapped into this shape, and its attributes bind it to the
		/// documents table and its two columns.
		/// </summary>
		[Preserve(AllMembers = true)]
		[TableAttribute("documents")]
		class Document
		{
			public Document()
			{
			}

			[ColumnAttribute("id")]
			public string Id { get; set; }

			[ColumnAttribute("json")]
			public string Json { get; set; }
		}
	}
}
