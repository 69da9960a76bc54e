/*
 * Builds XML responses for a user's bookmarks and adds or removes single segment bookmarks through
 * stored procedures on a connection the caller supplies and opens. The query method first reads
 * every bookmark row and closes that reader. It then loads each bookmarked segment, its parent
 * clip and the segment's keywords through the loader classes. These are nested as clip, segment
 * and keywords elements under a clips element of the document that XmlConstructor creates. The add
 * and delete methods each run one procedure and report success only when its return value is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using WelviLor.ClipOperations;
using WelviLor.KeywordOperations;

namespace WelviLor.BookmarkOperations
{
    internal static class BookmarkManipulator
    {
        /// <summary>
        /// Returns the response XML as a string. Each segment whose parent clip also loads produces
        /// its own clip element, so two bookmarks on segments of one clip give two clip elements,
        /// each holding one segment. If a handled exception occurs midway, the elements appended so
        /// far are still serialized and the status stays 0.
        /// </summary>
        internal static string QueryBookmarksForUser(int userDbId, SqlConnection connection)
        {
            var command = new SqlCommand();
            SqlDataReader reader = null;
            command.CommandTimeout = 60;
            // Bookmarks whose segment fails to load are dropped.
            var bookmarkedSegments = new List<Segment>();
            var bookmarks = new List<Bookmark>();

            XmlDocument formattedResponseDocument = null;
            // The callee creates the document and hands it back through the out argument. The
            // returned root already holds a status element set to 0, so clips is appended after
            // it.
            var responseDataRoot = XmlConstructor.FormatResponseDocument(out formattedResponseDocument);
            var clipsNode = formattedResponseDocument.CreateElement("clips");
            responseDataRoot.AppendChild(clipsNode);

            var formattedResponseString = string.Empty;

            try
            {
                //setup query and execute
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetBookmarksByUserId";
                command.Parameters.Add("userId", SqlDbType.Int).Value = userDbId;
                // Rows arrive with the segment id at ordinal 0, the user id at 1 and the bookmark
                // id at 3. Ordinal 2 is not read.
                reader = command.ExecuteReader();

                //make sure we actually got a result
                if (reader.HasRows)
                {
                    //retrieve data from query
                    while (reader.Read())
                    {
                        bookmarks.Add(new Bookmark
                        {
                            Id = reader.GetInt32(3),
                            SegmentId = reader.GetInt32(0),
                            UserId = reader.GetInt32(1)
                        });
                    }
                }
                // The reader is closed before the loaders run because each loader issues its own
                // command on the same connection. A connection without multiple active result sets
                // cannot run a second command while a reader is open on it.
                command.Dispose();
                reader.Close();
                reader.Dispose();

                foreach (var bookmark in bookmarks)
                {
                    Segment s = SegmentLoader.LoadSegmentFromDatabase(bookmark.SegmentId, connection);
                    if (s != null)
                        bookmarkedSegments.Add(s);
                }

                foreach (var segment in bookmarkedSegments)
                {
                    // A segment whose parent clip does not load is left out of the response
                    // entirely. The clip's on-air date is passed down, so the segment element
                    // shows the clip's date.
                    Clip c = ClipLoader.LoadClipFromDatabase(segment.ParentClipId, connection);
                    if (c != null)
                    {
                        var clipNode = XmlConstructor.AddClipNodeToDocument(formattedResponseDocument, c, clipsNode);
                        var segmentNode = XmlConstructor.AddSegmentNodeToClip(formattedResponseDocument, segment, c.OnAirDate, clipNode);
                        // The keywords element is added even when no keywords load, so every
                        // segment in the output carries one, possibly empty.
                        var keywordsNode = formattedResponseDocument.CreateElement("keywords");
                        segmentNode.AppendChild(keywordsNode);

                        var keywords = KeywordLoader.LoadKeywordsForSegmentFromDatabase(segment.Id, connection);
                        if (keywords != null)
                        {
                            foreach (var keyword in keywords)
                            {
                                XmlConstructor.AddKeywordNodeToSegment(formattedResponseDocument, keyword, keywordsNode);
                            }
                        }
                    }
                }
                formattedResponseString = formattedResponseDocument.OuterXml;
            }
            catch (NullReferenceException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                formattedResponseString = formattedResponseDocument.OuterXml;
            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                formattedResponseString = formattedResponseDocument.OuterXml;
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                formattedResponseString = formattedResponseDocument.OuterXml;
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                formattedResponseString = formattedResponseDocument.OuterXml;
            }
            finally
            {
                // Runs on both the normal and the error path. The null check covers a failure
                // before ExecuteReader assigned the reader.
                command.Dispose();
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return formattedResponseString;
        }

        /// <summary>
        /// Records a bookmark of segmentId for userDbId and returns true only when the procedure's
        /// return value is 0, so any non-zero code yields false. Only InvalidOperationException and
        /// InvalidCastException are caught here; other exceptions, including SqlException, reach
        /// the caller after the command is disposed.
        /// </summary>
        internal static bool AddSegmentBookmark(int userDbId, int segmentId, SqlConnection connection)
        {
            var command = new SqlCommand();
            command.CommandTimeout = 60;
            var actionSucceeded = false;

            try
            {
                //setup query and execute
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "AddBookmarkForSegment";
                command.Parameters.Add("userId", SqlDbType.Int).Value = userDbId;
                command.Parameters.Add("segmentId", SqlDbType.Int).Value = segmentId;

                // The return-value parameter lets the procedure's RETURN status be read back, and
                // its Value is filled only once ExecuteNonQuery completes.
                var returnParameter = new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
                returnParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(returnParameter);

                command.ExecuteNonQuery();
                // The cast throws InvalidCastException if Value is not a boxed int, and the catch
                // below turns that into false.
                var returnValue = (int)returnParameter.Value;
                if (returnValue == 0)           //no error
                {
                    actionSucceeded = true;
                }
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                actionSucceeded = false;
            }
            catch (InvalidCastException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                actionSucceeded = false;
            }
            finally
            {
                command.Dispose();
            }

            return actionSucceeded;
        }

        /// <summary>
        /// Mirrors AddSegmentBookmark but calls the delete procedure, with the same
        /// zero-means-success rule and the same caught exception types.
        /// </summary>
        internal static bool DeleteSegmentBookmark(int userDbId, int segmentId, SqlConnection connection)
        {
            var command = new SqlCommand();
            command.CommandTimeout = 60;
            var actionSucceeded = false;

            try
            {
                //setup query and execute
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "DeleteBookMarkForSegment";
                command.Parameters.Add("userId", SqlDbType.Int).Value = userDbId;
                command.Parameters.Add("segmentId", SqlDbType.Int).Value = segmentId;

                var returnParameter = new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
                returnParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(returnParameter);

                command.ExecuteNonQuery();
                var returnValue = (int)returnParameter.Value;
                if (returnValue == 0)           //no error
                {
                    actionSucceeded = true;
                }
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                actionSucceeded = false;
            }
            catch (InvalidCastException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                actionSucceeded = false;
            }
            finally
            {
                command.Dispose();
            }

            return actionSucceeded;
        }
    }
}
