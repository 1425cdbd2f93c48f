/*
 * Reads and updates monitoring users in UsuariosMonitoramento through the shared connection, with
 * any failure reported as null or false instead of an exception.
 */
using CommonLib.Models;
using System.Data.SQLite;
using System;

namespace Lorrevio.Database
{
    public class UserController
    {
        /// <summary>
        /// Returns null both for an unknown login and for any exception, so callers cannot tell the
        /// two apart. Login is copied from the argument, and Password holds the senhaCriptografada
        /// column text unchanged; no hashing or comparison happens here.
        /// </summary>
        public static User GetUser(string user)
        {
            try
            {
                using (var command = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    command.CommandText = "SELECT idUsuario, login, senhaCriptografada, tipoUsuario FROM UsuariosMonitoramento WHERE login = @login";

                    command.Parameters.AddWithValue("@login", user);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                            return null;

                        reader.Read();
                        return new User
                        {
                            IdUser = Convert.ToInt64(reader["idUsuario"]),
                            Login = user,
                            Password = reader["senhaCriptografada"].ToString(),
                            Privileges = reader["tipoUsuario"].ToString()
                        };
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the login, password and type of the row with user.IdUser; returns true even
        /// when no row has that id, and false on any exception.
        /// </summary>
        public static bool UpdateUser(User user)
        {
            try
            {
                using (var updateUser = DatabaseAccess.GetInstance().GetConnection().CreateCommand())
                {
                    // The line break and spaces inside the statement are whitespace to SQLite and
                    // change nothing.
                    updateUser.CommandText = "UPDATE UsuariosMonitoramento SET login = @login, senhaCriptografada = @pass, tipoUsuario = @tipo\r\n                        WHERE idUsuario = @idUser";
                    updateUser.Parameters.AddWithValue("@login", user.Login);
                    updateUser.Parameters.AddWithValue("@pass", user.Password);
                    updateUser.Parameters.AddWithValue("@tipo", user.Privileges);
                    updateUser.Parameters.AddWithValue("@idUser", user.IdUser);
                    updateUser.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
