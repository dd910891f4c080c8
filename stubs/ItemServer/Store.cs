// Stand-in item server (not the real server): its SQLite store, a table for each item type and
// a TEXT column for each property, added when an item first brings it.
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;

namespace ItemServer
{
	public class Store
	{
		private readonly SqliteConnection db;

		public Store(string path)
		{
			db = new SqliteConnection("Data Source=" + path);
			db.Open();
			Execute("CREATE TABLE IF NOT EXISTS _ids (id TEXT PRIMARY KEY, type TEXT)");
			Execute("CREATE TABLE IF NOT EXISTS _sequences (name TEXT PRIMARY KEY, value INTEGER)");
			Execute("CREATE TABLE IF NOT EXISTS _files (id TEXT PRIMARY KEY, bytes BLOB)");
			Execute("CREATE TABLE IF NOT EXISTS _i18n (id TEXT, name TEXT, lang TEXT, value TEXT, PRIMARY KEY (id, name, lang))");
		}

		public static string Quote(string name)
		{
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}

		public SqliteCommand Command(string sql, IList<object> args)
		{
			SqliteCommand cmd = db.CreateCommand();
			cmd.CommandText = sql;
			for (int i = 0; args != null && i < args.Count; i++)
				cmd.Parameters.Add(new SqliteParameter("@p" + i, args[i] ?? DBNull.Value));
			return cmd;
		}

		public int Execute(string sql, params object[] args)
		{
			using (SqliteCommand cmd = Command(sql, args))
				return cmd.ExecuteNonQuery();
		}

		public object Scalar(string sql, params object[] args)
		{
			using (SqliteCommand cmd = Command(sql, args))
			{
				object o = cmd.ExecuteScalar();
				return o is DBNull ? null : o;
			}
		}

		/// <summary>The item types: every table but the store's own.</summary>
		public List<string> Types()
		{
			List<string> types = new List<string>();
			foreach (Dictionary<string, string> row in Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE '\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%'", null))
				types.Add(row["name"]);
			return types;
		}

		/// <summary>The columns of a type's table; none when the type has no table yet.</summary>
		public List<string> Columns(string type)
		{
			List<string> columns = new List<string>();
			foreach (Dictionary<string, string> row in Query("PRAGMA table_info(" + Quote(type) + ")", null))
				columns.Add(row["name"]);
			return columns;
		}

		private void EnsureColumns(string type, IEnumerable<string> names)
		{
			Execute("CREATE TABLE IF NOT EXISTS " + Quote(type) + " (id TEXT PRIMARY KEY)");
			List<string> columns = Columns(type);
			foreach (string name in names)
			{
				if (columns.Contains(name)) continue;
				Execute("ALTER TABLE " + Quote(type) + " ADD COLUMN " + Quote(name) + " TEXT");
				columns.Add(name);
			}
		}

		public void Insert(string type, string id, Dictionary<string, string> props)
		{
			EnsureColumns(type, props.Keys);
			List<object> args = new List<object> { id };
			string names = "id", marks = "@p0";
			foreach (KeyValuePair<string, string> p in props)
			{
				names += ", " + Quote(p.Key);
				marks += ", @p" + args.Count;
				args.Add(p.Value);
			}
			using (SqliteCommand cmd = Command("INSERT INTO " + Quote(type) + " (" + names + ") VALUES (" + marks + ")", args))
				cmd.ExecuteNonQuery();
			Execute("INSERT OR REPLACE INTO _ids (id, type) VALUES (@p0, @p1)", id, type);
		}

		public void Update(string type, string id, Dictionary<string, string> props)
		{
			if (props.Count == 0) return;
			EnsureColumns(type, props.Keys);
			List<object> args = new List<object> { id };
			string sets = "";
			foreach (KeyValuePair<string, string> p in props)
			{
				sets += (sets.Length > 0 ? ", " : "") + Quote(p.Key) + " = @p" + args.Count;
				args.Add(p.Value);
			}
			using (SqliteCommand cmd = Command("UPDATE " + Quote(type) + " SET " + sets + " WHERE id = @p0", args))
				cmd.ExecuteNonQuery();
		}

		public void Delete(string type, string id)
		{
			Execute("DELETE FROM " + Quote(type) + " WHERE id = @p0", id);
			Execute("DELETE FROM _ids WHERE id = @p0", id);
			Execute("DELETE FROM _i18n WHERE id = @p0", id);
		}

		public string TypeOf(string id)
		{
			return (string)Scalar("SELECT type FROM _ids WHERE id = @p0", id);
		}

		public Dictionary<string, string> Row(string type, string id)
		{
			if (Columns(type).Count == 0) return null;
			List<Dictionary<string, string>> rows = Query("SELECT * FROM " + Quote(type) + " WHERE id = @p0", new object[] { id });
			return rows.Count > 0 ? rows[0] : null;
		}

		/// <summary>Runs a query; each row a column-to-text map, NULL columns left out.</summary>
		public List<Dictionary<string, string>> Query(string sql, IList<object> args)
		{
			List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
			using (SqliteCommand cmd = Command(sql, args))
			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					Dictionary<string, string> row = new Dictionary<string, string>();
					for (int i = 0; i < reader.FieldCount; i++)
						if (!reader.IsDBNull(i)) row[reader.GetName(i)] = Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
					rows.Add(row);
				}
			}
			return rows;
		}

		/// <summary>Keeps an item's property value in a language; a null value is kept as NULL.</summary>
		public void SaveTranslation(string id, string name, string lang, string value)
		{
			Execute("INSERT OR REPLACE INTO _i18n (id, name, lang, value) VALUES (@p0, @p1, @p2, @p3)", id, name, lang, value);
		}

		/// <summary>An item's property values in a language, NULL ones left out: name, lang and value.</summary>
		public List<Dictionary<string, string>> Translations(string id)
		{
			return Query("SELECT name, lang, value FROM _i18n WHERE id = @p0 AND value IS NOT NULL", new object[] { id });
		}

		public long NextSequence(string name)
		{
			Execute("INSERT OR IGNORE INTO _sequences (name, value) VALUES (@p0, 0)", name);
			Execute("UPDATE _sequences SET value = value + 1 WHERE name = @p0", name);
			return (long)Scalar("SELECT value FROM _sequences WHERE name = @p0", name);
		}

		public void SaveFile(string id, byte[] bytes)
		{
			Execute("INSERT OR REPLACE INTO _files (id, bytes) VALUES (@p0, @p1)", id, bytes);
		}

		public byte[] LoadFile(string id)
		{
			return (byte[])Scalar("SELECT bytes FROM _files WHERE id = @p0", id);
		}
	}
}
