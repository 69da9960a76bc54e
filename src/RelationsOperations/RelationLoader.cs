/*
 * Reads segment relations through stored procedures on a connection the caller supplies. One
 * method maps the first row for a relation id into a Relation object. The other maps every
 * relation row that touches a segment and reduces those rows to the distinct ids of the segments
 * on the other side. When there are no rows, or one of the four handled exceptions occurs, they
 * return null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace WelviLor.RelationsOperations
{
    internal static class RelationLoader
    {
        /// <summary>
        /// Returns null when no row matches or when a handled exception is thrown, so a null result
        /// does not say which of the two happened.
        /// </summary>
        internal static Relation LoadRelationFromDatabase(int relationId, SqlConnection connection)
        {
            var command = new SqlCommand();
            SqlDataReader reader = null;

            command.CommandTimeout = 60;
            Relation relation = null;

            try
            {
                //setup query and execute
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetRelationById";
                command.Parameters.Add("relationId", SqlDbType.Int).Value = relationId;
                reader = command.ExecuteReader();

                //make sure we actually got a result
                if (reader.HasRows)
                {
                    //retrieve data from query
                    reader.Read();
                    // Only the first row is read, and any further rows for the same id are
                    // ignored. Columns map as segment1Id at 0, segment2Id at 1, the relation byte
                    // at 2 and Id at 3.
                    relation = new Relation
                        {
                            Id = reader.GetInt32(3),
                            relation = reader.GetByte(2),
                            segment2Id = reader.GetInt32(1),
                            segment1Id = reader.GetInt32(0),
                        };
                }
            }
            catch (NullReferenceException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                relation = null;
            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                relation = null;
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                relation = null;
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                relation = null;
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

            return relation;
        }

        /// <summary>
        /// Returns each related segment id once, in order of first appearance. For example, with
        /// segmentId 5 and rows (5,7), (9,5) and (7,5), the first row adds 7, the second adds 9,
        /// and the third adds nothing because 7 is already present, giving [7, 9].
        /// </summary>
        internal static List<int> FindRelatedSegmentIdsInDatabase(int segmentId, SqlConnection connection)
        {
            var command = new SqlCommand();
            SqlDataReader reader = null;

            command.CommandTimeout = 60;
            var results = new List<int>();
            var relations = new List<Relation>();

            try
            {
                //setup query and execute
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetRelatedSegmentsBySegmentId";
                command.Parameters.Add("segmentId", SqlDbType.Int).Value = segmentId;
                reader = command.ExecuteReader();

                //make sure we actually got a result
                if (reader.HasRows)
                {
                    //retrieve data from query
                    while (reader.Read())
                    {
                        relations.Add(new Relation
                        {
                            Id = reader.GetInt32(3),
                            relation = reader.GetByte(2),
                            segment2Id = reader.GetInt32(1),
                            segment1Id = reader.GetInt32(0),
                        });
                    }
                }

                // A relation can name segmentId on either side, so both ends are checked and the
                // queried id itself is never added. A row linking 5 to 5 adds nothing. Contains
                // scans the list each time, so the work grows with the square of the number of
                // distinct ids.
                foreach (var relation in relations)
                {
                    if (relation.segment1Id != segmentId)
                        if (!results.Contains(relation.segment1Id))
                            results.Add(relation.segment1Id);
                    if (relation.segment2Id != segmentId)
                        if (!results.Contains(relation.segment2Id))
                            results.Add(relation.segment2Id);
                }
            }
            catch (NullReferenceException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                // Any partly built list is discarded, so an empty result means either no relations
                // or a handled error.
                results = new List<int>();
            }
            catch (SqlException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                results = new List<int>();
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                results = new List<int>();
            }
            catch (IndexOutOfRangeException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                results = new List<int>();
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

            return results;
        }
    }
}
