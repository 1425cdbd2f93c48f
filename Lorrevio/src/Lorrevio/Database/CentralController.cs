/*
 * Keeps the Central table of a SQLite database in step with connected centrals and reads it back
 * as CentralConnection objects. It also provides per-partition account lookups and a transactional
 * delete that first archives the central's data to a log file. All statements run on the single
 * connection returned by DatabaseAccess, and most hold centralLock so their use of that connection
 * does not interleave across threads. ProcessQuery turns one row into a CentralConnection for both
 * GetCentral overloads and GetList. The second half scrapes the configured product pages for each
 * known model's latest firmware, records it in fw_centrais.json and downloads changed packages
 * asynchronously, with fwLock and two static counters letting Completed extract the archives only
 * after the last download ends; GetStatusVersionFWCentrais then compares that JSON with the stored
 * centrals.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using CommonLib.Models;
using Lorrevio.CommonLib;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.IO.Compression;
using System.Threading;

namespace Lorrevio.Database
{
    public class CentralController
    {
        /// <summary>
        /// Guards the shared connection for every method that takes it; being static, it serializes
        /// those calls across all threads. Monitor locks are reentrant, so DeleteCentral can call
        /// GetCentral and BackupCentral while already holding it.
        /// </summary>
        private static readonly object centralLock = new object();

        /// <summary>
        /// Upserts a central keyed by its Uuid, returning true on success and false after logging
        /// any exception. One command object is reused: it first looks up the row id, then its text
        /// is replaced by an INSERT or an UPDATE. The value parameters are attached afterwards so
        /// either statement finds them. When updateApelido is false the stored nickname is kept and
        /// only the device data is refreshed.
        /// </summary>
        public static bool AddOrUpdate(CentralObject central, bool updateApelido)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "SELECT idCentral FROM Central WHERE uidCentral = @uidCentral;";
                        command.Parameters.AddWithValue("@uidCentral", central.Uuid);

                        // ExecuteScalar yields null when no row matches, and Convert.ToInt32(null)
                        // is 0, so 0 here means the uid is not stored yet.
                        Int32 idCentral = Convert.ToInt32(command.ExecuteScalar());

                        if (idCentral == 0)
                        {
                            // A new row receives only product, uid, versions and last connection;
                            // macAddr, apelido and idModIpCentral keep their column defaults until
                            // a later update sets them.
                            command.CommandText = "INSERT INTO Central( idProduto, uidCentral, versaoHard, versaoFirm, lastConnection)" +
                                "VALUES (@idProduto, @uidCentral, @verH, @verF, @lastConn);";
                            command.Parameters.AddWithValue("@uidCentral", central.Uuid);
                        }
                        else
                        {
                            // The two UPDATE texts differ only in the apelido column, and both
                            // match on the numeric id found above rather than on the uid.
                            if (updateApelido == true)
                            {
                                Utils.PrintDebug("(AddOrUpdate()) Update apelido => " + central.Apelido + " - idCentral: " + idCentral);
                                command.CommandText = "UPDATE Central SET idProduto = @idProduto, versaoHard = @verH, versaoFirm = @verF, apelido = @apelido, macAddr = @macAddr, lastConnection = @lastConn, idModIpCentral = @idModIpCentral WHERE idCentral = @IdCentral;";
                            }
                            else
                            {
                                command.CommandText = "UPDATE Central SET idProduto = @idProduto, versaoHard = @verH, versaoFirm = @verF, macAddr = @macAddr, lastConnection = @lastConn, idModIpCentral = @idModIpCentral WHERE idCentral = @IdCentral;";
                            }

                            // Fills the @IdCentral placeholder that both UPDATE texts use; the
                            // INSERT branch never adds it.
                            command.Parameters.AddWithValue("@IdCentral", idCentral);
                        }

                        // Bound after the statement is chosen so that one set of values serves
                        // whichever text was set; apelido is bound even when the chosen UPDATE
                        // leaves that column out.
                        command.Parameters.AddWithValue("@idProduto", central.ProductID);
                        command.Parameters.AddWithValue("@verH", central.VersaoHW);
                        command.Parameters.AddWithValue("@verF", central.VersaoFW);
                        command.Parameters.AddWithValue("@apelido", central.Apelido);
                        command.Parameters.AddWithValue("@macAddr", central.MacAddr);
                        command.Parameters.AddWithValue("@lastConn", central.LastConnection);
                        command.Parameters.AddWithValue("@idModIpCentral", central.IdModIpCentral);

                        command.ExecuteNonQuery();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("AddOrUpdate(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes only the MAC address of the row whose uidCentral equals central.Uuid; an unknown
        /// Uuid updates no rows and still returns true.
        /// </summary>
        public static bool UpdateMacAddr(CentralObject central)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "UPDATE Central SET macAddr = @macAddr WHERE uidCentral = @uidCentral;";
                        command.Parameters.AddWithValue("@macAddr", central.MacAddr);
                        command.Parameters.AddWithValue("@uidCentral", central.Uuid);
                        command.ExecuteNonQuery();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("UpdateMacAddr(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores the main and GPRS firmware versions by Uuid, and also connectionGPRS when the
        /// object carries one.
        /// </summary>
        public static bool UpdateFwVersion(CentralObject central)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        // A null ConnectionGPRS selects the statement without that column, so the
                        // stored value is left as it was instead of being overwritten.
                        if (central.ConnectionGPRS == null)
                        {
                            command.CommandText = "UPDATE Central SET versaoFirm = @versaoFW, versaoFirmGPRS = @FwGprs  WHERE uidCentral = @uidCentral;";
                            command.Parameters.AddWithValue("@versaoFW", central.VersaoFW);
                            command.Parameters.AddWithValue("@FwGprs", central.FwGprs);
                            command.Parameters.AddWithValue("@uidCentral", central.Uuid);
                        }
                        else
                        {
                            command.CommandText = "UPDATE Central SET versaoFirm = @versaoFW, versaoFirmGPRS = @FwGprs, connectionGPRS = @connectionGPRS  WHERE uidCentral = @uidCentral;";
                            command.Parameters.AddWithValue("@versaoFW", central.VersaoFW);
                            command.Parameters.AddWithValue("@FwGprs", central.FwGprs);
                            command.Parameters.AddWithValue("@uidCentral", central.Uuid);
                            command.Parameters.AddWithValue("@connectionGPRS", central.ConnectionGPRS);
                        }

                        command.ExecuteNonQuery();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("UpdateFwVersion(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Updates MAC address and main firmware version together in one statement matched by Uuid;
        /// like the other updaters, it returns true even when no row matched.
        /// </summary>
        public static bool UpdateMacAddrFwVersion(CentralObject central)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "UPDATE Central SET macAddr = @macAddr, versaoFirm = @versaoFW WHERE uidCentral = @uidCentral;";
                        command.Parameters.AddWithValue("@macAddr", central.MacAddr);
                        command.Parameters.AddWithValue("@versaoFW", central.VersaoFW);
                        command.Parameters.AddWithValue("@uidCentral", central.Uuid);
                        command.ExecuteNonQuery();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("UpdateMacAddr(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores the IP module id for the central with this Uuid, leaving every other column
        /// untouched.
        /// </summary>
        public static bool UpdateIdModIpCentral(CentralObject central)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "UPDATE Central SET idModIpCentral = @idModIpCentral WHERE uidCentral = @uidCentral;";
                        command.Parameters.AddWithValue("@idModIpCentral", central.IdModIpCentral);
                        command.Parameters.AddWithValue("@uidCentral", central.Uuid);
                        command.ExecuteNonQuery();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("UpdateIdModIpCentral(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a CentralConnection from the reader's current row, so callers must have called
        /// Read() first. Numeric columns go through ToString and Parse, so a NULL in idCentral,
        /// idProduto or idModIpCentral becomes an empty string, Parse throws, and the method logs
        /// the error and returns null. NULL text columns become empty strings, and a NULL
        /// lastConnection maps to a null DateTime? instead of failing.
        /// </summary>
        private static CentralConnection ProcessQuery(SQLiteDataReader reader)
        {
            try {
                return new CentralConnection()
                {
                    IdCentral = int.Parse(reader["idCentral"].ToString()),
                    Central = new CentralObject()
                    {
                        Uuid = reader["uidCentral"].ToString(),
                        ProductID = uint.Parse(reader["idProduto"].ToString()),
                        IdModIpCentral = int.Parse(reader["idModIpCentral"].ToString()),
                        VersaoHW = reader["versaoHard"].ToString(),
                        Apelido = reader["apelido"].ToString(),
                        VersaoFW = reader["versaoFirm"].ToString(),
                        MacAddr = reader["macAddr"].ToString(),
                        LastConnection = (reader["lastConnection"] != DBNull.Value) ? Convert.ToDateTime(reader["lastConnection"]) : (DateTime?)null
                    }
                };
            }
            catch (Exception ex)
            {
                Utils.PrintError("ProcessQuery(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the central with this numeric id, or null both when none exists and when any
        /// error occurs, because the catch swallows everything without logging.
        /// </summary>
        public static CentralConnection GetCentral(int id)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM Central WHERE idCentral = @idCentral";
                        command.Parameters.AddWithValue("@idCentral", id);

                        using (var reader = command.ExecuteReader())
                        {
                            // ProcessQuery copies every field into new objects before the reader
                            // and command are disposed on return.
                            if (reader.Read())
                            {
                                return ProcessQuery(reader);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as the id overload but keyed by uidCentral; if several rows shared a uid,
        /// only the first one read would be returned.
        /// </summary>
        public static CentralConnection GetCentral(string uuid)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM Central WHERE uidCentral = @uid";
                        command.Parameters.AddWithValue("@uid", uuid);

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return ProcessQuery(reader);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends every central, ordered by idCentral, to the caller's list and returns true; rows
        /// that ProcessQuery cannot parse are skipped rather than failing the call. On an exception
        /// it returns false, but rows added before the failure stay in the list.
        /// </summary>
        public static bool GetList(List<CentralConnection> list)
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM Central ORDER BY idCentral";

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var c = ProcessQuery(reader);
                                if (c != null) {
                                    list.Add(c);
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetList(): " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Fills list with the latest account seen for each central and partition, taken from the
        /// event log rather than the ContaCentral table. It does not take centralLock. Any error
        /// simply returns false, possibly after the list was partly filled.
        /// </summary>
        public static bool GetContas(List<ContaCentral> list)
        {

            try
            {
                using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    // With a single MAX() aggregate, SQLite takes the bare columns conta and
                    // estampa from the row holding the largest idEvento in each group, so each
                    // result carries the newest event's account and timestamp. Four event codes
                    // and partition 0 are filtered out, so such events never decide the account.
                    command.CommandText = "SELECT idCentral, conta, particao, estampa, MAX(idEvento) " +
                    "FROM (Select * FROM EventosCentral order by idEvento desc) " +

                    "WHERE codEvento != 'R890' AND " +
                    "codEvento != 'E890' AND " +
                    "codEvento != 'R899' AND " +
                    "codEvento != 'E899' AND " +
                    "particao != 0 " +

                    "GROUP BY idCentral,particao " +
                    "ORDER BY idCentral, particao, idEvento DESC";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // estampa must hold a value Convert.ToDateTime accepts; otherwise the
                            // loop throws and the method returns false.
                            list.Add(new ContaCentral()
                            {
                                IdCentral = Convert.ToInt32(reader["idCentral"]),
                                Conta = reader["conta"].ToString(),
                                Particao = Convert.ToUInt32(reader["particao"]),
                                LastEvent = Convert.ToDateTime(reader["estampa"]),
                            });
                        }
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the account stored for one central and partition from ContaCentral, without taking
        /// centralLock.
        /// </summary>
        public static string GetContaPartCentral(int idCentral, int particao)
        {
            try
            {
                using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    command.CommandText = "SELECT conta FROM ContaCentral WHERE idCentral = @idcentral AND particao = @particao";
                    command.Parameters.AddWithValue("@idcentral", idCentral);
                    command.Parameters.AddWithValue("@particao", particao);

                    Object ret = command.ExecuteScalar();
                    // No matching row makes ExecuteScalar return null, which is reported as
                    // "0000"; an error is reported as the four-letter string "null". Callers must
                    // therefore treat both values as markers rather than real accounts.
                    if (ret == null) {
                        return "0000";
                    }

                    return ret.ToString();
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetContaPartCentral: " + ex.Message);
                return "null";
            }
        }

        /// <summary>
        /// Returns the number of stored centrals, or -1 when the query fails, so callers can tell
        /// an empty table (0) from an error.
        /// </summary>
        public static int GetCount()
        {
            try
            {
                lock (centralLock)
                {
                    using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM Central";

                        return Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetList(): " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Maps a uid to its idCentral and returns -1 both when the uid is unknown and when the
        /// query throws; no lock is taken.
        /// </summary>
        public static int GetIdCentral(string uuid)
        {
            try
            {
                using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    command.CommandText = "SELECT idCentral FROM Central WHERE uidCentral = @uid";
                    command.Parameters.AddWithValue("@uid", uuid);
                    var ret = command.ExecuteScalar();
                    if (ret == null)
                    {
                        return -1;
                    }
                    else
                    {
                        return Convert.ToInt32(ret);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetList(): " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Same lookup as GetIdCentral but by MAC address; when several rows share an address, the
        /// first one SQLite returns wins.
        /// </summary>
        public static int GetIdCentralMacAddr(string macAddr)
        {
            try
            {
                using (SQLiteCommand command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    command.CommandText = "SELECT idCentral FROM Central WHERE macAddr = @macAddr";
                    command.Parameters.AddWithValue("@macAddr", macAddr);
                    var ret = command.ExecuteScalar();
                    if (ret == null)
                    {
                        return -1;
                    }
                    else
                    {
                        return Convert.ToInt32(ret);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetList(): " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Writes a plain-text dump of one central to filename: its id, MAC and nickname, one line
        /// per partition account from ContaController, a separator, then its events as written by
        /// EventController.BackupEventos. An existing file is overwritten. For an unknown id,
        /// GetCentral returns null and the first WriteLine throws, leaving an empty file and
        /// passing the exception to the caller.
        /// </summary>
        public static void BackupCentral(string filename, int idCentral)
        {
            var central = GetCentral(idCentral);

            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.WriteLine("Id da Central: " + central.IdCentral);
                sw.WriteLine("Mac Address: " + central.Central.MacAddr);
                sw.WriteLine("Apelido: " + central.Central.Apelido);

                var contas = ContaController.GetContas(idCentral);

                foreach (KeyValuePair<int, string> pair in contas)
                {
                    sw.WriteLine("Partição " + pair.Key + " = Conta " + pair.Value);
                }

                sw.WriteLine("----------------------------");


                var eventos = EventController.GetEventsFromCentral(idCentral);
                EventController.BackupEventos(sw, eventos);
            }
        }

        /// <summary>
        /// Removes only the Central row, enlisted in the caller's transaction so it commits or
        /// rolls back together with the account and event deletes.
        /// </summary>
        private static void DeleteCentral(int id, SQLiteTransaction transaction)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"DELETE FROM Central WHERE idCentral = @idCentral", DatabaseAccess.GetInstance().GetConnection(), transaction))
            {
                cmd.Parameters.AddWithValue("@idCentral", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes a central with its accounts and events in one transaction, archiving them first.
        /// It dumps the data to a temp file, deletes the children and then the row, and moves the
        /// dump into the backup folder under the database path. It commits only after that move, so
        /// a failure at any step, including the move, rolls back every delete. Returns true only
        /// after the commit.
        /// </summary>
        public static bool DeleteCentral(int id)
        {
            lock (centralLock)
            {
                using (SQLiteTransaction transaction = DatabaseAccess.GetInstance().GetConnection().BeginTransaction())
                {
                    try
                    {
                        // A GUID name keeps concurrent temp files from colliding, and the dump is
                        // written before any delete so it still sees the data.
                        var tempFile = Path.GetTempPath() + Guid.NewGuid() + ".log";
                        var central = GetCentral(id);

                        BackupCentral(tempFile, id);
                        Console.WriteLine(tempFile);

                        // Accounts and events go first and the Central row last, so nothing keyed
                        // by this id remains once the parent row is removed.
                        ContaController.DeleteContas(id, transaction);
                        EventController.DeleteEventosFromCentral(id, transaction);
                        DeleteCentral(id, transaction);

                        // Seconds since the Unix epoch, measured from local time; it only serves
                        // to make the archive name distinct per second.
                        var timestamp = Convert.ToInt64(DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                        var backupDir = Path.Combine(DatabaseAccess.GetInstance().Path, "backup");


                        // For example, id 7 with MAC 00:11:22:33:44:55 gives "central 7 -
                        // 00-11-22-33-44-55 <seconds>.log"; colons are replaced because Windows
                        // rejects them in file names.
                        var name = "central " + central.IdCentral + " - " + central.Central.MacAddr.Replace(":", "-") + " " + timestamp + ".log";

                        if (!Directory.Exists(backupDir))
                        {
                            Directory.CreateDirectory(backupDir);
                        }

                        // File.Move throws when a file with this name already exists, which lands
                        // in the general catch and rolls the deletes back.
                        File.Move(tempFile, Path.Combine(backupDir, name));

                        // Committed only after the archive is in place, so deleted data always has
                        // its log file.
                        transaction.Commit();

                        return true;
                    }
                    catch (SQLiteException)
                    {
                        // SQLite errors are only reported on the console; both handlers fall
                        // through to the Rollback below.
                        Console.WriteLine("Transaction has rollbacked");
                    }
                    catch (Exception ex)
                    {
                        Utils.PrintError(ex.Message);
                        Utils.PrintError(ex.StackTrace);
                    }
                    // Reached only after one of the catches, since the successful path has already
                    // returned after Commit.
                    transaction.Rollback();
                }
            }
            // Returned after any rollback.
            return false;
        }


        //-------------------------- outros -------------------------------
        private static WebClient webClient = new WebClient();
        /// <summary>
        /// contLinkEsperado is the number of downloads started in the current run, and
        /// contLinkComplet is the number finished; Completed extracts the archives when the two
        /// become equal. GetVersionFWCentrais resets both before starting any download.
        /// </summary>
        private static int contLinkComplet = 0, contLinkEsperado = Utils.linkCentraisSite.Length;
        /// <summary>
        /// Held by GetVersionFWCentrais for its whole run and taken by Completed, so a callback
        /// cannot compare the counters while the expected total is still being built.
        /// </summary>
        private static readonly object fwLock = new object();
        /// <summary>
        /// Fetches each configured product page, extracts the package link and version for known
        /// models, and rebuilds fw_centrais.json. Packages are downloaded for all models when no
        /// JSON exists, for models new to the JSON, or when the published version is higher than
        /// the recorded one; otherwise the recorded entry is carried over. Downloads are
        /// asynchronous, so the method returns before they finish, and errors are only logged.
        /// </summary>
        public static void GetVersionFWCentrais() //retorna a versão do firmware das centrais
        {
            // Os downloads concluídos só são contados depois que todos foram iniciados
            Monitor.Enter(fwLock);
            // The Monitor.Enter above is paired with Exit in finally, so fwLock is released even
            // when the body throws.
            try
            {
                /* Cria pasta onde será salvo o json das versões dos firmwares das centrais */
                var caminho = Path.Combine(DatabaseAccess.GetInstance().Path, "fw_centrais");
                if (!Directory.Exists(caminho))
                {
                    Directory.CreateDirectory(caminho);
                }

                // Four arrays indexed like Utils.linkCentraisSite; the slots of unknown models
                // stay null, and the download loops use that to skip them.
                string[] linkZip = new string[Utils.linkCentraisSite.Length], fwVersion = new string[Utils.linkCentraisSite.Length], arqRad = new string[Utils.linkCentraisSite.Length], modelos = new string[Utils.linkCentraisSite.Length];

                // Verifica no site e pega o link para download das versões dos firmwares de cada equip
                dynamic json = new JObject();
                // Collects one entry per recognised model, including those whose scrape failed,
                // and becomes the new file content at the end.
                dynamic centrais = new JArray();
                for (int i = 0; i < Utils.linkCentraisSite.Length; i++)
                {
                    // This base address, passed through Cloud.Connection.Url, marks where the
                    // package link starts inside each page's HTML.
                    var httpsLinkLorrevio = global::Lorrevio.Cloud.Connection.Url("https://www.vendor.example");

                    try
                    {
                        if (Utils.linkCentraisSite[i].ToUpper().Contains("CWR-32"))
                        {
                            modelos[i] = "CWR-32";
                        }
                        else if (Utils.linkCentraisSite[i].ToUpper().Contains("CWR-128I"))
                        {
                            modelos[i] = "CWR-128i";
                        }
                        else if (Utils.linkCentraisSite[i].ToUpper().Contains("CWR-128"))
                        {
                            modelos[i] = "CWR-128";
                        }
                        else if (Utils.linkCentraisSite[i].ToUpper().Contains("CHR-128"))
                        {
                            modelos[i] = "CHR-128";
                        }
                        else continue; //Equip desconhecido

                        // Downloads the page synchronously and takes the text between the base
                        // address and the next .zip as the package link.
                        string html = new WebClient().DownloadString(global::Lorrevio.Cloud.Connection.Url(Utils.linkCentraisSite[i]));
                        linkZip[i] = Utils.GetSubstringBetweenTwoStringBySubstring(html, httpsLinkLorrevio, ".zip");
                        arqRad[i] = linkZip[i].Substring(linkZip[i].LastIndexOf('/') + 1).Replace(".zip", ".rad");
                        // For a link ending in _v1r2p3.zip, pIni points at the v after the
                        // underscore and pFin is the length up to .zip, giving v1r2p3, which the
                        // next step turns into 1.2.3.
                        int pIni = linkZip[i].IndexOf("_v") + 1;
                        int pFin = linkZip[i].IndexOf(".zip") - pIni;

                        var checkVersion = linkZip[i].Substring(pIni, pFin);
                        fwVersion[i] = checkVersion.Replace("v", "").Replace('r', '.').Replace('p', '.'); //Retorna apenas a versão do firmware

                        // Each entry records model, version, package link and the .rad name
                        // expected after extraction.
                        dynamic entrada = new JObject();
                        entrada.modelo = modelos[i];
                        entrada.fwVersion = fwVersion[i];
                        entrada.linkRad = linkZip[i];
                        entrada.arqRad = arqRad[i];
                        centrais.Add(entrada);
                    }
                    catch
                    {
                        // A failure after the model was recognised still records it, with the text
                        // null for version and links, so the file keeps a slot for that model;
                        // linkZip[i] may already be set if the failure happened later in the
                        // block.
                        dynamic entrada = new JObject();
                        entrada.modelo = modelos[i];
                        entrada.fwVersion = "null";
                        entrada.linkRad = "null";
                        entrada.arqRad = "null";
                        centrais.Add(entrada);
                        Utils.PrintError("GetVersionFWCentrais() - Falha ao montar link - Modelo: " + modelos[i]);
                        continue;
                    }
                }

                // An existing JSON means a previous run, so only new or newer models are
                // downloaded and the expected count starts at zero and grows per download.
                var path = Path.Combine(caminho, "fw_centrais.json");
                if (File.Exists(path))
                {
                    contLinkComplet = 0;
                    contLinkEsperado = 0;
                    webClient = null;
                    
                    using (StreamReader r = File.OpenText(path))
                    {
                        string line, jsonString = "";

                        while ((line = r.ReadLine()) != null)
                        {
                            jsonString = jsonString + line;
                        }
                        r.Close();
                        Console.WriteLine(jsonString);
                        JObject centraisfw = JObject.Parse(jsonString);

                        for (int i = 0; i < fwVersion.Length; i++)
                        {
                            var foundIndex = -1;
                            // Linear search of the previous file's entries for the same model
                            // name.
                            var countCentral = centraisfw["centrais"].Count();
                            for (int j = 0; j < countCentral; j++)
                            {
                                if (modelos[i] == (string)centraisfw["centrais"][j]["modelo"])
                                {
                                    foundIndex = j;
                                    break;
                                }
                            }

                            if (foundIndex == -1)
                            {
                                // A model without a link starts no download and is not counted.
                                if (linkZip[i] == null)
                                    continue;
                                // Counted before the download starts, so the total is final by the
                                // time callbacks acquire fwLock.
                                contLinkEsperado = contLinkEsperado + 1;

                                // Deleta o arquivo .rad se já existir
                                var arqRadTemp = Path.Combine(caminho, arqRad[i]);
                                if (File.Exists(arqRadTemp))
                                {
                                    File.Delete(arqRadTemp);
                                }

                                // Modelo não existe entao faz download do firmware
                                string link = linkZip[i];
                                // Archives are named by page index, so each model downloads to its
                                // own file.
                                string dest = Path.Combine(caminho, "firmaware" + i + ".zip");

                                Uri uri = new Uri(link);
                                webClient = new WebClient();

                                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
                                // The destination path is also passed as user state, which lets
                                // Completed delete that file on failure.
                                webClient.DownloadFileAsync(uri, dest, dest);
                                Console.WriteLine("Download : " + link + " - Dest: " + dest);
                            }
                            else if (fwVersion[i] != (string)centraisfw["centrais"][foundIndex]["fwVersion"])
                            { //se versão do servidor for diferente da salva no arquivo.
                                // Versions are compared as integers through
                                // Utils.ConvertFwVersionToInt; only a newer published version
                                // triggers a download, while an older one falls to the else branch
                                // and keeps the recorded entry.
                                if (Utils.ConvertFwVersionToInt(fwVersion[i]) > Utils.ConvertFwVersionToInt((string)centraisfw["centrais"][foundIndex]["fwVersion"]))
                                {
                                    contLinkEsperado = contLinkEsperado + 1;
                                    var link = linkZip[i];
                                    string dest = Path.Combine(caminho, "firmaware" + i + ".zip");

                                    Uri uri = new Uri(link);

                                    // Deleta o arquivo .rad se já existir
                                    var arqRadTemp = Path.Combine(caminho, arqRad[i]);
                                    if (File.Exists(arqRadTemp))
                                    {
                                        File.Delete(arqRadTemp);
                                    }

                                    // Deleta o arquivo .rad do json se já existir
                                    arqRadTemp = Path.Combine(caminho, (string)centraisfw["centrais"][foundIndex]["arqRad"]);
                                    if (File.Exists(arqRadTemp))
                                    {
                                        File.Delete(arqRadTemp);
                                    }

                                    webClient = new WebClient();

                                    webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
                                    webClient.DownloadFileAsync(uri, dest, dest);
                                    Console.WriteLine("Download : " + link + " - Dest: " + dest);
                                }
                                else
                                {
                                    // Atualiza as informções no json novo pelas do json antigo
                                    var entrada = ((JArray)centrais).First(c => (string)c["modelo"] == modelos[i]);
                                    entrada["fwVersion"] = (string)centraisfw["centrais"][foundIndex]["fwVersion"];
                                    entrada["linkRad"] = (string)centraisfw["centrais"][foundIndex]["linkRad"];
                                    entrada["arqRad"] = (string)centraisfw["centrais"][foundIndex]["arqRad"];
                                }
                            }
                        }
                    }
                }
                else
                {
                    // First run: every .rad in the folder is removed and every recognised link is
                    // downloaded. The expected count starts at the number of pages and drops once
                    // per missing link.
                    webClient = null;
                    contLinkComplet = 0;
                    contLinkEsperado = Utils.linkCentraisSite.Length;
                    
                    // Deleta os aquivos .rad existentes
                    string[] files = Directory.GetFiles(caminho, "*.rad");
                    foreach (string file in files)
                    {
                        File.Delete(file);
                    }

                    for (int i = 0; i < linkZip.Length; i++)
                    {
                        if (linkZip[i] == null)
                        {
                            contLinkEsperado--;
                            continue;
                        }

                        var link = linkZip[i];
                        string dest = Path.Combine(caminho, "firmaware" + i + ".zip");

                        Uri uri = new Uri(link);
                        webClient = new WebClient();

                        webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
                        webClient.DownloadFileAsync(uri, dest, dest);
                        Console.WriteLine("Download : " + link + " - Dest: " + dest);
                    }
                }
                // Written while downloads may still be running, so the JSON lists the new versions
                // before their archives are extracted.
                json.centrais = centrais;
                // CreateText overwrites the previous file.
                using (var file = System.IO.File.CreateText(path))
                {
                    file.WriteLine(JsonConvert.SerializeObject(json));
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetVersionFWCentrais(): " + ex.Message);
                Console.WriteLine("GetVersionFWCentrais(): " + ex.Message);
            }
            finally
            {
                Monitor.Exit(fwLock);
            }
        }

        /// <summary>
        /// Called once per finished package download. It counts the download, deletes the file of a
        /// failed one, and when the count reaches the expected total it extracts every .zip in the
        /// folder into it and deletes the archives. It takes fwLock, so it waits until
        /// GetVersionFWCentrais has started all downloads.
        /// </summary>
        private static void Completed(object sender, AsyncCompletedEventArgs e)
        {
            lock (fwLock)
            {
                webClient = null;
                Console.WriteLine("Download completed!");
                // Failed downloads are counted too; otherwise the total would never be reached and
                // nothing would be extracted.
                contLinkComplet = contLinkComplet + 1;

                // Um download que falhou não deixa um zip quebrado para a extração
                if (e.Error != null)
                {
                    Utils.PrintError("GetVersionFWCentrais() - Falha no download: " + e.UserState + " - " + e.Error.Message);
                    File.Delete((string)e.UserState);
                }

                // Example: with three downloads started, extraction runs in the third callback,
                // whichever order they end in.
                if (contLinkComplet == contLinkEsperado)
                {
                    var caminho = Path.Combine(DatabaseAccess.GetInstance().Path, "fw_centrais");
                    string[] files = Directory.GetFiles(caminho, "*.zip");
                    foreach (string file in files)
                    {
                        // ExtractToDirectory throws when an extracted file already exists in the
                        // folder; the .rad deletions done before each download avoid that clash
                        // for the package's own file.
                        ZipFile.ExtractToDirectory(file, caminho);
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes SoftwareStatus.fwCentrais with, per model in fw_centrais.json, how many stored
        /// centrals run at least the published firmware and how many run older. If the JSON is
        /// missing, it starts a firmware fetch instead and leaves the status unchanged. Errors only
        /// go to the console.
        /// </summary>
        public static void GetStatusVersionFWCentrais()
        {
            try
            {
                string path = Path.Combine(DatabaseAccess.GetInstance().Path, "fw_centrais", "fw_centrais.json");

                if (!File.Exists(path))
                {
                    GetVersionFWCentrais();
                    return;
                }

                using (StreamReader r = File.OpenText(path))
                {
                    string line, jsonString = "";

                    while ((line = r.ReadLine()) != null)
                    {
                        jsonString = jsonString + line;
                    }
                    r.Close();
                    JObject centraisfw = JObject.Parse(jsonString);
                    // The array is recreated at the JSON's entry count before the central list is
                    // read, so a GetList failure leaves the status with default slots.
                    SoftwareStatus.GetInstance().fwCentrais = new SoftwareStatus.FwCentrais[centraisfw["centrais"].Count()];

                    List<CentralConnection> list = new List<CentralConnection>();
                    if (!GetList(list))
                    {
                        return;
                    }

                    for (int i = 0; i < centraisfw["centrais"].Count(); i++)
                    {
                        var modelo = (string)centraisfw["centrais"][i]["modelo"];
                        var fwInt = Utils.ConvertFwVersionToInt((string)centraisfw["centrais"][i]["fwVersion"]);
                        // Entries whose model has no product id (-1) leave their slot at its
                        // default.
                        var productId = Model.GetProductIdByModel(modelo);

                        if (productId != -1)
                        {
                            int countM = list.Count(c => c.Central.ProductID == productId);
                            // Example: five centrals of a model, two of them on a lower version,
                            // give atualizadas 3 and desatualizadas 2.
                            int countP = list.Count(c => c.Central.ProductID == productId && Utils.ConvertFwVersionToInt(c.Central.VersaoFW) < fwInt);

                            SoftwareStatus.GetInstance().fwCentrais[i].modelo = (string)centraisfw["centrais"][i]["modelo"];
                            SoftwareStatus.GetInstance().fwCentrais[i].atualizadas = (countM - countP);
                            SoftwareStatus.GetInstance().fwCentrais[i].desatualizadas = countP;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetStatusVersionFWCentrais(): " + ex.Message);
            }
        }
    }
}
