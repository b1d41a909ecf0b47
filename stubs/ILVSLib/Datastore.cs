// Stand-in for the maker's ILVSLib.Datastores: a Datastore over a SQLite file (Microsoft.Data.Sqlite) with the calls AMPInterface.cs makes.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace ILVSLib.Datastores
{
    public class Datastore
    {
        class SqliteDataAdapter : DbDataAdapter { }

        String connectionString;

        public Datastore(String connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataTable CreateAndLoadDatatable(String tableName, String sql)
        {
            //SQLite has no {guid} literal: it becomes quoted text
            sql = Regex.Replace(sql, @"\{([0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\}", "'$1'");
            DataTable dt = new DataTable(tableName);
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                using (SqliteDataReader reader = new SqliteCommand(sql, conn).ExecuteReader())
                    dt.Load(reader);
            }
            return dt;
        }

        //The insert for the table's columns and the delete keyed on keyFields (comma separated).
        public DbDataAdapter GetCommands(DataTable dt, String tableName, String keyFields)
        {
            String[] columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            String[] keys = keyFields.Split(',');
            SqliteCommand insert = new SqliteCommand(String.Format("Insert Into {0} ({1}) Values ({2})", tableName,
                String.Join(",", columns), String.Join(",", columns.Select(c => "@" + c))));
            SqliteCommand delete = new SqliteCommand(String.Format("Delete From {0} Where {1}", tableName,
                String.Join(" and ", keys.Select(k => k + " = @" + k))));
            foreach (String c in columns)
                insert.Parameters.Add(new SqliteParameter("@" + c, null) { SourceColumn = c });
            foreach (String k in keys)
                delete.Parameters.Add(new SqliteParameter("@" + k, null) { SourceColumn = k, SourceVersion = DataRowVersion.Original });
            return new SqliteDataAdapter() { InsertCommand = insert, DeleteCommand = delete };
        }

        //Applies the commands to dt's changed rows, in txn (a SqliteTransaction) when one is given.
        public void UpdateDB(DataTable dt, String tableName, DbDataAdapter commands, object txn, object unused1, object unused2)
        {
            SqliteTransaction transaction = txn as SqliteTransaction;
            SqliteConnection conn = transaction != null ? transaction.Connection : new SqliteConnection(connectionString);
            try
            {
                foreach (DbCommand cmd in new DbCommand[] { commands.InsertCommand, commands.DeleteCommand })
                {
                    cmd.Connection = conn;
                    cmd.Transaction = transaction;
                }
                commands.Update(dt);
            }
            finally
            {
                if (transaction == null)
                    conn.Dispose();
            }
        }
    }
}
