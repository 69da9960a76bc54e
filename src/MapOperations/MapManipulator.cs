/*
 * Reads and stores a user's map text through the GetMap and SaveMap stored procedures on a
 * caller-supplied open connection. GetUsersMap reports failure as an empty string and SaveUsersMap
 * as false, both after logging through ErrorHandler; the connection is left open for the caller.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace WelviLor.MapOperations
{
    static class MapManipulator
    {
        internal static string GetUsersMap(int userDbId, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand();
            SqlDataReader reader = null;
            // Sixty-second timeout per execution; exceeding it raises a SqlException that is
            // logged and yields an empty map.
            command.CommandTimeout = 60; // seconds

            string map = string.Empty;

            try
            {
                command.Connection = connection;

                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetMap";

                command.Parameters.Add("userId", SqlDbType.Int).Value = userDbId;

                reader = command.ExecuteReader();

                // Only the first row's first column is read; with no rows the result stays empty,
                // which matches what an error yields.
                if (reader.HasRows)
                {
                    reader.Read();

                    map = reader.GetString(0);
                }
            }
            catch (NullReferenceException nre)
            {
                ErrorHandler.LogMessage(nre.Message, false);
                map = string.Empty;
            }
            catch (SqlException sqle)
            {
                ErrorHandler.LogMessage(sqle.Message, false);
                map = string.Empty;
            }
            catch (InvalidOperationException ioe)
            {
                ErrorHandler.LogMessage(ioe.Message, false);
                map = string.Empty;
            }
            catch (IndexOutOfRangeException ior)
            {
                ErrorHandler.LogMessage(ior.Message, false);
                map = string.Empty;
            }
            finally
            {
                command.Dispose();

                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return map;
        }

        internal static bool SaveUsersMap(int userDbId, string map, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand();
            command.CommandTimeout = 60; // seconds

            bool retVal = false;

            try
            {
                command.Connection = connection;

                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "SaveMap";

                command.Parameters.Add("userId", SqlDbType.Int).Value = userDbId;

                // SqlDbType.Text carries the map as non-Unicode text of any length.
                command.Parameters.Add("map", SqlDbType.Text).Value = map;

                // The timestamp is the local clock at call time, not UTC.
                command.Parameters.Add("insertDate", SqlDbType.DateTime).Value = DateTime.Now;

                //add a parameter to indicate the return value of the stored procedure
                SqlParameter returnValue = new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
                returnValue.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(returnValue);

                // The return value parameter is filled only once ExecuteNonQuery has completed, so
                // it must be read afterwards.
                command.ExecuteNonQuery();

                //cast the return value of the store procedure to an int and check that it is equal to 0
                int success = (int)returnValue.Value;

                // Only a procedure return code of 0 counts as success; a return of 1, for example,
                // leaves retVal false without logging anything.
                if (success == 0)
                    retVal = true;
            }
            catch (InvalidOperationException ioe)
            {
                // Unlike the reader methods, a SqlException is not caught here and reaches the
                // caller after the command is disposed.
                ErrorHandler.LogMessage(ioe.Message, false);
                retVal = false;
            }
            catch (InvalidCastException ice)
            {
                ErrorHandler.LogMessage(ice.Message, false);
                retVal = false;
            }
            finally
            {
                command.Dispose();
            }

            return retVal;
        }
    }
}
