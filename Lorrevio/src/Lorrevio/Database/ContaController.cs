/*
 * Stores and looks up the four-character account code that each central and partition pair
 * carries, kept in the ContaCentral table on the shared connection from DatabaseAccess. Writers
 * take a numeric central id or resolve a CentralObject through CentralController.GetIdCentral.
 * Readers go either from a central to its partition-to-account map or from an account back to
 * every central and partition that use it. Except in DeleteContas, SQLite failures come back as
 * false or null rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using CommonLib.Models;

namespace Lorrevio.Database
{
    public class ContaController
    {
        /// <summary>
        /// Serializes the two read methods, GetContas(int) and GetIdCentral(string); the write and
        /// delete methods here run without it.
        /// </summary>
        private static readonly object contaLock = new object();

        /// <summary>
        /// Returns false without touching the database when the id is negative or the account is
        /// not exactly four characters, e.g. "123" or "12345"; true means the statement ran, not
        /// that a row changed.
        /// </summary>
        public static bool UpdateConta(int idCentral, uint particao, string conta)
        {
            try
            {
                if (idCentral < 0 || conta.Length != 4)
                    return false;

                using (var commandConta = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    // INSERT OR REPLACE makes SQLite delete any row that clashes with a unique or
                    // primary key constraint of ContaCentral and then insert this one, so a
                    // repeated key overwrites the account and updatedAt instead of failing.
                    commandConta.CommandText = "INSERT OR REPLACE INTO ContaCentral(idCentral, particao, conta, updatedAt) " +
                        "VALUES (@idCentral, @particao, @conta, @time)";

                    commandConta.Parameters.AddWithValue("@idCentral", idCentral);
                    commandConta.Parameters.AddWithValue("@particao", particao);
                    commandConta.Parameters.AddWithValue("@conta", conta);
                    // updatedAt gets the server's local time, not UTC.
                    commandConta.Parameters.AddWithValue("@time", DateTime.Now);

                    commandConta.ExecuteNonQuery();
                    return true;
                }
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        /// <summary>
        /// A central whose uuid resolves to a negative id is taken as unknown and yields false with
        /// no write.
        /// </summary>
        public static bool UpdateConta(CentralObject central, uint particao, string conta)
        {
            var id = CentralController.GetIdCentral(central.Uuid);
            if (id < 0) return false;
            return UpdateConta(id, particao, conta);
        }

        /// <summary>
        /// Runs inside the caller's transaction and has no catch, so a failure propagates and the
        /// caller decides whether to roll back; no lock is taken.
        /// </summary>
        public static void DeleteContas(int idCentral, SQLiteTransaction transaction)
        {
            using (var sqlVer = new SQLiteCommand("DELETE FROM ContaCentral WHERE idCentral = @idCentral", DatabaseAccess.GetInstance().GetConnection(), transaction))
            {
                sqlVer.Parameters.AddWithValue("@idCentral", idCentral);
                sqlVer.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns partition mapped to account for one central, an empty dictionary when it has
        /// none, and null on an SQLite error.
        /// </summary>
        public static Dictionary<int, string> GetContas(int idCentral)
        {
            try
            {
                lock (contaLock)
                {
                    using (var commandAllConta = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        commandAllConta.CommandText = "SELECT particao, conta FROM ContaCentral WHERE idCentral = @idCentral";
                        commandAllConta.Parameters.AddWithValue("@idCentral", idCentral);

                        using (SQLiteDataReader readerConta = commandAllConta.ExecuteReader())
                        {
                            var contas = new Dictionary<int, string>();

                            while (readerConta.Read())
                                contas.Add(Convert.ToInt32(readerConta["particao"]), readerConta["conta"].ToString());

                            return contas;
                        }
                    }
                }
            }
            catch (SQLiteException)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the uuid first; an unknown central gives null, the same value an SQLite error
        /// gives.
        /// </summary>
        public static Dictionary<int, string> GetContas(string uuid)
        {
            var id = CentralController.GetIdCentral(uuid);
            if (id < 0) return null;
            return GetContas(id);
        }

        public static Dictionary<int, string> GetContas(CentralObject central)
        {
            return GetContas(central.Uuid);
        }

        /// <summary>
        /// Returns one JSON object per ContaCentral row using this account, each holding only
        /// idCentral and particao; an unused account gives an empty array and an SQLite error gives
        /// null.
        /// </summary>
        public static JArray GetIdCentral(string conta)
        {
            try
            {
                lock (contaLock)
                {
                    using (var commandOwnerConta = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        commandOwnerConta.CommandText = "SELECT idCentral, particao, conta FROM ContaCentral WHERE conta = @conta";
                        commandOwnerConta.Parameters.AddWithValue("@conta", conta);

                        using (SQLiteDataReader readerConta = commandOwnerConta.ExecuteReader())
                        {
                            // dynamic lets the fields be set as properties, which Json.NET turns
                            // into JObject members holding the raw column values.
                            dynamic listOwner = new JArray();

                            while (readerConta.Read())
                            {
                                dynamic owner = new JObject();
                                owner.idCentral = readerConta["idCentral"];
                                owner.particao = readerConta["particao"];
                                listOwner.Add(owner);
                            }
                            return listOwner;
                        }
                    }
                }
            }
            catch (SQLiteException)
            {
                return null;
            }
        }
    }
}
