/*
 * Loads keywords from SQL Server through stored procedures on a connection the caller has already
 * opened, turning each result row into a Keyword object. Both methods read the same columns in the
 * same way and log any data-access error through ErrorHandler, returning null instead of throwing.
 * The connection is borrowed: the methods dispose their own command and reader but leave the
 * connection open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace WelviLor.KeywordOperations
{
    static class KeywordLoader
    {
        internal static Keyword LoadKeywordFromDatabase(int keywordId, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand();
            SqlDataReader reader = null;
            // Sixty seconds is the limit per command execution; a slower procedure raises a
            // SqlException, which is caught below.
            command.CommandTimeout = 60; // seconds

            Keyword keyword = null;

            try
            {
                command.Connection = connection;

                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetKeywordById";

                command.Parameters.Add("keywordId", SqlDbType.Int).Value = keywordId;

                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    // If the procedure returns more than one row, each pass overwrites keyword, so
                    // the last row wins; with no rows the method returns null.
                    while (reader.Read())
                    {
                        keyword = new Keyword();

                        keyword.id = reader.GetInt32(0);
                        // Column 1 is never read, and ClipId is always -1 for keywords built here.
                        keyword.ClipId = -1;
                        keyword.SegmentId = reader.GetInt32(2);
                        // A NULL user column becomes -1, so callers test for -1 rather than null;
                        // a row whose column 3 is NULL gives UserId -1.
                        keyword.UserId = reader.IsDBNull(3) ? -1 : reader.GetInt32(3);
                        keyword.KeywordString = reader.GetString(4);
                    }
                }
            }
            catch (NullReferenceException nre)
            {
                // Every caught failure is logged and turned into a null result, so callers cannot
                // tell an error from a missing keyword.
                ErrorHandler.LogMessage(nre.Message, false);
                keyword = null;
            }
            catch (SqlException sqle)
            {
                ErrorHandler.LogMessage(sqle.Message, false);
                keyword = null;
            }
            catch (InvalidOperationException ioe)
            {
                ErrorHandler.LogMessage(ioe.Message, false);
                keyword = null;
            }
            catch (IndexOutOfRangeException ior)
            {
                ErrorHandler.LogMessage(ior.Message, false);
                keyword = null;
            }
            finally
            {
                // The finally block runs on success and failure alike, releasing the command and,
                // if execution got that far, the reader; the connection stays open.
                command.Dispose();

                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return keyword;
        }

        internal static List<Keyword> LoadKeywordsForSegmentFromDatabase(int segmentId, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand();
            SqlDataReader reader = null;
            command.CommandTimeout = 60; // seconds

            List<Keyword> keywords = null;

            try
            {
                command.Connection = connection;

                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetAllKeywordsForSegment";

                command.Parameters.Add("SegmentId", SqlDbType.Int).Value = segmentId;

                reader = command.ExecuteReader();

                // The list is created only when rows exist, so a segment without keywords yields
                // null rather than an empty list, the same as an error.
                if (reader.HasRows)
                {
                    keywords = new List<Keyword>();

                    while (reader.Read())
                    {
                        Keyword keyword = new Keyword();

                        keyword.id = reader.GetInt32(0);
                        keyword.ClipId = -1;
                        keyword.SegmentId = reader.GetInt32(2);
                        keyword.UserId = reader.IsDBNull(3) ? -1 : reader.GetInt32(3);
                        keyword.KeywordString = reader.GetString(4);

                        keywords.Add(keyword);
                    }
                }
            }
            catch (NullReferenceException nre)
            {
                ErrorHandler.LogMessage(nre.Message, false);
                keywords = null;
            }
            catch (SqlException sqle)
            {
                ErrorHandler.LogMessage(sqle.Message, false);
                keywords = null;
            }
            catch (InvalidOperationException ioe)
            {
                ErrorHandler.LogMessage(ioe.Message, false);
                keywords = null;
            }
            catch (IndexOutOfRangeException ior)
            {
                ErrorHandler.LogMessage(ior.Message, false);
                keywords = null;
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

            return keywords;
        }
    }
}
