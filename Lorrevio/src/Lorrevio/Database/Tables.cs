/*
 * Creates and upgrades the SQLite schema. CreateTables makes the Central, EventosCentral,
 * ContaCentral and UsuariosMonitoramento tables when absent. It then probes each later column with
 * a SELECT, runs ALTER TABLE when a probe fails, and seeds an administrator into an empty users
 * table. UpdateCentralTable rebuilds Central from TABLE_CENTRAL inside one transaction when it
 * lacks macAddr, carrying the rows over. Both work on an open connection passed in by the caller.
 */
using System;
using System.Data.SQLite;
using Lorrevio.CommonLib;

namespace Lorrevio.Database
{
    class Tables
    {
        #region Strings de criação das tabelas

        /// <summary>
        /// Column list for Central used by the rebuild; keep it in step with the CREATE TABLE in
        /// CreateTables, since each path creates Central on its own.
        /// </summary>
        const string TABLE_CENTRAL = @"
                idCentral INTEGER PRIMARY KEY AUTOINCREMENT,
                idProduto INTEGER UNSIGNED NOT NULL,
                idModIpCentral INTEGER NOT NULL DEFAULT -1,
                uidCentral VARCHAR(24) NOT NULL,
                apelido VARCHAR(32) NULL,
                versaoHard VARCHAR(45) NULL,
                versaoFirm VARCHAR(45) NULL,
                connectionGPRS TIMESTAMP NULL,
                versaoFirmGPRS VARCHAR(45) NULL,
                macAddr VARCHAR(17) NULL,
                lastConnection TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP";

        #endregion

        #region Métodos de atualização das tabelas

        /// <summary>
        /// Errors are logged, not thrown. A SQLiteException also triggers a ROLLBACK, so a
        /// half-done rebuild leaves the old table in place.
        /// </summary>
        public static void UpdateCentralTable(SQLiteConnection conn)
        {
            try
            {
                using (SQLiteCommand command = conn.CreateCommand())
                {
                    // checa se a tabela Central é antiga
                    command.CommandText = "SELECT COUNT(*) AS count FROM pragma_table_info('Central') WHERE name = 'macAddr'";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read() == true)
                        {
                            int count = Convert.ToInt32(reader["count"]);
                            // The reader must be closed before the same command runs the migration
                            // statements.
                            reader.Close();

                            // Already migrated: nothing to do, and no transaction has been opened.
                            if (count > 0)
                                return;

                            // Moves the current table aside and creates the new one. BEGIN runs
                            // first, so a failure here or in the following statements is undone by
                            // the ROLLBACK in the catch.
                            command.CommandText = @"BEGIN TRANSACTION;
                        ALTER TABLE Central RENAME TO Central_tmp;
                        CREATE TABLE Central(" + TABLE_CENTRAL + ");";
                            command.ExecuteNonQuery();
                            // copia todas as colunas que a tabela antiga já tem
                            command.CommandText = "SELECT group_concat(name) FROM pragma_table_info('Central_tmp') WHERE name IN (SELECT name FROM pragma_table_info('Central'))";
                            // Comma-separated names found in both tables, e.g.
                            // "idCentral,idProduto,uidCentral" when the old table had only those.
                            // Columns only in the new table get their defaults, such as -1 for
                            // idModIpCentral.
                            var colunas = (string)command.ExecuteScalar();
                            // idCentral is copied too, so existing idCentral values are kept.
                            command.CommandText = " INSERT INTO Central(" + colunas + ")" +
                            @" SELECT " + colunas + " FROM Central_tmp;";
                            command.ExecuteNonQuery();
                            // Columns that exist only in the old table are discarded with it.
                            command.CommandText = @"DROP TABLE Central_tmp;";
                            command.ExecuteNonQuery();
                            command.CommandText = @"COMMIT";
                            command.ExecuteNonQuery();

                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                Utils.PrintError(ex.Message);
                Utils.PrintError(ex.StackTrace);

                using (SQLiteCommand command = conn.CreateCommand())
                {
                    command.CommandText = "ROLLBACK";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError(ex.Message);
                Utils.PrintError(ex.StackTrace);
            }
        }

        #endregion

        /// <summary>
        /// Each step checks first, so running this again on an up-to-date database changes nothing.
        /// Unlike UpdateCentralTable, errors from CREATE or ALTER reach the caller.
        /// </summary>
        public static void CreateTables(SQLiteConnection conn)
        {
            using (SQLiteCommand command = conn.CreateCommand())
            {
                // Same columns as TABLE_CENTRAL; SQLite does not enforce VARCHAR lengths.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS Central(
                idCentral INTEGER PRIMARY KEY AUTOINCREMENT,
                idProduto INTEGER UNSIGNED NOT NULL,
                idModIpCentral INTEGER NOT NULL DEFAULT -1,
                uidCentral VARCHAR(24) NOT NULL,
                apelido VARCHAR(32) NULL,
                versaoHard VARCHAR(45) NULL,
                versaoFirm VARCHAR(45) NULL,
                connectionGPRS TIMESTAMP NULL,
                versaoFirmGPRS VARCHAR(45) NULL,
                macAddr VARCHAR(17) NULL,
                lastConnection TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP)";
                command.ExecuteNonQuery();

                // counter defaults to -1, and timestampCentral stays NULL unless a value is given.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS EventosCentral(" +
                    "idEvento INTEGER PRIMARY KEY AUTOINCREMENT," +
                    "idCentral INTEGER NOT NULL, " +
                    "estampa TIMESTAMP NOT NULL," +
                    "conta VARCHAR(4) NOT NULL," +
                    "codEvento VARCHAR(4)  NOT NULL," +
                    "zona INTEGER UNSIGNED  NOT NULL," +
                    "particao INTEGER UNSIGNED  NULL," +
                    "confirmacao INTEGER NOT NULL DEFAULT 0," +
                    "counter INTEGER NOT NULL DEFAULT -1," +
                    "timestampCentral INTEGER(4) " +
                    ")";
                command.ExecuteNonQuery();

                // One account per central and partition; a second row for the same pair violates
                // the UNIQUE constraint.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS ContaCentral(
                idCentral INTEGER NOT NULL,
                particao INTEGER NOT NULL,
                conta CHAR(4) NOT NULL,
                updatedAt TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                UNIQUE(idCentral, particao))";
                command.ExecuteNonQuery();


                bool columnOk = false;
                // Selecting a missing column throws, so a successful probe means the column is
                // already there. An empty table still succeeds, and LIMIT 1 keeps the probe cheap.
                command.CommandText = "SELECT counter FROM EventosCentral LIMIT 1";
                //checa se a tabela precisa de update
                try
                {
                    // Any exception here is read as a missing column.
                    command.ExecuteScalar();
                    columnOk = true;
                }
                catch (Exception) { }
                //atualiza eventos Central
                if (!columnOk)
                {
                    // SQLite adds a NOT NULL column only when it has a non-null default, hence
                    // DEFAULT -1; existing rows get -1.
                    command.CommandText = "ALTER TABLE EventosCentral ADD COLUMN counter INTEGER NOT NULL DEFAULT -1";
                    command.ExecuteNonQuery();
                }
                columnOk = false;
                command.CommandText = "SELECT idModIpCentral FROM Central LIMIT 1";
                //checa se a tabela precisa de update
                try
                {
                    command.ExecuteScalar();
                    columnOk = true;
                }
                catch (Exception) { }
                if (!columnOk)
                {
                    // Existing centrals get -1, which Model.GetModelModuloIp turns into an empty
                    // label.
                    command.CommandText = "ALTER TABLE Central ADD COLUMN idModIpCentral INTEGER NOT NULL DEFAULT -1";
                    command.ExecuteNonQuery();
                }

                columnOk = false;
                command.CommandText = "SELECT versaoFirmGPRS FROM Central LIMIT 1";
                //checa se a tabela precisa de update
                try
                {
                    command.ExecuteScalar();
                    columnOk = true;
                }
                catch (Exception) { }
                if (!columnOk)
                {
                    // Added as nullable, so existing rows hold NULL.
                    command.CommandText = "ALTER TABLE Central ADD COLUMN versaoFirmGPRS VARCHAR(45)";
                    command.ExecuteNonQuery();
                }

                columnOk = false;
                command.CommandText = "SELECT connectionGPRS FROM Central LIMIT 1";
                //checa se a tabela precisa de update
                try
                {
                    command.ExecuteScalar();
                    columnOk = true;
                }
                catch (Exception) { }
                if (!columnOk)
                {
                    command.CommandText = "ALTER TABLE Central ADD COLUMN connectionGPRS TIMESTAMP NULL";
                    command.ExecuteNonQuery();
                }

                columnOk = false;
                command.CommandText = "SELECT timestampCentral FROM EventosCentral LIMIT 1";
                //checa se a tabela precisa de update
                try
                {
                    command.ExecuteScalar();
                    columnOk = true;
                }
                catch (Exception) { }
                if (!columnOk)
                {
                    // Existing events get NULL in timestampCentral.
                    command.CommandText = "ALTER TABLE EventosCentral ADD COLUMN timestampCentral INTEGER(4)";
                    command.ExecuteNonQuery();
                }

                //Create Users Table
                command.CommandText = @"CREATE TABLE IF NOT EXISTS UsuariosMonitoramento(
                idUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
                tipoUsuario VARCHAR(32) NOT NULL,
                login VARCHAR(32) NOT NULL ,
                senhaCriptografada VARCHAR(32) NOT NULL ,
                nome VARCHAR(40) NOT NULL ,
                loginAtivo INTEGER NOT NULL DEFAULT 0,
                LoginValidade TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL
            )";
                // loginAtivo defaults to 0 and LoginValidade to the insert time unless given.
                command.ExecuteNonQuery();

                // Starts at 1 so that, without a row from COUNT, no user is seeded.
                int dataCount = 1;
                command.CommandText = "SELECT COUNT(*) FROM UsuariosMonitoramento";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        reader.Read();
                        // The column is read by its literal name "COUNT(*)", which is how SQLite
                        // names an unaliased count.
                        dataCount = Convert.ToInt32(reader["COUNT(*)"]);
                    }
                }

                // Only an empty table is seeded, so an existing administrator or edited login is
                // never overwritten.
                if (dataCount == 0)
                {
                    command.CommandText = "INSERT INTO UsuariosMonitoramento( tipoUsuario, login, senhaCriptografada, nome)" +
                    "VALUES (@tipoUser , @login, @senha, @nome)";

                    // Values are bound as parameters; tipoUsuario and nome are both
                    // "Administrador".
                    command.Parameters.AddWithValue("@tipoUser", "Administrador");
                    command.Parameters.AddWithValue("@login", "admin");
                    command.Parameters.AddWithValue("@senha", "JFISnyJKkE/qve2cdsz3klI1FGoPHy8iJm6621UJ5LOqJSWB");
                    command.Parameters.AddWithValue("@nome", "Administrador");
                    command.ExecuteNonQuery();

                    // Also records the admin login in the passwds file through
                    // Utils.gravaFilePasswds, replacing any earlier line for it.
                    Utils.gravaFilePasswds("1234", "admin");
                }
            }
        }
    }
}
