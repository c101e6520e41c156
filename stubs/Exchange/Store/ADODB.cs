// Replaces ADO (ADODB) as ExOLEDB serves it: connections, records, fields, recordsets of the SCOPE queries and
// streams, working on the folder tree of Store.cs. Only the members 005 and 007 call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ADODB
{
	public enum ConnectModeEnum { adModeRead = 1, adModeReadWrite = 3 }
	public enum RecordCreateOptionsEnum { adFailIfNotExists = -1, adCreateCollection = 0x2000, adOpenIfExists = 0x2000000 }
	public enum RecordOpenOptionsEnum { adOpenRecordUnspecified = -1 }
	public enum StreamOpenOptionsEnum { adOpenStreamFromRecord = 4 }
	public enum MoveRecordOptionsEnum { adMoveOverWrite = 1 }
	public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

	/// <summary>
	/// Inside BeginTrans/CommitTrans the field updates of records opened on this connection wait for the commit;
	/// RollbackTrans drops them. Open fails for a URL the store lacks; OpenCount is the number open now.
	/// </summary>
	public class Connection
	{
		public string Provider;
		public static int OpenCount;
		private int state = (int)ObjectStateEnum.adStateClosed;
		private List<Action> pending;

		public int State
		{
			get { return state; }
		}

		public void Open(string ConnectionString, string UserID, string Password, int Options)
		{
			if (!Store.Exists(Store.Resolve(ConnectionString)))
				throw new COMException("URL does not exist: " + ConnectionString, Store.UrlDoesNotExist);
			if (state == (int)ObjectStateEnum.adStateClosed)
				System.Threading.Interlocked.Increment(ref OpenCount);
			state = (int)ObjectStateEnum.adStateOpen;
		}

		public void Close()
		{
			if (state == (int)ObjectStateEnum.adStateOpen)
				System.Threading.Interlocked.Decrement(ref OpenCount);
			state = (int)ObjectStateEnum.adStateClosed;
			pending = null;
		}

		public int BeginTrans()
		{
			pending = new List<Action>();
			return 1;
		}

		public void CommitTrans()
		{
			List<Action> work = pending;
			pending = null;
			foreach (Action action in work)
				action();
		}

		public void RollbackTrans()
		{
			pending = null;
		}

		internal void Run(Action action)
		{
			if (pending != null)
				pending.Add(action);
			else
				action();
		}

		/// <summary>
		/// Answers SELECT "DAV:href", "DAV:displayname" FROM SCOPE('SHALLOW TRAVERSAL OF "url"') WHERE
		/// "DAV:isfolder"=True|False with the folder's direct subfolders or items.
		/// </summary>
		public Recordset Execute(string CommandText, out object RecordsAffected, int Options)
		{
			Match query = Regex.Match(CommandText, "SCOPE\\('SHALLOW TRAVERSAL OF \"(.*)\"'\\).*\"DAV:isfolder\"=(True|False)", RegexOptions.IgnoreCase);
			if (!query.Success)
				throw new COMException("Unsupported command: " + CommandText);
			string folder = Store.Resolve(query.Groups[1].Value.Replace("''", "'"));
			IEnumerable<string> entries = query.Groups[2].Value.ToLower() == "true" ? Directory.GetDirectories(folder) : Directory.GetFiles(folder).Where(f => !f.EndsWith(".props"));
			RecordsAffected = -1;
			return new Recordset(entries.Select(e => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "DAV:href", Store.ToUrl(e) }, { "DAV:displayname", Path.GetFileName(e) } }).ToList());
		}
	}

	public class ConnectionClass : Connection { }

	public class Recordset
	{
		private List<Dictionary<string, object>> rows;
		private int position;

		internal Recordset(List<Dictionary<string, object>> rows)
		{
			this.rows = rows;
		}

		public bool EOF
		{
			get { return position >= rows.Count; }
		}

		public Fields Fields
		{
			get { return new Fields(rows[position], new Dictionary<string, string>(), null); }
		}

		public void MoveNext()
		{
			position++;
		}

		public void Close() { }
	}

	/// <summary>
	/// A field the item lacks reads as a null Value; setting a Value adds it, and Update stores the set ones.
	/// </summary>
	public class Fields
	{
		internal Dictionary<string, object> values;
		private Dictionary<string, string> stored;
		private Action<Dictionary<string, string>> save;

		internal Fields(Dictionary<string, object> values, Dictionary<string, string> stored, Action<Dictionary<string, string>> save)
		{
			this.values = values;
			this.stored = stored;
			this.save = save;
		}

		public Field this[string name]
		{
			get { return new Field(this, name); }
		}

		internal void Set(string name, object value)
		{
			values[name] = value;
			stored[name] = Convert.ToString(value);
		}

		public void Update()
		{
			save(new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase));
		}

		public void Delete(string name)
		{
			values.Remove(name);
			stored.Remove(name);
		}
	}

	public class Field
	{
		private Fields fields;
		private string name;

		internal Field(Fields fields, string name)
		{
			this.fields = fields;
			this.name = name;
		}

		public object Value
		{
			get { return fields.values.ContainsKey(name) ? fields.values[name] : null; }
			set { fields.Set(name, value); }
		}
	}

	public class Record
	{
		internal string path;
		private Connection connection;
		private Fields fields;

		public Fields Fields
		{
			get { return fields; }
		}

		/// <summary>
		/// adCreateCollection makes the folder; otherwise a missing URL throws adErrURLDoesNotExist.
		/// </summary>
		public void Open(object Source, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			path = Store.Resolve(Source.ToString());
			connection = ActiveConnection as Connection;
			if (CreateOptions != RecordCreateOptionsEnum.adFailIfNotExists && (CreateOptions & RecordCreateOptionsEnum.adCreateCollection) != 0)
				Directory.CreateDirectory(path);
			if (!Store.Exists(path))
				throw new COMException("URL does not exist: " + Source, Store.UrlDoesNotExist);
			Dictionary<string, string> stored = Store.LoadProps(path);
			string savePath = path;
			fields = new Fields(Store.ReadFields(path, stored), stored, props => Run(() => Store.SaveProps(savePath, props)));
		}

		private void Run(Action action)
		{
			if (connection != null)
				connection.Run(action);
			else
				action();
		}

		/// <summary>
		/// Source "" is this record's item. A destination in a missing folder throws adErrURLDoesNotExist.
		/// </summary>
		public string MoveRecord(string Source, string Destination, string UserName, string Password, MoveRecordOptionsEnum Options, bool Async)
		{
			string to = Store.Resolve(Destination);
			Store.Move(Source == "" ? path : Store.Resolve(Source), to, (Options & MoveRecordOptionsEnum.adMoveOverWrite) != 0);
			if (Source == "")
				path = to;
			return Destination;
		}

		public void DeleteRecord(string Source, bool Async)
		{
			Store.Delete(Source == "" ? path : Store.Resolve(Source));
		}

		public void Close() { }
	}

	public class RecordClass : Record { }

	public class Stream
	{
		private byte[] data;
		public int Position;
		public string Charset = "unicode";

		public void Open(object Source, ConnectModeEnum Mode, StreamOpenOptionsEnum Options, string UserName, string Password)
		{
			data = File.ReadAllBytes(((Record)Source).path);
		}

		/// <summary>
		/// -1 (adReadAll) reads the rest from Position, decoded with Charset.
		/// </summary>
		public string ReadText(int NumChars)
		{
			string text = Encoding.GetEncoding(Charset).GetString(data, Position, data.Length - Position);
			if (NumChars >= 0 && NumChars < text.Length)
				text = text.Substring(0, NumChars);
			Position += Encoding.GetEncoding(Charset).GetByteCount(text);
			return text;
		}

		public void Close()
		{
			data = null;
		}
	}

	public class StreamClass : Stream { }
}
