using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinDatabase.Core;

namespace WinDatabase
{
    /// <summary>
    /// A set of tables kept in one folder, each table in the file "name.TableName.xml".
    /// </summary>
    public class Database
    {
        private readonly string name;
        private readonly string folder;
        private readonly List<ITable> tables = new List<ITable>();

        public Database(string name, string folder)
        {
            Directory.CreateDirectory(folder);
            this.name = name;
            this.folder = folder;
        }

        internal string GetTableFile(string tableName)
        {
            return Path.Combine(folder, name + "." + tableName + ".xml");
        }

        /// <summary>
        /// Loads the table from its file; a table without a file yet starts dirty, so the next Save creates it.
        /// </summary>
        protected Table<T> OpenTable<T>(string tableName = "") where T : class, IModel, new()
        {
            var table = new Table<T>();
            table.SetTableDefinition(this, tableName);
            if (!File.Exists(GetTableFile(table.TableName)))
            {
                table.Updated();
            }
            tables.Add(table);
            return table;
        }

        public void AddItem<T>(T row) where T : class, IModel, new()
        {
            tables.OfType<Table<T>>().Single().AddItem(row);
        }

        /// <summary>
        /// Writes the dirty tables, or every table when force is set.
        /// </summary>
        public void Save(bool force)
        {
            foreach (ITable table in tables)
            {
                if (force || table.IsDirty)
                {
                    table.Save();
                }
            }
        }
    }
}
