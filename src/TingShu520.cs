/*
 * Scrapes a third audio-book site with the same three-step flow. Search reads the site's total
 * result count, so RecordCount is exact and PageCount is its ceiling over a fixed PageSize of 10.
 * GetDetail fills a book's empty fields from its detail page. It then loads the chapter list from
 * a separate script file and parses it as JSON with Newtonsoft.Json. Each chapter's DownUrl is a
 * value from that list, which GetDownloadUrl resolves through a mobile page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace CYDERA.Framework.Ting
{
    public class TingShu520 : IResourceSite
    {
        public TingShu520()
        {
            _pagesize =10;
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
        public List<AudioBooks> Search(string Keyword, int PageIndex)
        {
            RecordCount = 0;
            PageCount = 0;
            List<AudioBooks> list = new List<AudioBooks>();
            string html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://www.520tingshu.com/search.asp?page={0}&searchword={1}&searchtype=-1",PageIndex,HttpUtility.UrlEncode(Keyword,Encoding.GetEncoding("GB2312"))), System.Text.Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                html = html.Replace("\t","").Replace("\r\n","");
                // Whitespace between tags is collapsed as well, since the card pattern assumes
                // adjacent tags.
                html = Regex.Replace(html, @">\s+<", "><");
                Match match = Regex.Match(html, @"共 (?<RecordCount>[\d]*) 条", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Each match is one result item. ID comes from the book link, ImagePath and Title
                // from the cover image and its alt text, Hot from the digits before the degree
                // sign, and Announcer from the following dd line. The pattern ends at the rating
                // label and ignores the rest.
                MatchCollection mc = Regex.Matches(html, @"<li><dl><dt class=""pic""><a href=""/book/book(?<Number>[\d]*).html"" target=""_blank"">" +
                    @"<span class=""Videopy""></span><img src=""/pic/uploadimg/(?<ImagePath>([\d]{4}-[\d]{1,2}/)?[\d]*.[\w]*)"" class=""pics2"" alt=""(?<Title>[\s\S]+?)"" /></a></dt>" +
                    @"<dd class=""bt""><h2><a href=""/book/book[\d]+.html"" title=""[\s\S]+?"">[\s\S]+?</a></h2>(?<Hot>[\d]+)<b>℃</b></dd>" +
                    @"<dd><span class=""l"">类型：[\s\S]*?</a></span><span class=""r""> 地区：</span></dd>" +
                    @"<dd>主演：(?<Announcer>[\s\S]*?)</dd>" +
                    @"<dd>星级：", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0 && match.Success)
                {
                    // There is no catch here: an empty RecordCount group makes int.Parse throw to
                    // the caller.
                    _recordcount = int.Parse(match.Groups["RecordCount"].Value);
                    // Decimal division keeps the fraction so the ceiling works: 23 records over 10
                    // per page give 2.3, which rounds up to 3 pages.
                    _pagecount = (int)Math.Ceiling((decimal)RecordCount / (decimal)PageSize);                  
                    foreach (Match m in mc)
                    {
                        AudioBooks ab = new AudioBooks();
                        ab.ID = m.Groups["Number"].Value;
                        ab.Announcer = m.Groups["Announcer"].Value;
                        ab.CoverUrl = string.Format("http://www.520tingshu.com/pic/uploadimg/{0}", m.Groups["ImagePath"].Value);
                        ab.DetailUrl = string.Format("http://www.520tingshu.com/book/book{0}.html", m.Groups["Number"].Value);
                        // PlayUrl points at the mobile book page, not at a chapter.
                        ab.PlayUrl = string.Format("http://m.520tingshu.com/book/?{0}.html", m.Groups["Number"].Value);
                        ab.Other = string.Format("热度：{0}℃", m.Groups["Hot"].Value);
                        ab.Title = m.Groups["Title"].Value;
                        list.Add(ab);
                    }
                }
            }
            return list;
        }
        public List<Sound> GetDetail(AudioBooks ab)
        {
            List<Sound> list = new List<Sound>();
            string html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(ab.DetailUrl, System.Text.Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                html = html.Replace("\t", "").Replace("\r\n", "");
                // Summary is the text from the first p opening after a closing div up to the next
                // p tag, and it overwrites any earlier value.
                Match match = Regex.Match(html, @"</div><p>(?<Summary>[\s\S]*?)<p>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (match.Success)
                {
                    ab.Summary = match.Groups["Summary"].Value;
                }
                // Title and cover share one image tag, so both are replaced when either is empty.
                if (string.IsNullOrEmpty(ab.Title)||string.IsNullOrEmpty(ab.CoverUrl))
                {
                    Match matchInfo =Regex.Match(html, @"<dt class=""pic""><img src=""/pic/uploadimg/(?<ImagePath>([\d]{4}-[\d]{1,2}/)?[\d]*.[\w]*)"" class=""pics3""  alt=""(?<Title>[\s\S]*?)"" /></dt>"
                        , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchInfo.Success)
                    {
                        ab.Title = matchInfo.Groups["Title"].Value;
                        ab.CoverUrl = string.Format("http://www.520tingshu.com/pic/uploadimg/{0}", matchInfo.Groups["ImagePath"].Value);
                    }
                }
                if (string.IsNullOrEmpty(ab.Author))
                {
                    // Author is taken only when the link's search word is percent-encoded as one
                    // or more %xx groups.
                    Match matchAuthor = Regex.Match(html, @"<span class=""l1""><strong>作&nbsp;&nbsp;&nbsp;&nbsp;者：</strong><a href=""/search.asp\?searchword=(%[a-z0-9A-Z]+)+"">(?<Author>[\s\S]*?)</a>&nbsp;&nbsp;</span>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchAuthor.Success)
                    {
                        ab.Author = matchAuthor.Groups["Author"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Announcer))
                {
                    Match matchAnnouncer = Regex.Match(html, @"<span class=""l1""><strong>播&nbsp;&nbsp;&nbsp;&nbsp;讲：</strong><a href=""/search.asp\?searchword=[\s\S]*?"">(?<Announcer>[\s\S]*?)</a>&nbsp;&nbsp;</span>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchAnnouncer.Success)
                    {
                        ab.Announcer = matchAnnouncer.Groups["Announcer"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Other))
                {
                    Match matchOther = Regex.Match(html, @"<span class=""l""><strong>状&nbsp;&nbsp;&nbsp;&nbsp;态：</strong>(?<Status>[\s\S]*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchOther.Success)
                    {
                        ab.Other = string.Format("状态：{0}", matchOther.Groups["Status"].Value);
                    }
                }
                // The chapter data lives in a script under a folder chosen by ID modulo 256: ID
                // 1000 gives folder 232. int.Parse throws on a non-numeric ID, and no encoding is
                // passed to this request.
                Match matchSound = Regex.Match(CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://www.520tingshu.com/playdata/{0}/{1}.js",int.Parse(ab.ID)%256,ab.ID))
                    , @"var VideoListJson=(?<SoundList>[\s\S]*?)]]]", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (matchSound.Success)
                {
                    // The lazy match stops at the first ]]] and consumes it, so one ] is added
                    // back. A capture of [["x",["t1$u1$p","t2$u2$p" becomes
                    // [["x",["t1$u1$p","t2$u2$p"]. The text after its first comma,
                    // ["t1$u1$p","t2$u2$p"], then deserializes to two strings.
                    string data = matchSound.Groups["SoundList"].Value + "]";
                    // Regex.Unescape runs before parsing to turn backslash escapes in the script
                    // into plain characters.
                    List<string> SoundList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(Regex.Unescape(data.Substring(data.IndexOf(",")+1)));
                    if (SoundList.Count>0)
	                {
                        for (int i = 0; i < SoundList.Count; i++)
		                {
                            // Only entries with exactly three $-separated parts are kept: the
                            // title, the DownUrl and a third part that is ignored.
                            string[] strSound = SoundList[i].Split('$');
                            if (strSound.Length==3)
                            {
                                Sound s  = new Sound();
                                // ID is the position plus 1, so a skipped malformed entry leaves a
                                // gap: if only entries 1 and 3 are valid, the IDs are 1 and 3.
                                s.ID = i+1;
                                s.Title = strSound[0];
                                s.DownUrl = strSound[1];
                                list.Add(s);
                            }		 
		                }
	                }
                }
            }
            return list;
        }

        public string GetDownloadUrl(string Number)
        {
            string html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://m.520tingshu.com/video/?{0}.html",Number));
            if (html!="")
            {
                // The pattern needs a quote, http: and one backslash. In JSON text where slashes
                // appear as backslash-slash, Url starts after that first backslash. Unescape turns
                // the remaining backslash-slash pairs into slashes, and the http: prefix restores
                // the leading double slash.
                Match matchURL = Regex.Match(html, "\"http:\\\\(?<Url>[\\s\\S]*?)\"\\}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (matchURL.Success)
                {
                    return "http:" + Regex.Unescape(matchURL.Groups["Url"].Value);
                }         
            }
            // Any failure to fetch or match yields an empty string.
            return "";
        } 
    }
}
