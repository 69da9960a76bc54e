/*
 * Builds the XML response documents: a response root holding a status element, set to 0 by the
 * success builder and to 1 by the failure builder. Helpers append clip, segment and keyword
 * elements with their child fields. The success builder hands back the root for callers to fill.
 * Each helper returns the element it created so the caller can nest the next level beneath it:
 * clip, then segment, then a keywords container, then keyword.
 */
using System;
using System.Xml;
using WelviLor.ClipOperations;
using WelviLor.KeywordOperations;

namespace WelviLor
{
    public class XmlConstructor
    {
        /// <summary>
        /// Creates a new document and hands it back through the out argument, so the caller must use
        /// that document and not any earlier instance. Returns the root so callers can append their
        /// own data nodes under it.
        /// </summary>
        internal static XmlElement FormatResponseDocument(out XmlDocument document)
        {
            document = new XmlDocument();

            //xml declaration is recommended, but not mandatory
            var xmldecl = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.AppendChild(xmldecl);

            //create the root element node
            var rootNode = document.CreateElement("response");
            document.AppendChild(rootNode);

            // Status is appended first, so any data elements added later follow it under the root.
            var statusNode = document.CreateElement("status");
            statusNode.InnerText = "0";
            rootNode.AppendChild(statusNode);

            return rootNode;
        }

        /// <summary>
        /// Unlike FormatResponseDocument, this returns the whole document, with status 1 and no
        /// data elements, ready to serialize.
        /// </summary>
        internal static XmlDocument GetOperationFailedResponseDocument()
        {
            var document = new XmlDocument();

            // The encoding in the declaration is only text in the output. Serializing through
            // OuterXml yields a .NET string, so the actual bytes depend on how the caller writes
            // it.
            var xmldecl = document.CreateXmlDeclaration("1.0", "utf-8", null);
            document.AppendChild(xmldecl);

            var rootNode = document.CreateElement("response");
            document.AppendChild(rootNode);

            var statusNode = document.CreateElement("status");
            statusNode.InnerText = "1";
            rootNode.AppendChild(statusNode);

            return document;
        }

        /// <summary>
        /// Attaches the new clip element to dataRootElement before filling its children. The
        /// returned element is where the caller hangs segment elements.
        /// </summary>
        internal static XmlElement AddClipNodeToDocument(XmlDocument document, Clip clip, XmlElement dataRootElement)
        {
            var clipNode = document.CreateElement("clip");
            dataRootElement.AppendChild(clipNode);

            var idNode = document.CreateElement("id");
            idNode.InnerText = clip.Id.ToString();
            clipNode.AppendChild(idNode);

            var titleNode = document.CreateElement("title");
            titleNode.InnerText = clip.Title;
            clipNode.AppendChild(titleNode);

            var authorNode = document.CreateElement("author");
            authorNode.InnerText = clip.Author;
            clipNode.AppendChild(authorNode);

            var totaltimeNode = document.CreateElement("totaltime");
            totaltimeNode.InnerText = clip.TotalTime.ToString();
            clipNode.AppendChild(totaltimeNode);

            var urlNode = document.CreateElement("url");
            urlNode.InnerText = clip.Url;
            clipNode.AppendChild(urlNode);

            var onairdateNode = document.CreateElement("onair_date");
            // Quoting the separators keeps '-' and ':' literal whatever separators the current
            // culture uses, and HH gives a 24-hour clock, so the separators never vary with
            // culture.
            onairdateNode.InnerText = clip.OnAirDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
            clipNode.AppendChild(onairdateNode);

            return clipNode;
        }

        /// <summary>
        /// dataRootElement is the parent to attach to, and the shown caller passes the clip element
        /// returned by AddClipNodeToDocument. The on-air date comes from the clipOnAirDate argument
        /// rather than from the segment.
        /// </summary>
        internal static XmlElement AddSegmentNodeToClip(XmlDocument document, Segment segment, DateTime clipOnAirDate, XmlElement dataRootElement)
        {
            var segmentNode = document.CreateElement("segment");
            dataRootElement.AppendChild(segmentNode);

            var idNode = document.CreateElement("id");
            idNode.InnerText = segment.Id.ToString();
            segmentNode.AppendChild(idNode);

            var clipidNode = document.CreateElement("clip_id");
            clipidNode.InnerText = segment.ParentClipId.ToString();
            segmentNode.AppendChild(clipidNode);

            var titleNode = document.CreateElement("title");
            titleNode.InnerText = segment.Title;
            segmentNode.AppendChild(titleNode);

            var descriptionNode = document.CreateElement("description");
            descriptionNode.InnerText = segment.Description;
            segmentNode.AppendChild(descriptionNode);

            var onairdateNode = document.CreateElement("onair_date");
            onairdateNode.InnerText = clipOnAirDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
            segmentNode.AppendChild(onairdateNode);

            var starttimeNode = document.CreateElement("start_time");
            // Start and end are written as the raw StartSecond and EndSecond numbers, not
            // converted to a time format.
            starttimeNode.InnerText = segment.StartSecond.ToString();
            segmentNode.AppendChild(starttimeNode);

            var endtimeNode = document.CreateElement("end_time");
            endtimeNode.InnerText = segment.EndSecond.ToString();
            segmentNode.AppendChild(endtimeNode);

            var thumburlNode = document.CreateElement("thumb_url");
            thumburlNode.InnerText = segment.ThumbUrl;
            segmentNode.AppendChild(thumburlNode);

            return segmentNode;
        }

        /// <summary>
        /// Produces a keyword element whose text child is also named keyword, so the keyword string
        /// sits at keyword/keyword beneath the keywords container.
        /// </summary>
        internal static XmlElement AddKeywordNodeToSegment(XmlDocument document, Keyword keyword, XmlElement dataRootElement)
        {
            var keywordNode = document.CreateElement("keyword");
            dataRootElement.AppendChild(keywordNode);

            var idNode = document.CreateElement("id");
            idNode.InnerText = keyword.id.ToString();
            keywordNode.AppendChild(idNode);

            var segmentidNode = document.CreateElement("segment_id");
            segmentidNode.InnerText = keyword.SegmentId.ToString();
            keywordNode.AppendChild(segmentidNode);

            var keywordStringNode = document.CreateElement("keyword");
            keywordStringNode.InnerText = keyword.KeywordString;
            keywordNode.AppendChild(keywordStringNode);

            return keywordNode;
        }
    }
}
