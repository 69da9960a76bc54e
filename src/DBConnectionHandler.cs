/*
 * Opens and closes SQL Server connections for the rest of the program, logging any failure through
 * ErrorHandler before rethrowing it, so callers still see the exception.
 */
using System;
using System.Data.SqlClient;

namespace WelviLor
{
    static class DBConnectionHandler
    {
        /// <summary>
        /// The caller owns the returned open connection and should hand it to CloseDBConnection
        /// when done with it.
        /// </summary>
        internal static SqlConnection OpenDBConnection(string connectionString)
        {
            SqlConnection connection = new SqlConnection(connectionString);

            try
            {
                connection.Open();

                return connection;
            }
            catch (InvalidOperationException ioe)
            {
                // The connection is disposed before rethrowing because the caller never receives
                // it and could not release it otherwise.
                connection.Dispose();
                ErrorHandler.LogMessage(ioe.Message, false);
                throw;
            }
            catch (SqlException sqle)
            {
                connection.Dispose();
                ErrorHandler.LogMessage(sqle.Message, false);
                throw;
            }
        }

        internal static void CloseDBConnection(SqlConnection connection)
        {
            try
            {
                connection.Close();
                connection.Dispose();
            }
            catch (SqlException sqle)
            {
                ErrorHandler.LogMessage(sqle.Message, false);
                throw;
            }
        }
    }
}
