/*
 * Holds one timed part of a parent clip: the clip's id, a title and description, start and end
 * offsets in seconds, a count, a thumbnail address and an air date. Every value is a plain get/set
 * property with no checks. Sorting uses the title, unlike the id ordering used by bookmarks.
 */
using System;

namespace WelviLor.ClipOperations
{
    class Segment : IComparable<Segment>
    {
        int _id;
        int _parentClipId;
        string _title;
        string _description;
        /// <summary>
        /// Offsets in seconds; nothing here keeps StartSecond at or below EndSecond or either one
        /// non-negative.
        /// </summary>
        int _startSecond;
        int _endSecond;
        int _accessNum;
        string _thumbUrl;
        /// <summary>
        /// Left as DateTime.MinValue until a value is assigned.
        /// </summary>
        DateTime _onAirDate;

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
        public int ParentClipId
        {
            get
            {
                return _parentClipId;
            }
            set
            {
                _parentClipId = value;
            }
        }
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        public int StartSecond
        {
            get
            {
                return _startSecond;
            }
            set
            {
                _startSecond = value;
            }
        }
        public int EndSecond
        {
            get
            {
                return _endSecond;
            }
            set
            {
                _endSecond = value;
            }
        }
        public int AccessNum
        {
            get
            {
                return _accessNum;
            }
            set
            {
                _accessNum = value;
            }
        }
        public string ThumbUrl
        {
            get
            {
                return _thumbUrl;
            }
            set
            {
                _thumbUrl = value;
            }
        }
        public DateTime OnAirDate
        {
            get
            {
                return _onAirDate;
            }
            set
            {
                _onAirDate = value;
            }
        }

        /// <summary>
        /// string.CompareTo compares under the current culture rather than by character code. For
        /// example, "apple" sorts before "Banana" here, while an ordinal compare would put "Banana"
        /// first. A null Title on this instance throws, and a null other.Title sorts before any
        /// non-null title.
        /// </summary>
        public int CompareTo(Segment other)
        {
            return Title.CompareTo(other.Title);
        }
    }
}
