/*
 * Holds one bookmark as three integers: its own id, the segment it refers to and the user it
 * belongs to. Instances sort by Id alone.
 */
using System;

namespace WelviLor.BookmarkOperations
{
    class Bookmark : IComparable<Bookmark>
    {
        int _id;
        int _segmentId;
        int _userId;

        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        public int SegmentId
        {
            get
            {
                return _segmentId;
            }
            set
            {
                _segmentId = value;
            }
        }
        public int UserId
        {
            get
            {
                return _userId;
            }
            set
            {
                _userId = value;
            }
        }

        /// <summary>
        /// Orders by Id only, so two bookmarks with equal Id compare as 0 whatever their SegmentId
        /// or UserId. A null other throws when other.Id is read.
        /// </summary>
        public int CompareTo(Bookmark other)
        {
            return Id.CompareTo(other.Id);
        }
    }
}
