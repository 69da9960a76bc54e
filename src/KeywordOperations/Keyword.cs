/*
 * Stores one keyword's text and links it to a clip, a segment and a user by integer ids. Keywords
 * sort by their text alone.
 */
namespace WelviLor.KeywordOperations
{
    using System;

    internal class Keyword : IComparable<Keyword>
    {
        private int _id;
        private int _clipId;
        private int _segmentId;
        private int _userId;
        private string _keywordString;

        public int id
        {
            get { return _id; }
            set { _id = value; }
        }
        public int ClipId
        {
            get { return _clipId; }
            set { _clipId = value; }
        }
        public int SegmentId
        {
            get { return _segmentId; }
            set { _segmentId = value; }
        }
        public int UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        public string KeywordString
        {
            get { return _keywordString; }
            set { _keywordString = value; }
        }

        /// <summary>
        /// Only KeywordString is compared, with culture-sensitive ordering, so identical text on
        /// different clips or users gives 0. KeywordString and other must not be null.
        /// </summary>
        public int CompareTo(Keyword other)
        {
            return KeywordString.CompareTo(other.KeywordString);
        }
    }
}
