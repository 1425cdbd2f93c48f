/*
 * Persists alarm events from centrals in the EventosCentral table and tracks delivery through the
 * confirmacao flag, 0 for pending and 1 for delivered. SaveEventToDB inserts an event and hands
 * back its new id, MarkAsDelivered sets the flag, and LoadEventsFromDB refills a queue with
 * pending events in insertion order. The listing methods rebuild events from rows through
 * MountEvent, and DeleteEventsBefore purges old rows after writing them to a text backup. Saving,
 * acknowledging and purging are serialized by one lock, while the reads run without it on the same
 * shared connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net.Sockets;
using Lorrevio.CommonLib;

namespace Lorrevio.Database
{
    public class EventController
    {
        /// <summary>
        /// Held by SaveEventToDB, MarkAsDelivered and DeleteEventsBefore, so an insert and the read
        /// of its id, or a purge and its backup, never interleave with another of these.
        /// </summary>
        private static readonly object eventLock = new object();

        /// <summary>
        /// Returns true only when a central with the event's Uuid exists and the insert succeeds,
        /// and then writes the new idEvento into evento.IdEvento. An unknown central returns false
        /// without logging; any exception is logged and also returns false.
        /// </summary>
        public static bool SaveEventToDB(ref Evento evento, int confirmado)
        {
            // Stays 0 when no central row matches, which the check below treats as not found.
            var idCentral = 0;

            try
            {
                lock (eventLock)
                {
                    // Seconds since the Unix epoch in UTC; Convert.ToInt64 rounds the fraction to
                    // the nearest whole second, so 12.6 becomes 13.
                    var unixTimestamp = Convert.ToInt64(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);

                    using (var cmdCentral = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        cmdCentral.CommandText = "SELECT idCentral FROM CENTRAL WHERE uidCentral = @uid";
                        cmdCentral.Parameters.AddWithValue("@uid", evento.Uuid);

                        using (SQLiteDataReader readerCentral = cmdCentral.ExecuteReader())
                        {

                            // HasRows guards the Read so an unknown uuid leaves idCentral at 0
                            // instead of reading from an empty result.
                            if (readerCentral.HasRows)
                            {
                                readerCentral.Read();
                                idCentral = Convert.ToInt32(readerCentral["idCentral"]);
                            }
                        }

                        if (idCentral > 0)
                        {
                            //idCentral, estampa, conta (4), evento, particao, zona, confirmacao, counter
                            cmdCentral.CommandText = "INSERT INTO EventosCentral( idCentral, estampa, conta, codEvento, particao, zona, confirmacao, counter, timestampCentral)" +
                                 "VALUES (@IdCentral , @estampa, @conta, @codevento, @particao, @zona, @confirmacao, @counter, @timestampCentral)";
                            cmdCentral.Parameters.AddWithValue("@IdCentral", idCentral);
                            // estampa is the server's save time written as UTC text; MountEvent
                            // later turns this text back into Timestamp, so the device's own time
                            // is kept only in timestampCentral.
                            cmdCentral.Parameters.AddWithValue("@estampa", DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).ToString("yyyy-MM-dd HH:mm:ss"));
                            cmdCentral.Parameters.AddWithValue("@conta", evento.Conta);
                            cmdCentral.Parameters.AddWithValue("@codevento", evento.Event);
                            cmdCentral.Parameters.AddWithValue("@particao", evento.Particao);
                            cmdCentral.Parameters.AddWithValue("@zona", evento.Zona);
                            // confirmado is stored as given; 0 makes the event a candidate for
                            // LoadEventsFromDB.
                            cmdCentral.Parameters.AddWithValue("@confirmacao", confirmado);
                            cmdCentral.Parameters.AddWithValue("@counter", evento.EventCounter);
                            // A negative device timestamp is stored as null instead of the number.
                            if (evento.Timestamp >= 0)
                                cmdCentral.Parameters.AddWithValue("@timestampCentral", evento.Timestamp);
                            else
                                cmdCentral.Parameters.AddWithValue("@timestampCentral", null);

                            cmdCentral.ExecuteNonQuery();

                            // Identificador do último evento inserido
                            cmdCentral.CommandText = "SELECT MAX(idEvento) FROM EventosCentral";
                            // The id is taken as the largest idEvento in the table; the lock keeps
                            // other saves in this class from inserting between the insert and this
                            // read.
                            evento.IdEvento = Convert.ToInt64(cmdCentral.ExecuteScalar());

                            return true;
                        }
                    }
                }
            }

            catch (Exception e)
            {
                Utils.PrintError("Falha-Evento-DataBase - SaveEventToDB(): Falha ao inserir o evento - " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Sets confirmacao to 1 for the given id and returns true even when no row has that id;
        /// only an exception gives false, after being logged.
        /// </summary>
        public static bool MarkAsDelivered(long idEvento)
        {
            try
            {
                lock (eventLock)
                {
                    using (var cmdCentral = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                    {
                        cmdCentral.CommandText = "UPDATE EventosCentral SET confirmacao = 1 WHERE idEvento = @IdEvento";
                        cmdCentral.Parameters.AddWithValue("@IdEvento", idEvento);

                        cmdCentral.ExecuteNonQuery();
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Utils.PrintError($"Falha-Evento-DataBase - MarkAsDelivered(): Falha ao gravar ack do evento - {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Fills the fields shared by all event types from the current row. Timestamp is rebuilt
        /// from the estampa text as seconds since the epoch, so it is the save time rather than the
        /// device's timestampCentral. Uuid is filled only when the query returned a uidCentral
        /// column, which happens only in the queries that join Central.
        /// </summary>
        private static void MountEvent(SQLiteDataReader reader, IEvento evt)
        {
            evt.IdEvento = Int64.Parse(reader["idEvento"].ToString());
            evt.Conta = reader["conta"].ToString();
            evt.Event = reader["codEvento"].ToString();
            evt.Zona = Convert.ToUInt32(reader["zona"]);
            evt.Particao = Convert.ToUInt32(reader["particao"]);
            evt.Timestamp = Convert.ToInt64(Convert.ToDateTime(reader["estampa"].ToString()).Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
            evt.Uuid = Utils.HasColumn(reader, "uidCentral") ? reader["uidCentral"].ToString() : null;
        }

        /// <summary>
        /// Adds every undelivered event whose central still has a row in Central, lowest id first,
        /// as Evento objects with Uuid set. On an error the message is logged and events already
        /// added stay in the queue; Add blocks while a bounded queue is full.
        /// </summary>
        public static void LoadEventsFromDB(BlockingCollection<Evento> queue)
        {
            try
            {
                using (var cmd = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    cmd.CommandText = "SELECT eve.idEvento, cen.idCentral, cen.uidCentral, eve.estampa, eve.conta, eve.codEvento, eve.particao, eve.zona " +
                                      "FROM EventosCentral eve, Central cen " +
                                      "WHERE eve.idCentral = cen.idCentral AND eve.confirmacao = 0 " +
                                      "ORDER BY eve.idEvento";

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Evento evt = new Evento();
                            MountEvent(reader, evt);
                            queue.Add(evt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.PrintError("LoadEventosFromDB(): " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when this central already has an event with the same counter; a database
        /// error also returns false, so false does not tell a missing match from a failure.
        /// </summary>
        public static bool VerifyEventCounterCentral(int idCentral, int evtCounter)
        {
            try
            {
                using (var eventCounter = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    eventCounter.CommandText = "SELECT COUNT(*) FROM EventosCentral WHERE idCentral = @idCentral AND counter =  @evtcounter;";
                    eventCounter.Parameters.AddWithValue("@idCentral", idCentral);
                    eventCounter.Parameters.AddWithValue("@evtcounter", evtCounter);

                    var count = Convert.ToInt32(eventCounter.ExecuteScalar());
                    if (count != 0)
                        return true;
                    else
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the newest events across all centrals, at most limit of them, each joined to its
        /// central for macAddr and apelido; returns null on any error, after logging it.
        /// </summary>
        public static List<EventWithAck> GetEvents(uint limit)
        {
            try
            {
                var listOfEvents = new List<EventWithAck>();

                using (var cmd = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    // SELECT * brings the columns of both tables; idCentral appears twice but
                    // holds the same value on both sides of the join.
                    cmd.CommandText = "SELECT * FROM EventosCentral evt, Central c WHERE evt.idCentral = c.idCentral ORDER BY idEvento DESC LIMIT @limit";
                    cmd.Parameters.AddWithValue("@limit", limit);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            EventWithAck evt = new EventWithAck();
                            MountEvent(reader, evt);
                            evt.IdCentral = Convert.ToInt64(reader["idCentral"]);
                            // Any confirmacao above 0 counts as delivered.
                            evt.IsDelivered = Convert.ToInt32(reader["confirmacao"]) > 0 ? true : false;
                            evt.MacAddr = reader["macAddr"].ToString();
                            evt.Apelido = reader["apelido"].ToString();
                            listOfEvents.Add(evt);
                        }
                        return listOfEvents;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Joins the caller's transaction and lets exceptions reach it, like
        /// ContaController.DeleteContas.
        /// </summary>
        public static void DeleteEventosFromCentral(int idCentral, SQLiteTransaction transaction)
        {
            using (var sqlVer = new SQLiteCommand("DELETE FROM EventosCentral WHERE idCentral = @idCentral", DatabaseAccess.GetInstance().GetConnection(), transaction))
            {
                sqlVer.Parameters.AddWithValue("@idCentral", idCentral);
                sqlVer.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes a header and one tab-separated line per event; particao is zero-padded to two
        /// digits and zona to three, so partition 1 and zone 7 print as 01 and 007, and the central
        /// and event ids are right-aligned in seven characters.
        /// </summary>
        public static void BackupEventos(StreamWriter file, List<EventWithAck> events)
        {
            file.WriteLine("Lista de eventos");
            file.WriteLine($"Central\tData       Hora     Counter\tConta\tEvento\tPart\tZona");

            events.ForEach(evt =>
            {
                var date = Utils.UnixTimeStampToDateTime(evt.Timestamp).ToString("dd/MM/yyyy HH:mm:ss");

                file.WriteLine("{0,7}\t{1}\t{2,7}\t{3}\t{4}\t{5:D2}\t\t{6:D3}",
                    evt.IdCentral, date, evt.IdEvento, evt.Conta, evt.Event, evt.Particao, evt.Zona);
            });
        }

        /// <summary>
        /// Has no catch, so an error reaches DeleteEventsBefore, which rolls back. It runs on the
        /// shared connection while that method's transaction is open, and its events have Uuid null
        /// because Central is not joined.
        /// </summary>
        private static List<EventWithAck> GetEventsBeforeDate(DateTime date)
        {
            var listOfEvents = new List<EventWithAck>();

            using (var cmd = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM EventosCentral WHERE estampa < @date";
                cmd.Parameters.AddWithValue("@date", date);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        EventWithAck evt = new EventWithAck();
                        MountEvent(reader, evt);
                        evt.IdCentral = Convert.ToInt64(reader["idCentral"]);
                        evt.IsDelivered = Convert.ToInt32(reader["confirmacao"]) > 0 ? true : false;
                        listOfEvents.Add(evt);
                    }
                    return listOfEvents;
                }
            }
        }

        /// <summary>
        /// Returns the number of rows deleted, 0 when no event is older than date, and -1 after
        /// logging when any step fails and the transaction is rolled back.
        /// </summary>
        public static int DeleteEventsBefore(DateTime date)
        {
            // The transaction begins under the lock, so an event saved meanwhile is not inside it.
            lock (eventLock)
            {
                using (var trans = DatabaseAccess.GetInstance().GetConnection().BeginTransaction())
                {
                    try
                    {
                        var tempFolder = System.IO.Path.GetTempPath();
                        // The report goes to a temp file first and is added to the backup folder
                        // only after the delete has run.
                        var file = tempFolder + System.Guid.NewGuid().ToString() + ".log";

                        // The backup list uses the same estampa < date condition as the delete
                        // below.
                        var events = GetEventsBeforeDate(date);

                        if (events.Count == 0)
                        {
                            trans.Rollback();
                            // With nothing older than date, the empty transaction is rolled back
                            // and no backup file is written.
                            return 0;
                        }

                        // The writer is disposed before the file is read so that it is flushed and
                        // closed.
                        using (var writer = new StreamWriter(file))
                        {
                            BackupEventos(writer, events);
                        }

                        using (var sqlVer = new SQLiteCommand("DELETE FROM EventosCentral WHERE estampa < @date", DatabaseAccess.GetInstance().GetConnection(), trans))
                        {
                            sqlVer.Parameters.AddWithValue("@date", date);
                            var affected = sqlVer.ExecuteNonQuery();

                            // yyy prints the year with at least three digits, so a four-digit year
                            // appears in full; the backup file is named after the cutoff date.
                            var dateFormated = date.ToString("yyy-MM-dd");
                            var directory = System.IO.Path.Combine(DatabaseAccess.GetInstance().Path, "backup");
                            var name = $"eventos {dateFormated}.log";

                            if (!Directory.Exists(directory))
                                Directory.CreateDirectory(directory);

                            // A second purge with the same date adds its list to that date's backup.
                            File.AppendAllText(System.IO.Path.Combine(directory, name), File.ReadAllText(file));
                            // The temporary copy is removed once its text has been appended.
                            File.Delete(file);

                            // The commit comes after the backup, so a failed backup leaves the rows in
                            // the table.
                            trans.Commit();
                            return affected;
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.PrintError(e.Message);
                    }

                    // Reached only from the catch, since every successful path returns earlier.
                    trans?.Rollback();
                    return -1;
                }
            }
        }

        /// <summary>
        /// Returns every event of one central in insertion order, an empty list for a central with
        /// none, and null after logging on error; Uuid stays null because Central is not joined.
        /// </summary>
        public static List<EventWithAck> GetEventsFromCentral(int id)
        {
            try
            {
                var listOfEvents = new List<EventWithAck>();

                using (var cmd = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM EventosCentral WHERE idCentral = @idCentral ORDER BY idEvento ASC";
                    cmd.Parameters.AddWithValue("@idCentral", id);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            EventWithAck evt = new EventWithAck();
                            MountEvent(reader, evt);
                            evt.IdCentral = Convert.ToInt64(reader["idCentral"]);
                            evt.IsDelivered = Convert.ToInt32(reader["confirmacao"]) > 0 ? true : false;
                            listOfEvents.Add(evt);
                        }
                        return listOfEvents;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
                return null;
            }
        }
    }
}
