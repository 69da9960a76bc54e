/*
 * Holds one relation record linking two segment ids with a byte value, sortable by its Id.
 */
using System;
using System.Data.SqlClient;
namespace WelviLor.RelationsOperations
{
    class Relation : IComparable<Relation>
    {
        public int segment1Id { get; set; }
        public int segment2Id { get; set; }
        public byte relation { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Orders only by Id, so records with equal Ids compare as 0.
        /// </summary>
        public int CompareTo(Relation other)
        {
            return Id.CompareTo(other.Id);
        }
    }
}
