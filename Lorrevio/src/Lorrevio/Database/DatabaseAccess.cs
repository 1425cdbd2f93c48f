/*
 * Owns the single SQLite connection that every controller in this namespace reaches through the
 * static GetInstance, which returns the most recently constructed instance, or null before any is
 * built. Init must run first: it creates the database file if absent, opens the connection and
 * then creates the tables.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Lorrevio.CommonLib;

namespace Lorrevio.Database
{
    public class DatabaseAccess
    {
        public string Path { get; private set; }
        private string File { get; set; }
        private readonly SQLiteConnection sqlite;
        /// <summary>
        /// Set by the constructor, so building a second DatabaseAccess replaces the one every
        /// controller uses.
        /// </summary>
        private static DatabaseAccess instance;

        public DatabaseAccess(string path, string file)
        {
            Path = path;
            File = System.IO.Path.Combine(path, file);
            // The connection is only configured here; nothing opens it until Connect.
            sqlite = new SQLiteConnection("Data Source=" + File + "; Version=3");

            instance = this;
        }

        public static DatabaseAccess GetInstance()
        {
            return instance;
        }

        public SQLiteConnection GetConnection()
        {
            return sqlite;
        }

        public void Init()
        {
            CreateDatabase();
            Connect();
            CreateTables();
        }

        public void Connect()
        {
            // Only a Closed connection is opened, so repeated calls are harmless; other states are
            // left alone.
            if (sqlite.State == System.Data.ConnectionState.Closed)
                sqlite.Open();
        }

        public void Disconnect()
        {
            if (sqlite.State == System.Data.ConnectionState.Open)
                sqlite.Close();
        }

        public void CreateDatabase()
        {
            if (!System.IO.File.Exists(File))
            {
                Utils.PrintDebug("Creating database file...");
                SQLiteConnection.CreateFile(File);
                Utils.PrintDebug("Database file created");
            }
            else
            {
                Utils.PrintDebug("Database file already created");
            }
        }

        public void CreateTables()
        {
            try
            {
                Tables.CreateTables(sqlite);
            }
            catch (Exception e)
            {
                // Table creation errors are logged and not rethrown, so Init still completes.
                Utils.PrintError($"CreateTables(): { e.Message }");
            }
        }
    }
}
