using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using WinDatabase.Core;

namespace WinDatabase
{
    /// <summary>
    /// Rows held in memory and written as XML. Enumeration walks a snapshot, so other threads may add or
    /// clear meanwhile.
    /// </summary>
    public class Table<T> : ITable, IEnumerable<T> where T : class, IModel, new()
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<T>));
        // Entitize keeps '\r' in texts, which a reader would otherwise normalize away.
        private static readonly XmlWriterSettings writerSettings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
        private const int SerializeAttempts = 5;

        private readonly object sync = new object();
        private List<T> rows = new List<T>();
        private long lastId;
        private bool isDirty;
        private Database database;

        public string TableName { get; private set; }

        public Type RowType
        {
            get { return typeof(T); }
        }

        public bool IsDirty
        {
            get { lock (sync) { return isDirty; } }
        }

        public int Count
        {
            get { lock (sync) { return rows.Count; } }
        }

        /// <summary>
        /// Binds the table to its file in the database folder and loads the rows kept there; a file that cannot
        /// be read throws.
        /// </summary>
        public void SetTableDefinition(Database database, string tableName = "", bool markClean = true)
        {
            lock (sync)
            {
                this.database = database;
                TableName = string.IsNullOrEmpty(tableName) ? typeof(T).Name : tableName;
                string file = database.GetTableFile(TableName);
                rows = new List<T>();
                if (File.Exists(file))
                {
                    using (var stream = File.OpenRead(file))
                    {
                        rows = (List<T>)serializer.Deserialize(stream);
                    }
                }
                lastId = rows.Count > 0 ? rows.Max(r => r.Id) : 0;
                if (markClean)
                {
                    isDirty = false;
                }
            }
        }

        public void AddItem(T row)
        {
            lock (sync)
            {
                row.Id = ++lastId;
                rows.Add(row);
                isDirty = true;
            }
        }

        /// <summary>
        /// Marks the table changed after its rows were modified in place.
        /// </summary>
        public void Updated()
        {
            lock (sync)
            {
                isDirty = true;
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                rows.Clear();
                isDirty = true;
            }
        }

        public SaveResult Save()
        {
            lock (sync)
            {
                try
                {
                    File.WriteAllBytes(database.GetTableFile(TableName), Serialize());
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
                {
                    return SaveResult.Error;
                }
                isDirty = false;
                return SaveResult.Ok;
            }
        }

        // Rows' child lists may be changed by other threads while they are written; that fails the
        // serialization, which is then tried again.
        private byte[] Serialize()
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var stream = new MemoryStream())
                    {
                        using (var writer = XmlWriter.Create(stream, writerSettings))
                        {
                            serializer.Serialize(writer, rows);
                        }
                        return stream.ToArray();
                    }
                }
                catch (InvalidOperationException) when (attempt < SerializeAttempts)
                {
                    Thread.Sleep(1);
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (sync)
            {
                snapshot = rows.ToArray();
            }
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
