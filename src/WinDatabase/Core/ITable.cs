/*
 * Table contract: name, row type, dirty flag, Save, and binding to a Database definition.
 */
using System;

namespace WinDatabase.Core
{
    public interface ITable
    {
        string TableName { get; }
        Type RowType { get; }
        SaveResult Save();
        void SetTableDefinition(WinDatabase.Database database, string tableName = "", bool markClean = true);
        bool IsDirty { get; }
    }
}
