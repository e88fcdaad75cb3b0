/*
 * Scrapes an audiobook site's mobile pages with regular expressions. Search reads one results page
 * into AudioBooks items and records the page count. GetDetail fills whichever fields of a chosen
 * book are still empty and lists its episodes. GetDownloadUrl turns one episode number into a
 * media address taken from a JSON reply. The calls chain in that order: GetDetail fetches the
 * item's DetailUrl, and each returned Sound carries in DownUrl the number GetDownloadUrl expects.
 * PageCount and RecordCount are instance state written by the latest Search.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using CYDERA.Framework.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYDERA.Framework.Ting
{
    public class PingShu8 : IResourceSite
    {
        public PingShu8()
        {
            // Results per page on this site; it is used only to estimate RecordCount.
            _pagesize = 25;
        }

        private int _pagesize;
        public int PageSize
        {
            get { return _pagesize; }
        }

        private int _pageindex;
        public int PageIndex
        {
            get { return _pageindex; }
            set { _pageindex = value; }
        }

        private int _pagecount;
        public int PageCount
        {
            get { return _pagecount; }
            set { _pagecount = value; }
        }

        private int _recordcount;
        public int RecordCount
        {
            get { return _recordcount; }
            set { _recordcount = value; }
        }

        public List<AudioBooks> Search(string Keyword, int PageIndex)
        {
            // Zeroed first, so a failed fetch or a page without matches leaves both counters at
            // zero alongside the empty list.
            RecordCount = 0;
            PageCount = 0;

            List<AudioBooks> list = new List<AudioBooks>();
            // The keyword is URL-encoded as GB2312 bytes. The PageIndex argument, not the
            // PageIndex property, picks the page, and the property is left unchanged. An empty
            // string from the fetch counts as failure.
            string sHtml = ServiceHelper.GetHtml(string.Format("https://m.pingshu8.com/search/1.asp?page={0}&keyword={1}&stype=", PageIndex, HttpUtility.UrlEncode(Keyword, Encoding.GetEncoding("GB2312"))));
            if (sHtml != "")
            {
                //Get清理
                sHtml = sHtml.Replace("\t", "").Replace("\r\n", "");

                //正则查找
                Match mPageCount = Regex.Match(sHtml, "[\\d]+/(?<PageCount>[\\d]+)页", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Each result is a link to ../ml/N.html whose text holds the title followed by the
                // announcer in a span; N becomes the book ID and builds the detail address.
                MatchCollection mc = Regex.Matches(sHtml, "<a href=\"../ml/(?<Number>[\\d]*).html\">(?<Title>[\\s\\S]*?)<span class='peo'>(?<Announcer>[\\s\\S]*?)</span></a>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Results are kept only when the "current/total 页" counter is also found; a
                // listing without it yields nothing.
                if (mc.Count > 0 && mPageCount.Success)
                {
                    _pagecount = int.Parse(mPageCount.Groups["PageCount"].Value);
                    // RecordCount is derived, not read from the page: 4 pages times 25 gives 100.
                    _recordcount = _pagecount * _pagesize;
                    foreach (Match m in mc)
                    {
                        AudioBooks ab = new AudioBooks();
                        ab.ID = m.Groups["Number"].Value;
                        ab.Announcer = m.Groups["Announcer"].Value;
                        ab.DetailUrl = string.Format("https://m.pingshu8.com/ml/{0}.html", m.Groups["Number"].Value);
                        ab.PlayUrl = string.Format("https://m.pingshu8.com/ml/{0}.html", m.Groups["Number"].Value);
                        ab.Title = m.Groups["Title"].Value;
                        list.Add(ab);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Mutates the passed item: each metadata field is filled from the page only when it is
        /// still null or empty, so values set by Search are kept. An empty fetch returns an empty
        /// list and leaves the item untouched.
        /// </summary>
        public List<Sound> GetDetail(AudioBooks ab)
        {
            List<Sound> list = new List<Sound>();
            // The page is decoded as GB2312 and, unlike in Search, is matched without removing
            // tabs and line breaks.
            string sHtml = ServiceHelper.GetHtml(ab.DetailUrl, Encoding.GetEncoding("GB2312"));
            if (sHtml != "")
            {
                //正则查找
                if (string.IsNullOrEmpty(ab.Summary))
                {
                    Match msummary = Regex.Match(sHtml, "<div class=\"book_intro\"><p>(?<Summary>[\\s\\S]*?)</p></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (msummary.Success)
                    {
                        ab.Summary = msummary.Groups["Summary"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.CoverUrl))
                {
                    Match mimg = Regex.Match(sHtml, "<div class=\"bookimg\"><img src=\"/Pic/(?<ImagePath>[\\d]+).jpg\" alt=\"[\\s\\S]*\"></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (mimg.Success)
                    {
                        // The number from /Pic/N.jpg is rebuilt into an absolute address on the
                        // www host.
                        ab.CoverUrl = string.Format("https://www.pingshu8.com/pic/{0}.jpg", mimg.Groups["ImagePath"].Value);
                    }
                }
                if (string.IsNullOrEmpty(ab.Title))
                {
                    Match mtitle = Regex.Match(sHtml, "<h2 class=\"bookname\">(?<Title>[\\s\\S]+?)</h2>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (mtitle.Success)
                    {
                        ab.Title = mtitle.Groups["Title"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Author))
                {
                    // The author is tried first as a search link, then as plain text inside the
                    // span.
                    Match mauthor = Regex.Match(sHtml, "作者：<span><a href=\"../search/1.asp\\?keyword=[\\s\\S]+?\">(?<Author>[\\s\\S]+?)</a> </span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (mauthor.Success)
                    {
                        ab.Author = mauthor.Groups["Author"].Value;
                    }
                    else
                    {
                        mauthor = Regex.Match(sHtml, "作者：<span>(?<Author>[\\s\\S]+?) </span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (mauthor.Success)
                        {
                            ab.Author = mauthor.Groups["Author"].Value;
                        }
                    }
                }
                if (string.IsNullOrEmpty(ab.Announcer))
                {
                    Match manc = Regex.Match(sHtml, "<div>播讲：<span><a href=\"../search/1.asp\\?keyword=[\\s\\S]+?\">(?<Announcer>[\\s\\S]+?)</a> </span>　作者：", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (manc.Success)
                    {
                        // Any "</a>" still inside the capture, as happens with several linked
                        // announcers, becomes " / " between names.
                        ab.Announcer = manc.Groups["Announcer"].Value.Replace("</a>", " / ");
                    }
                    else
                    {
                        manc = Regex.Match(sHtml, "<div>播讲：<span>(?<Announcer>[\\s\\S]+?) </span>　作者：", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (manc.Success)
                        {
                            ab.Announcer = manc.Groups["Announcer"].Value.Replace("</a>", " / ");
                        }
                    }
                }

                MatchCollection mc = Regex.Matches(sHtml, "<li><a href=\"/mp/(?<Number>[\\d]+).html\">(?<Title>[\\s\\S]+?)</a></li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0)
                {
                    for (int i = 0; i < mc.Count; i++)
                    {
                        Match m = mc[i];
                        Sound s = new Sound();
                        // ID is the 1-based position in page order; DownUrl holds only the number
                        // N from /mp/N.html, not a URL.
                        s.ID = i + 1;
                        s.Title = m.Groups["Title"].Value;
                        s.DownUrl = m.Groups["Number"].Value;
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        public string GetDownloadUrl(string Number)
        {
            string sHtml = ServiceHelper.GetHtml(string.Format("https://m.pingshu8.com/path_{0}.html?", Number), Encoding.UTF8);
            if (sHtml != "")
            {
                // The body is cast to an object, so a reply that is not a JSON object throws
                // instead of yielding "".
                JObject jo = (JObject)JsonConvert.DeserializeObject(sHtml);
                if (jo["urlpath"] != null)
                {
                    // ".flv" in urlpath becomes ".mp3"; a missing key or an empty fetch gives "".
                    return jo["urlpath"].ToString().Replace(".flv", ".mp3");
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
    }
}
