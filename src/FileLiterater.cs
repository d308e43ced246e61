/*
 * Wraps one file as either a BinaryReader or a BinaryWriter, so a single routine can both load and
 * save. A type's ReadWrite method calls ReadWrite on each of its fields in order, and IsRead
 * decides whether each call fills the field or writes it out, so the order of fields in that
 * method is the file format. Collections and dictionaries are stored as an Int32 count followed by
 * their items. Each Open method closes any earlier file first.
 */
using System ;
using System.Collections.Generic;
using System.Text;

using System.IO;

namespace SimpleAdventureGameMaker
{
	public class FileLiterater : IDisposable
	{
		#region Public Property
		public Stream Stream { get; private set; }
		public   string Path { get; private set; }
		/// <summary>
		/// True whenever no writer is open, including after Close or a failed open, so a closed
		/// instance counts as reading.
		/// </summary>
		public    bool IsRead { get { return writer == null; } }
		public    long Position { get { return Stream.Position; } set { Stream.Position = value; } }
		public    long Length { get { return Stream.Length; } }
		#endregion
		
		#region Field
		private BinaryReader reader;
		private BinaryWriter writer;
		#endregion
		
		#region IDisposable
		public void Dispose() { Close(); }
		public void Close()
		{
			// Clears every handle, Stream and Path, so the same instance can be opened again.
			if(reader != null) { reader.Close(); reader = null; }
			if(writer != null) { writer.Close(); writer = null; }
			Stream = null;
			Path = null;
		}
		#endregion
		
		#region Method
		/// <summary>
		/// Returns true on failure and false on success; on failure the instance is left closed.
		/// </summary>
		public bool OpenRead(string path)
		{
			Close();
			try { reader = new BinaryReader(File.Open(Path = path, FileMode.Open, FileAccess.Read, FileShare.Read)); }
			catch { Close(); return true; }
			Stream = reader.BaseStream;
			return false;
		}
		public bool OpenWrite(string path)
		{
			Close();
			try { writer = new BinaryWriter(File.Open(Path = path, FileMode.Create, FileAccess.Write, FileShare.Write)); }
			catch { Close(); return true; }
			Stream = writer.BaseStream;
			return false;
		}
		public bool OpenAppend(string path)
		{
			Close();
			// Append starts the stream at the current end of the file, which SAGMCompiler records
			// as the offset where its data begins.
			try { writer = new BinaryWriter(File.Open(Path = path, FileMode.Append, FileAccess.Write, FileShare.Write)); }
			catch { Close(); return true; }
			Stream = writer.BaseStream;
			return false;
		}
		public void Seek(long offset, SeekOrigin origin) { Stream.Seek(offset, origin); }
		public void Write(object data)
		{
			// Dispatch follows the runtime type, and a ReadableWritable writes itself because
			// IsRead is false while a writer is open. Enums are stored by member name, so renaming
			// a member breaks old files but reordering members does not.
			if(data is ReadableWritable) { (data as ReadableWritable).ReadWrite(this); }
			else if(data is StringBuilder) { writer.Write((data as StringBuilder).ToString()); }
			else if(data is Enum         ) { Write(((Enum)data).ToString()); }
			else if(data is bool         ) { writer.Write((bool  )data); }
			else if(data is byte         ) { writer.Write((byte  )data); }
			else if(data is int          ) { writer.Write((int   )data); }
			else if(data is long         ) { writer.Write((long  )data); }
			else if(data is char         ) { writer.Write((char  )data); }
			else if(data is string       ) { writer.Write((string)data); }
			else { Program.Throw(new Exception("BinaryLiterater.Write にて、不明な型\"" + data.GetType() + "\"が参照されました。")); }
		}
		public void WriteBytes(byte[] data) { writer.Write(data); }
		public byte[] ReadBytes(long length) { return reader.ReadBytes((int)length); }
		public void ReadBytes(ref byte[] data) { data = reader.ReadBytes(data.Length); }
		/// <summary>
		/// Dispatch follows the static type T, so the caller must read with the same type that was
		/// written. A ReadableWritable is filled in place and needs an existing instance in data.
		/// For an enum, data.GetType() works because an enum T is a value type, so data is never
		/// null.
		/// </summary>
		public void Read<T>(ref T data)
		{						 if(typeof(ReadableWritable).IsAssignableFrom(typeof(T))) { ((object)data as ReadableWritable).ReadWrite(this); }
			else if(typeof(StringBuilder).IsAssignableFrom(typeof(T))) { data = (T)(object)(new StringBuilder(reader.ReadString())); }
			else if(typeof(   Enum      ).IsAssignableFrom(typeof(T))) { data = (T)Enum.Parse(data.GetType(), reader.ReadString()); }
			else if(typeof(   bool      ).IsAssignableFrom(typeof(T))) { data = (T)(object)(reader.ReadBoolean()); }
			else if(typeof(   byte      ).IsAssignableFrom(typeof(T))) { data = (T)(object)(reader.ReadByte   ()); }
			else if(typeof(   int       ).IsAssignableFrom(typeof(T))) { data = (T)(object)(reader.ReadInt32  ()); }
			else if(typeof(   long      ).IsAssignableFrom(typeof(T))) { data = (T)(object)(reader.ReadInt64  ()); }
			else if(typeof(   char      ).IsAssignableFrom(typeof(T))) { data = (T)(object)(reader.ReadChar   ()); }
			else if(typeof(   string    ).IsAssignableFrom(typeof(T))) { data = (T)(object)(reader.ReadString ()); }
			else { Program.Throw(new Exception("BinaryLiterater.Read(ref object) にて、不明な型\"" + typeof(T) + "\"が参照されました。")); }
		}
		public T Read<T>()
		{
			var temp = default(T);
			Read(ref temp);
			return temp;
		}
		public T ReadNew<T>() where T : new()
		{
			// For a reference type default(T) is null, so a new instance is built to be filled; a
			// value type keeps its default.
			var temp = (default(T) != null) ? (default(T)) : (new T());
			Read(ref temp);
			return temp;
		}
		public void ReadWrite<T>(ref T data)
		{
			if(IsRead) { Read<T>(ref data); }
			else       { Write(data); }
		}
		public void ReadCollection<T>(ICollection<T> collection)
		{
			collection.Clear();
			// Reads the Int32 count first; a count of zero or less leaves the collection empty
			// after Clear.
			for(int i = Read<int>(); 0 < i; i--)
			{
				var temp = default(T);
				Read(ref temp);
				collection.Add(temp);
			}
		}
		public void ReadCollectionNew<T>(ICollection<T> collection) where T : new()
		{
			collection.Clear();
			for(int i = Read<int>(); 0 < i; i--)
			{
				var temp = (default(T) != null) ? (default(T)) : (new T());
				Read(ref temp);
				collection.Add(temp);
			}
		}
		public void WriteCollection<T>(ICollection<T> collection)
		{
			// The count is written as an Int32, which ReadCollection reads to know how many items
			// follow.
			Write(collection.Count);
			foreach(var data in collection) { Write(data); }
		}
		public void ReadWriteCollection<T>(ICollection<T> collection)
		{
			if(IsRead) { ReadCollection<T>(collection); }
			else       { WriteCollection<T>(collection); }
		}
		public void ReadWriteCollectionNew<T>(ICollection<T> collection) where T : new()
		{
			if(IsRead) { ReadCollectionNew<T>(collection); }
			else       { WriteCollection<T>(collection); }
		}
		public void ReadHash<TKey, TValue>(IDictionary<TKey, TValue> hash)
		{
			hash.Clear();
			// C# evaluates arguments left to right, so each key is read before its value, matching
			// the order WriteHash uses.
			for(int i = Read<int>(); 0 < i; i--) { hash.Add(new KeyValuePair<TKey, TValue>(Read<TKey>(), Read<TValue>())); }
		}
		public void WriteHash<TKey, TValue>(IDictionary<TKey, TValue> hash)
		{
			Write(hash.Count);
			foreach(var pair in hash) { Write(pair.Key); Write(pair.Value); }
		}
		public void ReadWriteHash<TKey, TValue>(IDictionary<TKey, TValue> hash)
		{
			if(IsRead) { ReadHash<TKey, TValue>(hash); }
			else       { WriteHash<TKey, TValue>(hash); }
		}
		#endregion
	}
}
