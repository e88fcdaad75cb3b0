/*
 * Scrapes a mobile audio-book site by running regular expressions over GB2312-decoded HTML, in
 * three steps that feed each other. Search turns a result page into AudioBooks with IDs and detail
 * URLs. GetDetail fills a book's missing fields and lists its chapters as Sound items whose
 * DownUrl has the form id-line-number. GetDownloadUrl resolves one such value to a playable
 * address. Search stores page and record counts on the instance, so those properties describe only
 * the latest search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Security.Cryptography;
using CYDERA.Framework.Misc;

namespace CYDERA.Framework.Ting
{
    public class Ting89 : IResourceSite
    {
        public  Ting89()
        {
            // The page size stays 12 for this site, because PageSize has no setter; the record
            // estimate in Search multiplies by it.
            _pagesize = 12;
        }
        private int _pagesize;
        public int PageSize
        {
            get
            {
                return _pagesize;
            }
        }
        private int _pageindex;
        public int PageIndex
        {
            get
            {
                return _pageindex;
            }
            set
            {
                _pageindex = value;
            }
        }
        private int _pagecount;
        public int PageCount
        {
            get
            {
                return _pagecount;
            }
            set
            {
                _pagecount = value;
            }
        }
        private int _recordcount;
        public int RecordCount
        {
            get
            {
                return _recordcount;
            }
            set
            {
                _recordcount = value;
            }
        }
        /// <summary>
        /// The page number comes in as a parameter; the PageIndex property is neither read nor
        /// updated here.
        /// </summary>
        public List<AudioBooks> Search(string Keyword, int PageIndex)
        {
            try
            {
                // Counts are cleared first, so a search with no matches, or one that throws, never
                // leaves figures from an earlier call.
                RecordCount = 0;
                PageCount = 0;
                List<AudioBooks> list = new List<AudioBooks>();
                // The keyword is URL-encoded as GB2312, and the same encoding decodes the reply.
                string html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://m.ting89.com/search.asp?page={0}&searchword={1}&searchtype=-1", PageIndex, HttpUtility.UrlEncode(Keyword,Encoding.GetEncoding("GB2312"))), System.Text.Encoding.GetEncoding("GB2312"));
                if (html != "")
                {
                    // Tabs and CRLF are removed because the card pattern below expects its tags to
                    // follow each other with nothing in between.
                    html = html.Replace("\t", "").Replace("\r\n", "");
                    // The pager shows current/total pages; the total is the page count.
                    Match match = Regex.Match(html, @"页次 [\d]*/(?<PageCount>[\d]*)</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    MatchCollection mc = Regex.Matches(html,"<div class=\"bookbox\" bookid=\"(?<Number>[\\d]*)\"><div class=\"bookimg\"><img src=\"http://cdn1.tinggs.com/pic/dc.gif\" orgsrc=\"http://cdn1.tinggs.com/pic/upload/(?<ImagePath>([\\d]{4}-[\\d]{1,2}/)?[\\d]*.[\\w]*)\"></div><div class=\"bookinfo\"><h4 class=\"bookname\">(?<Title>[\\s\\S]*?)</h4><div class=\"author\">作者：(?<Author>[\\s\\S]*?)&nbsp;&nbsp;&nbsp;播音:(?<Announcer>[\\s\\S]*?)</div><div class=\"cl0\"></div><div class=\"update\"><span>状态：</span>(?<Status>[\\u4e00-\\u9fa5]*)</div><div class=\"intro_line\"><span>简介：</span>(?<Summary>[\\s\\S]*?)</div></div></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    // Both the pager and at least one card must match; otherwise the empty list is
                    // returned with counts of 0.
                    if (mc.Count > 0 && match.Success)
                    {
                        // An empty PageCount group makes int.Parse throw, and the catch below
                        // turns that into the generic exception.
                        _pagecount = int.Parse(match.Groups["PageCount"].Value);
                        // This is only an estimate: 5 pages give 60 records even when the last
                        // page holds fewer books.
                        _recordcount = _pagecount * PageSize;
                        foreach (Match m in mc)
                        {
                            AudioBooks ab = new AudioBooks();
                            ab.ID = m.Groups["Number"].Value;
                            ab.Announcer = m.Groups["Announcer"].Value;
                            ab.Author = m.Groups["Author"].Value;
                            ab.Categroy = m.Groups["Categroy"].Value;
                            ab.Summary = m.Groups["Summary"].Value;
                            // The cover is rebuilt from the relative ImagePath on a different host
                            // than the one seen in the page.
                            ab.CoverUrl = string.Format("http://static.ting89.com/pic/upload/{0}", m.Groups["ImagePath"].Value);
                            ab.DetailUrl = string.Format("http://m.ting89.com/book/?{0}.html", m.Groups["Number"].Value);
                            // ID-0-0 follows the id-line-number shape that GetDetail gives to
                            // chapter DownUrl values.
                            ab.PlayUrl =string.Format("http://m.ting89.com/playbook/?{0}-0-0.html",m.Groups["Number"].Value);
                            // Status keeps its label prefix, the same form GetDetail writes, so
                            // the IsNullOrEmpty check there sees it as filled.
                            ab.Other = string.Format("状态：{0}", m.Groups["Status"].Value);
                            ab.Title = m.Groups["Title"].Value;
                            list.Add(ab);
                        }
                    }
                }
                return list;
            }
            catch (Exception)
            {
                // Any exception from the request or the parsing is replaced by a new Exception
                // with a fixed message and no inner exception.
                throw new Exception("DAO层异常");
            }
        }
        /// <summary>
        /// Changes ab in place: each field is read from the detail page only while it is still
        /// empty, so values set by Search are kept. There is no catch here, so exceptions from the
        /// request reach the caller.
        /// </summary>
        public List<Sound> GetDetail(AudioBooks ab)
        {
            List<Sound> list = new List<Sound>();
            string html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(ab.DetailUrl, System.Text.Encoding.GetEncoding("GB2312"));
            // With an empty page, ab is left unchanged and no chapters are returned.
            if (html !="")
            {
               if (string.IsNullOrEmpty(ab.Summary))
	           {
                    Match matchSummary = Regex.Match(html,@"<div class=""book_intro"">(?<Summary>[\s\S]*?)</div>" , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchSummary.Success)
                    {
                        ab.Summary = matchSummary.Groups["Summary"].Value;
                    }
	           }
                if (string.IsNullOrEmpty(ab.CoverUrl))
                {
                    Match matchCover = Regex.Match(html,
                        @"<img src=""http://cdn1.tinggs.com/pic/upload/(?<ImagePath>([\d]{4}-[\d]{1,2}/)?[\d]*.[\w]*)"">"
                        , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchCover.Success)
                    {
                        ab.CoverUrl = string.Format("http://static.ting89.com/pic/upload/{0}", matchCover.Groups["ImagePath"].Value);
                    }
                }
                if (string.IsNullOrEmpty(ab.Title))
                {
                    Match matchTitle = Regex.Match(html, @"<h2 class=""bookname"">(?<Title>[\s\S]*?)</h2>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchTitle.Success)
                    {
                        ab.Title = matchTitle.Groups["Title"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Author))
                {
                    Match matchAuthor = Regex.Match(html, @"<div>作者：<span>(?<Author>[\s\S]*?)</span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchAuthor.Success)
                    {
                        ab.Author = matchAuthor.Groups["Author"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Announcer))
                {
                    Match matchAnnouncer = Regex.Match(html, @"<div>播音：<span>(?<Announcer>[\s\S]*?)</span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchAnnouncer.Success)
                    {
                        ab.Announcer = matchAnnouncer.Groups["Announcer"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Other))
                {
                    Match matchOther = Regex.Match(html, @"<div>状态：<span>(?<Status>[\s\S]*?)</span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchOther.Success)
                    {
                        ab.Other = string.Format("状态：{0}", matchOther.Groups["Status"].Value);
                    }
                }

                // ab.ID is inserted into the pattern so that only this book's chapter links match;
                // after Search it holds only digits. For ID 123 and the href
                // /playbook/?123-2-5.html, line is 2 and Number is 5.
                MatchCollection mcChapter = Regex.Matches(html,
                    string.Format(@"<li><a title='[\s\S]*?' href='/playbook/\?{0}-(?<line>[\d]*)-(?<Number>[\d]*).html' target=""_self"">(?<Title>[\s\S]*?)</a></li>",ab.ID)
                    , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                   
                if (mcChapter.Count > 0)
                {
                    for (int i = 0; i < mcChapter.Count; i++)
                    {
                        Match m = mcChapter[i];
                        Sound s = new Sound();
                        // ID is the 1-based position on the page, not the site's chapter number.
                        s.ID = i+1;
                        s.Title = m.Groups["Title"].Value;
                        // For the example above, DownUrl becomes 123-2-5, the Number format that
                        // GetDownloadUrl expects.
                        s.DownUrl = string.Format("{0}-{1}-{2}",ab.ID,m.Groups["line"].Value,m.Groups["Number"].Value);
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Number is a DownUrl from GetDetail. The play page's script data either already holds a
        /// direct address or supplies the id and source for a second request.
        /// </summary>
        public string GetDownloadUrl(string Number)
        {
            string html =CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://m.ting89.com/playbook/?{0}.html", Number), null, null, System.Text.Encoding.GetEncoding("GB2312"), "");
            if (html != "")
            {
                Match matchURL = Regex.Match(html, 
                       @"var datas=\(""(?<data>[\s\S]*?)"".split\(""&""\)\);</script>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (matchURL.Success)
                {
                    string[] datas = matchURL.Groups["data"].Value.Split('&');
                    // Split returns at least one element, so datas[0] exists.
                    if (datas.Length!=0)
                    {
                        string data = HttpUtility.UrlDecode(datas[0],System.Text.Encoding.GetEncoding("GB2312"));
                        if (data.IndexOf("http://")!=-1|| data.IndexOf("https://")!=-1)
                        {
                            return data;
                        }
                    }                  
                    // line comes from the second dash-separated part of Number: 123-2-5 gives 2,
                    // and without a dash it stays 0.
                    string[] strarray = Number.Split('-');
                    string line = "0";
                    if (strarray.Length>1)
                    {
                        line = strarray[1];
                    }
                    // The second request needs the raw, undecoded first field and the third field;
                    // datas[1] is not used.
                    if (datas.Length > 2)
                    {
                       html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://down.ting89.com/ting89/js/play/iOS.php?id={0}&line={1}&from={2}&next=", datas[0], line, datas[2]));
                        if (html != "")
                        {
                            matchURL = Regex.Match(html,
                       @"<source src=""(?<Url>[\s\S]*?)"" type=""audio/mpeg"">"
                       , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                            if (matchURL.Success)
                            {
                                return matchURL.Groups["Url"].Value;
                            } 
                        }
                    }            
                }
            }
            // Reached when any fetch or match comes up empty.
            return "";
        }
    }
}
