/*
 * Stores one clip's id, title, author, total time, air date and URL as freely settable properties.
 * Clips sort by title alone, so sorting a list of them gives title order.
 */
namespace WelviLor.ClipOperations
{
    using System;

    internal class Clip : IComparable<Clip>
    {
        private int _id;
        private string _title;
        private string _author;
        private int _totalTime;
        private DateTime _onAirDate;
        private string _url;
        
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string Author
        {
            get { return _author; }
            set { _author= value; }
        }
        public int TotalTime
        {
            get { return _totalTime; }
            set { _totalTime = value; }
        }
        public DateTime OnAirDate
        {
            get { return _onAirDate; }
            set { _onAirDate = value; }
        }
        public string Url { get { return _url; } set { _url = value; } }
        /// <summary>
        /// Uses culture-sensitive string comparison of titles, so clips with the same title compare
        /// as 0. This clip's Title and other must not be null.
        /// </summary>
        public int CompareTo(Clip other)
        {
            return Title.CompareTo(other.Title);
        }
    }
}
