using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

namespace WelviLor.ClipOperations
{
    [SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification="Not supported in CF")]
    static class SegmentLoader
    {
        /// <summary>
        /// Load a particular segment, given its unique database id.
        /// </summary>
        /// <param name="segmentId">The unique database id for the desired segment.</param>
        /// <param name="connection">The database connection to use for making the query.</param>
        /// <returns>The segment, or null if it wasn't found.</returns>
        internal static Segment LoadSegmentFromDatabase(Int32 segmentId, SqlConnection connection)
        {
            // Init the SQL command object
            SqlCommand cmd = new SqlCommand();
            SqlDataReader cmdReader = null;
            cmd.CommandTimeout = 60;

            Segment retVal = null;

            try
            {
                cmd.Connection = connection;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "GetSegmentById";

                cmd.Parameters.Add("segmentId", SqlDbType.Int).Value = segmentId;

                // Get a SqlDataReader by calling the ExecuteReader() method of the SqlCommand.
                cmdReader = cmd.ExecuteReader();

                if (cmdReader.HasRows)
                {
                    // Only the first row is used if the procedure returns several.
                    cmdReader.Read();
                    retVal = new Segment();
                    retVal.Id = cmdReader.GetInt32(0);
                    retVal.ParentClipId = cmdReader.GetInt32(1);
                    // GetString and GetDateTime throw on a database NULL; that
                    // SqlNullValueException is not among the caught types and propagates to the
                    // caller.
                    retVal.Title = cmdReader.GetString(2);
                    retVal.Description = cmdReader.GetString(3);
                    retVal.StartSecond = cmdReader.GetInt32(4);
                    retVal.EndSecond = cmdReader.GetInt32(5);
                    // Column 6 is skipped and AccessNum is always -1 for loaded segments.
                    retVal.AccessNum = -1;
                    retVal.ThumbUrl = cmdReader.GetString(7);
                    retVal.OnAirDate = cmdReader.GetDateTime(8);
                }
            }
            catch (NullReferenceException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            finally
            {
                cmd.Dispose();
                if (cmdReader != null)
                {
                    cmdReader.Close();
                    cmdReader.Dispose();
                }
            }

            return retVal;
        }


        /// <summary>
        /// Load all of the segments related to a clip.
        /// </summary>
        /// <param name="clipId">The unique database id for the parent clip.</param>
        /// <param name="connection">The database connection to use for making the query.</param>
        /// <returns>A list of all segments in the database for the given parent clip, or null (if none were found).</returns>
        internal static List<Segment> LoadSegmentsForClipFromDatabase(Int32 clipId, SqlConnection connection)
        {
            // Init the SQL command object
            SqlCommand cmd = new SqlCommand();
            SqlDataReader cmdReader = null;
            cmd.CommandTimeout = 60;

            List<Segment> retVal = null;

            try
            {
                cmd.Connection = connection;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "GetSegmentsByClipId";

                cmd.Parameters.Add("clipId", SqlDbType.Int).Value = clipId;

                // Get a SqlDataReader by calling the ExecuteReader() method of the SqlCommand.
                cmdReader = cmd.ExecuteReader();

                if (cmdReader.HasRows)
                {
                    retVal = new List<Segment>();

                    while (cmdReader.Read())
                    {
                        retVal.Add(new Segment {
                            Id = cmdReader.GetInt32(0),
                            ParentClipId = cmdReader.GetInt32(1),
                            Title = cmdReader.GetString(2),
                            Description = cmdReader.GetString(3),
                            StartSecond = cmdReader.GetInt32(4),
                            EndSecond = cmdReader.GetInt32(5),
                            AccessNum = -1,
                            ThumbUrl = cmdReader.GetString(7),
                            OnAirDate = cmdReader.GetDateTime(8)
                        });
                    }
                }
            }
            catch (NullReferenceException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                // Any error discards the segments read so far, so the result is all or nothing.
                retVal = null;
            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                retVal = null;
            }
            finally
            {
                cmd.Dispose();
                if (cmdReader != null)
                {
                    cmdReader.Close();
                    cmdReader.Dispose();
                }
            }

            return retVal;
        }
    }
}
