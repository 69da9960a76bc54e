/*
 * Declares the WCF service contract offered to clients: LogOn takes a logon id and password and
 * returns a Guid, and every other operation takes a Guid userId first.
 */
using System;
using System.ServiceModel;

namespace WelviLor
{
    /// <summary>
    /// ServiceContract and OperationContract mark the interface and each member for exposure
    /// through WCF; a member without OperationContract would not be callable remotely.
    /// </summary>
    [ServiceContract]
    public interface IFennoniaPublicService
    {
        /// <summary>
        /// Query-style operations return their results as a single string, while add, delete, save
        /// and log-off operations report only a success flag.
        /// </summary>
        [OperationContract]
        string QueryClips(Guid userId);

        [OperationContract]
        string ClipSegments(Guid userId, int clipId);

        [OperationContract]
        string QuerySegmentByKeyword(Guid userId, string keyword);

        [OperationContract]
        string RelatedSegments(Guid userId, int segmentId);

        [OperationContract]
        bool SaveMap(Guid userId, string map);

        [OperationContract]
        string LoadMap(Guid userId);

        [OperationContract]
        bool AddKeywordToIdeaBasket(Guid userId, string keyword);

        [OperationContract]
        bool DeleteIdeaBasketKeyword(Guid userId, string keyword);

        /// <summary>
        /// Returns a Guid, the same type every other operation takes as userId.
        /// </summary>
        [OperationContract]
        Guid LogOn(string logonId, string password);

        [OperationContract]
        bool LogOff(Guid userId);

        [OperationContract]
        bool AddBookmark(Guid userId, int segmentId);

        [OperationContract]
        bool DeleteBookmark(Guid userId, int segmentId);

        [OperationContract]
        string QueryBookmarks(Guid userId);

        [OperationContract]
        bool AddKeywordToSegment(Guid userId, int segmentId, string keyword);

        [OperationContract]
        bool DeleteKeyword(Guid userId, int keywordId);

        [OperationContract]
        string QueryKeywords(Guid userId);

        [OperationContract]
        string Clip(Guid userId, int clipId);

        [OperationContract]
        string ClipBySegmentId(Guid userId, int segmentId);

        [OperationContract]
        string GetRelations(Guid userId, int segmentId);
    }
}
