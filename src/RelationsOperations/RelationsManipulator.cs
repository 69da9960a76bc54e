/*
 * Builds XML response strings about relations between segments. GetRelationsBySegmentId runs one
 * stored procedure and turns each returned row into a segment_relation node with id1, id2 and
 * relation children. GetAllRelatedSegments gets related segment ids from RelationLoader, then
 * loads each segment, its parent clip and its keywords, and nests clip, segment and keywords nodes
 * under a segments node. Both methods build the base document with
 * XmlConstructor.FormatResponseDocument before querying, so the exceptions they catch are logged
 * and the document built so far is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelviLor.ClipOperations;
using WelviLor.KeywordOperations;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace WelviLor.RelationsOperations
{
    [SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification="Not supported in CF")]
    static class RelationsManipulator
    {
        internal static string GetRelationsBySegmentId(Int32 segmentId, SqlConnection connection)
        {
            // Init the SQL command object
            SqlCommand cmd = new SqlCommand();
            SqlDataReader cmdReader = null;
            cmd.CommandTimeout = 60;

            // make the base doc (including operation success indicator)
            XmlDocument doc = null;
            // The document is created before the try so the catch clauses can still return it; doc
            // is filled through the out parameter.
            XmlElement rootNode = XmlConstructor.FormatResponseDocument(out doc);

            // add a node to store the segments
            XmlElement segmentRelationsNode = doc.CreateElement("segment_relations");
            // The container is appended up front, so a segment with no relations yields an empty
            // segment_relations node rather than a missing one.
            rootNode.AppendChild(segmentRelationsNode);

            string returnVal = string.Empty;

            try
            {
                cmd.Connection = connection;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "GetRelationsBySegmentId";

                cmd.Parameters.Add("segmentId", SqlDbType.Int).Value = segmentId;

                // Get a SqlDataReader by calling the ExecuteReader() method of the SqlCommand.
                cmdReader = cmd.ExecuteReader();

                if (cmdReader.HasRows)
                {
                    if (doc != null)
                    {
                        while (cmdReader.Read())
                        {
                            // Each row produces one segment_relation node, which is attached
                            // before its children are filled in.
                            XmlElement relationNode = doc.CreateElement("segment_relation");
                            segmentRelationsNode.AppendChild(relationNode);

                            // Extract info from SQL table row format, to XML node format
                            Int32 id1 = cmdReader.GetInt32(0);
                            Int32 id2 = cmdReader.GetInt32(1);
                            // The third column is read as a byte and widened to Int32, so its
                            // decimal text is written into the relation node.
                            Int32 relation = cmdReader.GetByte(2);

                            // Add the data to the XML return node
                            XmlElement id1Node = doc.CreateElement("id1");
                            id1Node.InnerText = id1.ToString();
                            relationNode.AppendChild(id1Node);

                            XmlElement id2Node = doc.CreateElement("id2");
                            id2Node.InnerText = id2.ToString();
                            relationNode.AppendChild(id2Node);

                            XmlElement relationTypeNode = doc.CreateElement("relation");
                            relationTypeNode.InnerText = relation.ToString();
                            relationNode.AppendChild(relationTypeNode);
                        }
                    }
                }

                returnVal = doc.OuterXml;

            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                // If the failure happens partway through reading, the relation nodes from earlier
                // rows remain in the returned document.
                returnVal = doc.OuterXml; // send back the doc for the 'response success' node (even if no relations)
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = doc.OuterXml; // send back the doc for the 'response success' node (even if no relations)
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = doc.OuterXml; // send back the doc for the 'response success' node (even if no relations)
            }
            finally
            {
                // The command is disposed and the reader closed on both the success path and the
                // caught-error paths.
                cmd.Dispose();
                if (cmdReader != null)
                {
                    cmdReader.Close();
                    cmdReader.Dispose();
                }
            }

            // send back the doc for the 'response success' node (even if no relations)
            return returnVal;
        }

        /// <summary>
        /// Returns every segment related to the given one, each wrapped in its own parent clip node
        /// together with its keywords.
        /// </summary>
        internal static string GetAllRelatedSegments(Int32 segmentId, SqlConnection connection)
        {
            List<Segment> relatedSegments = new List<Segment>();
            List<Int32> relatedSegmentIds = new List<Int32>();

            XmlDocument doc = null;

            XmlElement rootNode = XmlConstructor.FormatResponseDocument(out doc);

            XmlElement segmentsNode = doc.CreateElement("segments");
            rootNode.AppendChild(segmentsNode);

            string returnVal = string.Empty;

            try
            {
                // This replaces the empty list created above. If the loader returns null, the
                // foreach throws and the catch below returns the document with an empty segments
                // node.
                relatedSegmentIds = RelationLoader.FindRelatedSegmentIdsInDatabase(segmentId, connection);

                foreach (Int32 currentId in relatedSegmentIds)
                {
                    // Ids whose segment cannot be loaded are skipped without any entry in the
                    // output.
                    Segment relatedSegment = SegmentLoader.LoadSegmentFromDatabase(currentId, connection);
                    if (relatedSegment != null)
                        relatedSegments.Add(relatedSegment);
                }

                // At this point, there should be a list of all segments in the database that are
                // related to the segment in question.

                foreach (Segment segment in relatedSegments)
                {
                    // The parent clip is loaded once per segment, so two related segments from the
                    // same clip produce two separate clip nodes.
                    Clip parentClip =
                        ClipLoader.LoadClipFromDatabase(segment.ParentClipId, connection);

                    // A segment whose parent clip is not found is left out of the response
                    // entirely.
                    if (parentClip != null)
                    {
                        XmlElement clipNode =
                            XmlConstructor.AddClipNodeToDocument(doc, parentClip,
                            segmentsNode);

                        XmlElement segmentNode =
                            XmlConstructor.AddSegmentNodeToClip(doc, segment, parentClip.OnAirDate,
                            clipNode);

                        // The keywords node is added even when the segment has no keywords, so
                        // each segment node carries one.
                        XmlElement segmentKeywordsNode = doc.CreateElement("keywords");
                        segmentNode.AppendChild(segmentKeywordsNode);

                        List<Keyword> keywordsForSegment =
                            KeywordLoader.LoadKeywordsForSegmentFromDatabase(
                            segment.Id, connection);

                        if (keywordsForSegment != null)
                        {
                            foreach (Keyword currentKeyword in keywordsForSegment)
                            {
                                XmlConstructor.AddKeywordNodeToSegment(doc, currentKeyword,
                                    segmentKeywordsNode);
                            }
                        }
                    }
                }

                returnVal = doc.OuterXml;
            }
            catch (Exception e)
            {
                // Any exception is caught here, and the partial document with whatever clips have
                // been added so far is returned.
                ErrorHandler.LogMessage(e.Message, false);
                returnVal = doc.OuterXml;
            }

            return returnVal;
        }
    }
}
