/*
 * Builds the XML replies for keyword queries and runs the keyword add and delete procedures, all
 * on one caller-opened connection that is never closed here. The search path chains helpers:
 * segment ids from SearchOperations, each segment from SegmentLoader, its parent clip from
 * ClipLoader, then that segment's keywords from KeywordLoader, each nested into a response
 * document from XmlConstructor. Both query methods return the document's OuterXml even after a
 * logged error, so callers get well-formed markup holding whatever was added before the failure.
 * The add and delete methods report success only when the procedure's return value is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using WelviLor.ClipOperations;

namespace WelviLor.KeywordOperations
{
    // This class examines the database for keyword and segment IDs related to the exact string matching keyword
    // query.
    internal static class KeywordManipulator
{
        // Given a keyword string and a database connection, this method returns a list of all segments which
        // contain all or parts of that string as keywords matching that exact case.
        internal static string QuerySegmentByKeyword( int userDbId, string keywordToMatch, SqlConnection connection )
        {
            XmlDocument returnDoc = null;
            // FormatResponseDocument hands back the new document through the out parameter and
            // returns the element under which results are placed.
            XmlElement responseElement = XmlConstructor.FormatResponseDocument( out returnDoc );

            // The segments element is attached before the try, so even the error path returns a
            // document containing an empty segments element.
            XmlElement segmentList = returnDoc.CreateElement( "segments" );
            responseElement.AppendChild( segmentList );
            string xmlData = string.Empty;

            try
            {
                // A keyword of 65 characters throws here, and the catch below logs it, so the
                // reply is the document with no segments. A null keyword fails on Length and ends
                // the same way.
                if( keywordToMatch.Length > 64 )
                    throw new ArgumentException( "Search string is too long. Max characters is 64." );

                List<Segment> segList = new List<Segment>();

                // Get a list of segment ids that match, then load them from the database.
                List<int> segmentIds = SearchOperations.SearchSegmentIdsByKeyword( userDbId, keywordToMatch, connection );

                // If the search returned null after a logged database error, this loop throws and
                // the catch below returns the empty segments document.
                foreach( int segId in segmentIds )
                {
                    // Load segments from the database.
                    Segment seg = SegmentLoader.LoadSegmentFromDatabase( segId, connection );
                    // Null segments are skipped, so the remaining results are still returned.
                    if( seg != null )
                        segList.Add( seg );
                }

                // Now, create the Clip and Segment Xml blocks.
                foreach( Segment seg in segList )
                {
                    // Load clips from the the database.
                    Clip clip = ClipLoader.LoadClipFromDatabase( seg.ParentClipId, connection );
                    // A segment whose parent clip cannot be loaded is left out of the reply
                    // entirely, along with its keywords.
                    if( clip != null )
                    {
                        // Create the clip element that contains the segments.
                        XmlElement clipNode = XmlConstructor.AddClipNodeToDocument( returnDoc, clip, segmentList );

                        // Create the segment element that is (or has been) part of this clip block.
                        XmlElement segmentNode = XmlConstructor.AddSegmentNodeToClip( returnDoc, seg, 
                            clip.OnAirDate, clipNode );

                        // Every included segment gets a keywords element, which stays empty when
                        // the loader returns null or no keywords.
                        XmlElement keywordList = returnDoc.CreateElement( "keywords" );
                        segmentNode.AppendChild( keywordList );

                        // Grab all the keywords for the segment at once and add them to the segment.
                        List<Keyword> keywords = KeywordLoader.LoadKeywordsForSegmentFromDatabase( seg.Id, connection );
                        if( keywords != null )
                            foreach( Keyword keyword in keywords )
                                XmlConstructor.AddKeywordNodeToSegment( returnDoc, keyword, keywordList );
                    }
                }

                xmlData = returnDoc.OuterXml;
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                // Catches every exception type, unlike the other methods here, and returns
                // whatever clip and segment nodes were appended before the failure.
                xmlData = returnDoc.OuterXml;
            }

            return xmlData;
        }

        // Returns keywords and keyword IDs for a specific user.
        internal static string QueryKeywordsForUser( int userDbId, SqlConnection connection )
        {
            SqlCommand Command = new SqlCommand();
            SqlDataReader Reader = null;
            Command.CommandTimeout = 60;

            XmlDocument returnDoc = null;
            XmlElement responseElement = XmlConstructor.FormatResponseDocument( out returnDoc );

            // Attached before the try so that any caught error still yields a document with an
            // empty keywords element.
            XmlElement keywordList = returnDoc.CreateElement( "keywords" );
            responseElement.AppendChild( keywordList );
            string xmlData = string.Empty;

            try
            {
                // Create command and get the reader.
                Command.Connection = connection;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "GetKeywordsByUserId";
                Command.Parameters.Add( "userId", SqlDbType.Int ).Value = userDbId;

                Reader = Command.ExecuteReader();

                if( Reader.HasRows )
                {
                    if( returnDoc != null )
                    {
                        while( Reader.Read() )
                        {
                            // Each row becomes a keyword element whose children are an id and a
                            // nested keyword text element; for example, a row with id 7 and text
                            // news gives a keyword element containing id 7 and keyword news.
                            XmlElement keywordNode = returnDoc.CreateElement( "keyword" );
                            keywordList.AppendChild( keywordNode );

                            int keywordId = Reader.GetInt32( 0 );
                            // Column 0 is the keyword id and column 4 its text; the other columns
                            // are not read here.
                            string keywordString = Reader.GetString( 4 );

                            XmlElement idNode = returnDoc.CreateElement( "id" );
                            idNode.InnerText = keywordId.ToString();
                            keywordNode.AppendChild( idNode );

                            XmlElement keywordStringNode = returnDoc.CreateElement( "keyword" );
                            keywordStringNode.InnerText = keywordString;
                            keywordNode.AppendChild( keywordStringNode );
                        }
                    }
                }

                // When there are no rows this serialises the document with an empty keywords
                // element rather than returning an empty string.
                xmlData = returnDoc.OuterXml;
            }
            catch( NullReferenceException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlData = returnDoc.OuterXml;
            }
            catch( SqlException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlData = returnDoc.OuterXml;
            }
            catch( InvalidOperationException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlData = returnDoc.OuterXml;
            }
            catch( IndexOutOfRangeException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlData = returnDoc.OuterXml;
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

            return xmlData;
        }

        // Please note that the keyword may already be matched to the searched segment.  This is OK.  In these 
        // cases, we simply return a code of 0 (success) without adding or changing the record.  Also note that
        // SQL will truncate any keywords over 64 chars.
        internal static bool AddKeywordToSegment( int userDbId, int segmentId, string keyword, SqlConnection connection )
        {
            SqlCommand Command = new SqlCommand();
            Command.CommandTimeout = 60;
            bool retValue = false;

            try
            {
                Command.Connection = connection;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "AddSegmentKeyword";

                Command.Parameters.Add( "userId", SqlDbType.Int ).Value = userDbId;
                Command.Parameters.Add( "segmentId", SqlDbType.Int ).Value = segmentId;
                Command.Parameters.Add( "keyword", SqlDbType.VarChar, 64 ).Value = keyword;

                // Return statement.
                SqlParameter parameter = new SqlParameter( "@RETURN_VALUE", SqlDbType.Int );
                parameter.Direction = ParameterDirection.ReturnValue;
                Command.Parameters.Add( parameter );

                Command.ExecuteNonQuery();
                // Any non-zero result leaves retValue false. A SqlException is not caught in this
                // method and propagates to the calling service method, which logs it and returns
                // false.
                int Result = ( int )parameter.Value;

                if( Result == 0 )
                {
                    retValue = true;
                }
            }
            catch( InvalidOperationException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retValue = false;
            }
            catch( InvalidCastException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retValue = false;
            }
            finally
            {
                // Only the command is disposed; the connection stays open for the caller to close.
                Command.Dispose();
            }

            return retValue;
        }

        /// <summary>
        /// Removes one keyword by id for the given user through DeleteSegmentKeyword and, like the
        /// add method, returns true only when the procedure returns 0.
        /// </summary>
        internal static bool DeleteKeywordById( int userDbId, int keywordId, SqlConnection connection )
        {
            SqlCommand Command = new SqlCommand();
            Command.CommandTimeout = 60;
            bool retValue = false;

            try
            {
                Command.Connection = connection;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "DeleteSegmentKeyword";

                Command.Parameters.Add( "userId", SqlDbType.Int ).Value = userDbId;
                Command.Parameters.Add( "keywordId", SqlDbType.Int ).Value = keywordId;

                // Return statement.
                SqlParameter parameter = new SqlParameter( "@RETURN_VALUE", SqlDbType.Int );
                parameter.Direction = ParameterDirection.ReturnValue;
                Command.Parameters.Add( parameter );

                Command.ExecuteNonQuery();
                int Result = ( int )parameter.Value;

                if( Result == 0 )
                {
                    retValue = true;
                }
            }
            catch( InvalidOperationException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retValue = false;
            }
            catch( InvalidCastException ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                retValue = false;
            }
            finally
            {
                Command.Dispose();
            }

            return retValue;
        }
    }
}
