/*
 * Scrapes a mobile audiobook site by fetching its HTML pages and pulling fields out with regular
 * expressions. Search reads one result page, sets PageCount and RecordCount, and builds AudioBooks
 * that carry an ID and a DetailUrl. GetDetail takes such a book, fills any still-empty fields from
 * its detail page and lists its episodes. GetDownloadUrl takes an episode key of the form
 * GetDetail builds and extracts the audio address from the play page.
 */
using CYDERA.Framework.Misc;
using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// 智听云（tingzh)）
/// </summary>
namespace CYDERA.Framework.Ting
{
    public class tingzh : IResourceSite
    {
        #region 私有变量

        /// <summary>
        /// Fixed at construction; Search multiplies it by the page count to get RecordCount.
        /// </summary>
        private int _pagesize;
        private int _pageindex;
        private int _pagecount;
        private int _recordcount;
        #endregion

        #region 构造函数
        public tingzh()
        {
            _pagesize = 12;  //固定为12条记录
        }
        #endregion

        #region 公共属性


        /// <summary>
        /// 获取每页显示记录数
        /// </summary>
        public int PageSize
        {
            get { return _pagesize; }
        }

        /// <summary>
        /// 获取或设置当前页码
        /// </summary>
        public int PageIndex
        {
            get { return _pageindex; }
            set
            {
                _pageindex = value;
            }
        }

        /// <summary>
        /// 获取总页数
        /// </summary>
        public int PageCount
        {
            get { return _pagecount; }
            set { _pagecount = value; }
        }

        /// <summary>
        /// 获取记录总数
        /// </summary>
        public int RecordCount
        {
            get { return _recordcount; }
            set { _recordcount = value; }
        }
        #endregion

        /// <summary>
        /// 依条件取得数据源 
        /// </summary>
        public List<AudioBooks> Search(string Keyword, int PageIndex)
        {
            try
            {
                // Counts are cleared first, so an empty or unmatched search leaves both at zero
                // rather than at the previous query's values.
                this.RecordCount = 0; this.PageCount = 0;
                List<AudioBooks> item = new List<AudioBooks>();
                // The keyword is percent-encoded as UTF-8 to match the page encoding; an empty
                // response is treated as no results.
                string html = ServiceHelper.GetHtml(string.Format("https://m.tingzh.com/search.php?page={0}&searchword={1}&searchtype=", PageIndex, HttpUtility.UrlEncode(Keyword, Encoding.UTF8)), Encoding.UTF8);
                if (html != "")
                {
                    // Tabs and CRLFs are removed so the long item pattern can match tags that were
                    // split across lines, and dropping "search.php?" turns author links into the
                    // href='/searchword=...' form that the pattern expects.
                    html = html.Replace("\t", "").Replace("\r\n", "").Replace("{else}", "").Replace("search.php?", "");
                    // The number after the slash in "页次 x/y" is the total page count.
                    Match m_count = Regex.Match(html, @"</a>页次 [\d]*/(?<PageCount>[\d]*)</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    // Each match is one book card: Number is the site's book ID, ImagePath is a
                    // six-digit folder plus a file name, and Status is a run of CJK characters.
                    // The separator before 播音 is a literal &nbsp; followed by three non-breaking
                    // spaces.
                    MatchCollection mc = Regex.Matches(html, @"<div class=""bookbox"" bookid=""(?<Number>[\d]*)""><div class=""bookimg""><img src=""/templets/m/images/dc.jpg"" orgsrc=""https://www.tingzh.com/uploads/allimg/(?<ImagePath>[\d]{6}/[\d\w]+.[\w]+)""></div><div class=""bookinfo""><h4 class=""bookname"">(?<Title>[\s\S]+?)</h4><div class=""author"">作者：<a href='/searchword=[\s\S]+?'>(?<Author>[\s\S]+?)</a>&nbsp;" + "\u00A0\u00A0\u00A0" + @"播音:(?<Announcer>[\s\S]+?)</div><div class=""cl0""></div><div class=""update""><span>状态：</span>(?<Status>[一-龥]*)</div><div class=""intro_line""><span>简介：</span>(?<Summary>[\s\S]+?)</div></div></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    // Books are kept only when the page count was also found; otherwise the list
                    // stays empty and both counts stay zero.
                    if (mc.Count > 0 && m_count.Success)
                    {
                        this._pagecount = int.Parse(m_count.Groups["PageCount"].Value);
                        // Every page is counted as full, so 5 pages give 5 × 12 = 60 even if the
                        // last page holds fewer.
                        this._recordcount = this._pagecount * this._pagesize;
                        foreach (Match m in mc)
                        {
                            AudioBooks ab = new AudioBooks();
                            ab.ID = m.Groups["Number"].Value;
                            ab.Announcer = m.Groups["Announcer"].Value;
                            ab.Author = m.Groups["Author"].Value;
                            ab.Summary = m.Groups["Summary"].Value;
                            ab.CoverUrl = string.Format("https://www.tingzh.com/uploads/allimg/{0}", m.Groups["ImagePath"].Value);
                            // GetDetail later reads DetailUrl to fetch the book page and uses ID
                            // to pick out that book's episode links.
                            ab.DetailUrl = string.Format("https://m.tingzh.com/book/{0}.html", m.Groups["Number"].Value);
                            ab.PlayUrl = string.Format("https://m.tingzh.com/play/{0}-0-0.html", m.Groups["Number"].Value);
                            ab.Other = string.Format("状态：{0}", m.Groups["Status"].Value);
                            ab.Title = m.Groups["Title"].Value;
                            item.Add(ab);
                        }
                    }
                }
                return item;
            }
            catch (Exception)
            {
                // Any failure while fetching or parsing, including int.Parse of the page count, is
                // surfaced as a new Exception with a fixed message and no inner exception.
                throw new Exception("DAO层异常");
            }
        }

        /// <summary>
        /// 取得选中栏目的详细内容
        /// </summary>
        public List<Sound> GetDetail(AudioBooks ab)
        {
            List<Sound> item = new List<Sound>();
            string html = ServiceHelper.GetHtml(ab.DetailUrl, Encoding.UTF8);
            if (html != "")
            {
                // Each field below is read from the detail page only when it is still null or
                // empty, so values already set by Search are kept.
                if (string.IsNullOrEmpty(ab.Summary))
                {
                    Match m = Regex.Match(html, "<div class=\"book_intro\">(?<Summary>[\\s\\S]*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        ab.Summary = m.Groups["Summary"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.CoverUrl))
                {
                    // The cover is rebuilt with the same upload-folder prefix that Search uses.
                    Match m = Regex.Match(html, "<div class=\"bookimg\"><img src=\"https://www.tingzh.com/uploads/allimg/(?<ImagePath>[\\d]{6}/[\\d\\w]+.[\\w]+)\">", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        ab.CoverUrl = "https://www.tingzh.com/uploads/allimg/" + m.Groups["ImagePath"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Title))
                {
                    Match m = Regex.Match(html, "<h2 class=\"bookname\">(?<Title>[\\s\\S]*?)</h2>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        ab.Title = m.Groups["Title"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Author))
                {
                    Match m = Regex.Match(html, "<div>作者：<span>(?<Author>[\\s\\S]*?)</span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        ab.Author = m.Groups["Author"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Announcer))
                {
                    Match m = Regex.Match(html, "<div>播音：<span>(?<Announcer>[\\s\\S]*?)</span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        ab.Announcer = m.Groups["Announcer"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Other))
                {
                    Match m = Regex.Match(html, "<div>状态：<span>(?<Status>[\\s\\S]*?)</span></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        // The status is stored with its 状态： label, in the same form Search writes.
                        ab.Other = String.Format("状态：{0}", m.Groups["Status"].Value);
                    }
                }

                // Only play links that carry this book's ID match; the route's second and third
                // numbers are captured as line and Number.
                MatchCollection mc = Regex.Matches(html, string.Format("<li><a title='[\\s\\S]*?' href='/play/{0}-(?<line>[\\d]*)-(?<Number>[\\d]*).html' target=\"_self\">(?<Title>[\\s\\S]*?)</a></li>", ab.ID), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0)
                {
                    for (int i = 0; i < mc.Count; i++)
                    {
                        Match m = mc[i];
                        Sound sd = new Sound();
                        // Sound IDs are 1-based positions in page order, not site numbers.
                        sd.ID = i + 1;
                        sd.Title = m.Groups["Title"].Value;
                        sd.DownUrl = String.Format("{0}-{1}-{2}", ab.ID, m.Groups["line"].Value, m.Groups["Number"].Value);
                        item.Add(sd);
                    }
                }

            }
            return item;
        }

        public string GetDownloadUrl(string Number)
        {
            string html = ServiceHelper.GetHtml(string.Format("https://m.tingzh.com/play/{0}.html", Number), null, null, Encoding.UTF8, "");
            if (html != "")
            {
                // The audio address sits escaped inside a script call, var now=unescape("...");
                // the captured text is URL-decoded here.
                Match m = Regex.Match(html, @"var now=unescape\(""(?<url>[\s\S]+?)""\);", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (m.Success)
                {
                    return HttpUtility.UrlDecode(m.Groups["url"].Value);
                }
            }
            // An empty string, not null, means no address was found.
            return "";
        }

    }
}
