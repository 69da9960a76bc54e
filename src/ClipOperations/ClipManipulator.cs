using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using WelviLor.KeywordOperations;

namespace WelviLor.ClipOperations
{
    /// <summary>
    /// Every failure here becomes an XML document, never an exception, apart from what the logger
    /// itself throws.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification="Not supported in CF")]
    static class ClipManipulator
    {
        /// <summary>
        /// Query all necessary database tables to load the given [parent] clip, all of its
        /// segments, and all of their associated keywords. Format all of that information
        /// into an XML document, and return the document.
        /// </summary>
        /// <param name="clipId">Primary key to look up [parent] clip in database</param>
        /// <returns>XmlDocument representing the [parent] clip and all of its children</returns>
        internal static string GetClip(Int32 clipId, SqlConnection connection)
        {
            string xmlResult = string.Empty;

            try
            {
                Dictionary<Segment, List<Keyword>> segmentsWithKeywords =
                    new Dictionary<Segment, List<Keyword>>();

                // A missing clip is turned into an exception so the catch below returns the
                // operation-failed document.
                Clip parentClip = ClipLoader.LoadClipFromDatabase(clipId, connection);

                if (parentClip == null)
                    throw new ArgumentNullException("The parentClip is null (not found?)");

                List<Segment> segmentsForClip =
                    SegmentLoader.LoadSegmentsForClipFromDatabase(parentClip.Id, connection);

                // loop through all child segments, get their keywords
                if (segmentsForClip != null)
                {
                    foreach (Segment currentSegment in segmentsForClip)
                    {
                        List<Keyword> keywordsForSegment =
                            KeywordLoader.LoadKeywordsForSegmentFromDatabase(currentSegment.Id, connection);

                        // Every segment gets an entry, even with no keywords, so it still appears
                        // in the XML.
                        if (keywordsForSegment != null) { segmentsWithKeywords.Add(currentSegment, keywordsForSegment); }
                        else { segmentsWithKeywords.Add(currentSegment, new List<Keyword>()); }
                    }
                }

                XmlDocument doc = null;

                XmlElement clipRoot = XmlConstructor.FormatResponseDocument(out doc);
                
                // add <clip> node as child of base node
                XmlElement clipNode = XmlConstructor.AddClipNodeToDocument(doc, parentClip, clipRoot);
                // loop through segments, adding <segment> for each as child of clip
                foreach (KeyValuePair<Segment, List<Keyword>> currentSegmentPair in segmentsWithKeywords)
                {
                    XmlElement segmentNode = XmlConstructor.AddSegmentNodeToClip(doc,
                        currentSegmentPair.Key, parentClip.OnAirDate, clipNode);


                    // loop through this segment's keywords, adding <keyword> for each
                    // as child of this segment
                    if (currentSegmentPair.Value.Count > 0)
                    {
                        XmlElement keywordsNode = doc.CreateElement("keywords");
                        segmentNode.AppendChild(keywordsNode);
                        foreach (Keyword k in currentSegmentPair.Value)
                        {
                            XmlConstructor.AddKeywordNodeToSegment(doc, k, keywordsNode);
                        }
                    }
                }

                xmlResult = doc.OuterXml;
            }
            catch (Exception e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                xmlResult = XmlConstructor.GetOperationFailedResponseDocument().OuterXml;
            }

            return xmlResult;
        }

        /// <summary>
        /// Same as the method GetClip(int clipId, SqlConnection connection), but allows you to
        /// query for clips using the database ID of the segment, instead of the
        /// clip.
        /// Warning: This function uses two separate SQL queries. The first
        /// query gets the parent ID of the [child] segment. Then, that parent
        /// ID is passed to the method GetClip(int clipId, SqlConnection connection).
        /// </summary>
        /// <param name="segmentId">Primary key id of the [child] 'segment' table record.</param>
        /// <returns>XmlDocument representing the parent clip of the [child] segment</returns>
        internal static string GetClipBySegmentId(Int32 segmentId, SqlConnection connection)
        {
            // Init the SQL command object
            SqlCommand cmd = new SqlCommand();
            SqlDataReader cmdReader = null;
            cmd.CommandTimeout = 60;

            Int32? parentClipId = null;

            string returnVal = string.Empty;

            try
            {
                cmd.Connection = connection;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "GetSegmentById";

                cmd.Parameters.Add("segmentId", SqlDbType.Int).Value = segmentId;

                // Get a SqlDataReader by calling the ExecuteReader() method of the SqlCommand.
                cmdReader = cmd.ExecuteReader();

                // Check to see if anything was found in the database
                if (cmdReader.HasRows)
                {
                    cmdReader.Read();
                    // Column 1 of GetSegmentById is the parent clip id, the same ordinal
                    // SegmentLoader reads as ParentClipId.
                    parentClipId = cmdReader.GetInt32(1);
                }

                // The reader is closed before GetClip runs on the same connection, since a
                // connection cannot normally hold two open readers at once.
                cmd.Dispose();
                cmdReader.Close();
                cmdReader.Dispose();

                string tmpResult = string.Empty;

                if (parentClipId.HasValue)
                {
                    tmpResult = GetClip(parentClipId.Value, connection);
                    if (!String.IsNullOrEmpty(tmpResult))
                        returnVal = tmpResult;
                }
            }
            catch (NullReferenceException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = string.Empty;
            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = string.Empty;
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = string.Empty;
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = string.Empty;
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

            return returnVal;
        }
    }
}
