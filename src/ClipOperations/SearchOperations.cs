/*
 * Runs the GetSegmentIdsByKeyword stored procedure for one keyword and user, and collects the
 * first column of every returned row as a list of segment ids. The connection comes from the
 * caller already open and is left open; only the command and reader are disposed here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace WelviLor.ClipOperations
{
    // This class searches by keyword and returns a list of matching segment ids for each keyword match.
    internal static class SearchOperations
{
        // This returns a list of segment ids for the keyword match.
        internal static List<int> SearchSegmentIdsByKeyword( int userDbId, string keyword, SqlConnection connection )
        {
            SqlCommand Command = new SqlCommand();
            SqlDataReader Reader = null;
            Command.CommandTimeout = 60;
            List<int> segIds = new List<int>();

            try
            {
                Command.Connection = connection;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "GetSegmentIdsByKeyword";

                // Declared as VarChar(64); the keyword search that calls this rejects longer
                // strings before reaching here.
                Command.Parameters.Add( "keyword", SqlDbType.VarChar, 64 ).Value = keyword;
                Command.Parameters.Add( "userId", SqlDbType.Int ).Value = userDbId;
                Reader = Command.ExecuteReader();

                // No matching rows leaves the list empty, whereas a caught error replaces it with
                // null, so callers must handle both.
                if( Reader.HasRows )
                {
                    while( Reader.Read() )
                        segIds.Add( Reader.GetInt32( 0 ) );
                }
            }
            catch( NullReferenceException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                segIds = null;
            }
            catch( SqlException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                segIds = null;
            }
            catch( InvalidOperationException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                segIds = null;
            }
            catch( IndexOutOfRangeException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                segIds = null;
            }
            finally
            {
                Command.Dispose();
                // Reader is still null when ExecuteReader threw, so it is only closed if it was
                // created.
                if( Reader != null )
                {
                    Reader.Close();
                    Reader.Dispose();
                }
            }

            return segIds;
        }
    }
}
