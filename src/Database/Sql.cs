using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database
{
    /// <summary>
    /// ADO.NET helpers shared by the SQLite classes and the newer SQL Server classes. Values always go in as
    /// parameters, given as pairs of name and value (null becomes DBNull); table and column names are constants.
    /// </summary>
    static class Sql
    {
        public static DbCommand Command(DbConnection Connection, DbTransaction Transaction, string Text, params object[] Values)
        {
            DbCommand Command = Connection.CreateCommand();
            Command.CommandText = Text;
            Command.Transaction = Transaction;
            for (int i = 0; i + 1 < Values.Length; i += 2)
            {
                DbParameter Parameter = Command.CreateParameter();
                Parameter.ParameterName = "@" + Values[i];
                Parameter.Value = Values[i + 1] ?? DBNull.Value;
                Command.Parameters.Add(Parameter);
            }
            return Command;
        }

        public static int Execute(DbConnection Connection, DbTransaction Transaction, string Text, params object[] Values)
        {
            using (DbCommand Command = Sql.Command(Connection, Transaction, Text, Values))
                return Command.ExecuteNonQuery();
        }

        public static object Scalar(DbConnection Connection, DbTransaction Transaction, string Text, params object[] Values)
        {
            using (DbCommand Command = Sql.Command(Connection, Transaction, Text, Values))
                return Command.ExecuteScalar();
        }

        public static List<T> Read<T>(DbConnection Connection, DbTransaction Transaction, string Text, Func<DbDataReader, T> Row, params object[] Values)
        {
            List<T> Rows = new List<T>();
            using (DbCommand Command = Sql.Command(Connection, Transaction, Text, Values))
            using (DbDataReader Reader = Command.ExecuteReader())
                while (Reader.Read())
                    Rows.Add(Row(Reader));
            return Rows;
        }

        /// <summary>
        /// Runs Work in one transaction and closes the connection. On error rolls back, logs and rethrows.
        /// </summary>
        public static T Write<T>(DbConnection Connection, log4net.ILog log, string Name, Func<DbTransaction, T> Work)
        {
            using (Connection)
            using (DbTransaction Transaction = Connection.BeginTransaction())
            {
                try
                {
                    T Result = Work(Transaction);
                    Transaction.Commit();
                    return Result;
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Database error in {0}. '{1}'", Name, ex.Message));
                    try
                    {
                        Transaction.Rollback();
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("Database rollback error in {0}. '{1}'", Name, e.Message));
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens a connection, runs Work and closes it. On any error (also when the database can't be opened) logs
        /// and returns Fallback.
        /// </summary>
        public static T Select<T>(Func<DbConnection> Open, log4net.ILog log, string Name, Func<DbConnection, T> Work, T Fallback)
        {
            try
            {
                using (DbConnection Connection = Open())
                    return Work(Connection);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Database error in {0}. '{1}'", Name, ex.Message));
                return Fallback;
            }
        }

        public static bool IsSQLite(DbConnection Connection)
        {
            return Connection is System.Data.SQLite.SQLiteConnection;
        }

        /// <summary>
        /// Updates the row with this ID, or inserts a new row when the ID is 0 or less or matches no row, and
        /// returns the row's ID.
        /// </summary>
        public static int Save(DbConnection Connection, DbTransaction Transaction, string Table, int ID, params object[] Values)
        {
            List<string> Names = new List<string>();
            for (int i = 0; i + 1 < Values.Length; i += 2)
                Names.Add((string)Values[i]);
            if (ID > 0 && Execute(Connection, Transaction, "UPDATE " + Table + " SET " + string.Join(", ", Names.Select(n => n + " = @" + n)) + " WHERE ID = @ID", Values.Concat(new object[] { "ID", ID }).ToArray()) > 0)
            {
                return ID;
            }
            string Insert = "INSERT INTO " + Table + " (" + string.Join(", ", Names) + ") VALUES (@" + string.Join(", @", Names) + "); ";
            return Convert.ToInt32(Scalar(Connection, Transaction, Insert + (IsSQLite(Connection) ? "SELECT last_insert_rowid()" : "SELECT CAST(SCOPE_IDENTITY() AS INT)"), Values));
        }
    }

    /// <summary>
    /// Talkgroup member lists of the stream, upload, transcribe, purge, notification and favourite settings.
    /// </summary>
    static class Members
    {
        /// <summary>
        /// Appends a disabled copy of every known talkgroup that is not a member (only those of SystemID when it
        /// is given; null, "" and "-1" mean all systems). Copies, so that no caller changes the shared cache.
        /// </summary>
        public static List<DBTalkgroup> Merge(List<DBTalkgroup> Stored, int ParentID, string SystemID)
        {
            foreach (DBTalkgroup Talkgroup in Manager.AllTalkgroups.ToList())
            {
                if (!string.IsNullOrEmpty(SystemID) && SystemID != "-1" && Talkgroup.systemid != SystemID)
                {
                    continue;
                }
                if (Stored.Find(f => f.targetid == Talkgroup.targetid && f.systemid == Talkgroup.systemid) == null)
                {
                    Stored.Add(new DBTalkgroup { targetid = Talkgroup.targetid, targetlabel = Talkgroup.targetlabel, targettag = Talkgroup.targettag, systemid = Talkgroup.systemid, systemtype = Talkgroup.systemtype, enabled = false, queueskip = 0, streamid = ParentID });
                }
            }
            return Stored;
        }

        /// <summary>
        /// Writes the members of one parent row in the caller's transaction: an enabled member is updated (Values)
        /// or inserted, a disabled stored member is deleted. Members are keyed by parent, GroupID and SystemID.
        /// </summary>
        public static void Save(DbConnection Connection, DbTransaction Transaction, string Table, string ParentColumn, int ParentID, List<DBTalkgroup> Members, Func<DBTalkgroup, object[]> Values)
        {
            if (Members == null)
            {
                return;
            }
            string Where = " WHERE " + ParentColumn + " = @" + ParentColumn + " AND GroupID = @GroupID AND SystemID = @SystemID";
            HashSet<string> Stored = new HashSet<string>(Sql.Read(Connection, Transaction, "SELECT GroupID, SystemID FROM " + Table + " WHERE " + ParentColumn + " = @" + ParentColumn, R => R["GroupID"] + "\n" + R["SystemID"], ParentColumn, ParentID));
            foreach (DBTalkgroup Member in Members)
            {
                object[] Key = { ParentColumn, ParentID, "GroupID", Member.targetid ?? "", "SystemID", Member.systemid ?? "" };
                bool IsStored = Stored.Contains((Member.targetid ?? "") + "\n" + (Member.systemid ?? ""));
                if (!Member.enabled)
                {
                    if (IsStored)
                    {
                        Sql.Execute(Connection, Transaction, "DELETE FROM " + Table + Where, Key);
                    }
                    continue;
                }
                object[] Extra = Values(Member);
                List<string> Names = new List<string>();
                for (int i = 0; i + 1 < Extra.Length; i += 2)
                    Names.Add((string)Extra[i]);
                object[] All = Key.Concat(Extra).ToArray();
                if (IsStored)
                {
                    if (Names.Count > 0)
                    {
                        Sql.Execute(Connection, Transaction, "UPDATE " + Table + " SET " + string.Join(", ", Names.Select(n => n + " = @" + n)) + Where, All);
                    }
                    continue;
                }
                Names.InsertRange(0, new[] { ParentColumn, "GroupID", "SystemID" });
                Sql.Execute(Connection, Transaction, "INSERT INTO " + Table + " (" + string.Join(", ", Names) + ") VALUES (@" + string.Join(", @", Names) + ")", All);
            }
        }
    }
}
