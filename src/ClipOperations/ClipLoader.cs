/*
 * Reads one clip through the GetClip stored procedure on a connection the caller opened and still
 * owns, and maps six columns by position into a Clip. Caught errors are logged and become null, so
 * callers such as the keyword search only need to test for null.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;


namespace WelviLor.ClipOperations
{
    internal static class ClipLoader
    {
        // This method returns a Single Clip from the Database, by ID.
        internal static Clip LoadClipFromDatabase( int clipId, SqlConnection connection )
        {
            SqlCommand Command = new SqlCommand();
            // Starts as null so the finally block can tell whether ExecuteReader ever returned a
            // reader.
            SqlDataReader Reader = null;
            Command.CommandTimeout = 60;
            Clip retClip = null;

            try
            {
                Command.Connection = connection;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "GetClip";

                Command.Parameters.Add( "clipId", SqlDbType.Int ).Value = clipId;

                Reader = Command.ExecuteReader();

                // With no rows retClip stays null, so a missing id looks the same to callers as a
                // failed query.
                if( Reader.HasRows )
                {
                    // Only this first row is mapped, and any further rows the procedure returns
                    // are ignored.
                    Reader.Read();      // Move to first row (only one record to be returned).

                    retClip = new Clip();

                    // Ordinals 0 to 5 must match the procedure's column order. A type mismatch
                    // throws InvalidCastException, which is not among the caught types and reaches
                    // the caller.
                    retClip.Id = Reader.GetInt32( 0 );
                    retClip.Title = Reader.GetString( 1 );
                    retClip.Author = Reader.GetString( 2 );
                    retClip.TotalTime = Reader.GetInt32( 3 );
                    retClip.OnAirDate = Reader.GetDateTime( 4 );
                    retClip.Url = Reader.GetString( 5 );
                }
            }
            catch( NullReferenceException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retClip = null;
            }
            catch( SqlException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retClip = null;
            }
            catch( InvalidOperationException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retClip = null;
            }
            catch( IndexOutOfRangeException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retClip = null;
            }
            finally
            {
                Command.Dispose();
                if( Reader != null )
                {
                    Reader.Close();
                    Reader.Dispose();
                }
            }

            return retClip;
        }
    }
}
