/*
 * Scrapes an audiobook site whose pages are GB2312-encoded, following the same three-step flow:
 * Search reads a result page and sets the paging counts, GetDetail completes a book from its
 * detail page and lists its episodes, and GetDownloadUrl resolves an episode key to an audio
 * address. Keywords are encoded and pages decoded as GB2312, while the cover image is looked up
 * separately by title through a UTF-8 JSON search API. Resolving audio takes two fetches: the play
 * page names an iframe, and the script in that frame assembles the address from string variables.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CYDERA.Framework.Misc;

/// <summary>
/// 听书网（ysts8）
/// </summary>
namespace CYDERA.Framework.Ting
{
    public class ysts8 : IResourceSite
    {
        #region 私有变量

        /// <summary>
        /// Fixed at 40 by the constructor; Search multiplies it by the page count to get
        /// RecordCount.
        /// </summary>
        private int _pagesize;
        private int _pageindex;
        private int _pagecount;
        private int _recordcount;
        #endregion

        #region 构造函数
        public ysts8()
        {
            _pagesize = 40;  //固定为40条记录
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
            // Counts are zeroed first, so they stay zero when the page is empty or when either
            // pattern fails.
            this.RecordCount = 0; this.PageCount = 0;
            List<AudioBooks> item = new List<AudioBooks>();
            // The site expects the keyword percent-encoded in GB2312, and the response is decoded
            // with the same code page.
            string html = ServiceHelper.GetHtml(string.Format("https://www.ysts8.net/Ys_so.asp?keyword={0}&page={1}", HttpUtility.UrlEncode(Keyword, Encoding.GetEncoding("GB2312")), PageIndex), Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                // From text like 共2/7页, the number after the slash (7) is taken as the page count.
                Match m_count = Regex.Match(html, @"共[\d]+/(?<PageCount>[\d]*)页", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Each list item supplies the book ID from its Ys{ID}.html link, the title, and
                // the narrator and status after the full-width slash. Author, summary and cover
                // are not read from this page.
                MatchCollection mc = Regex.Matches(html, @"<li><a href='/Yshtml/Ys(?<Number>[\d]+).html'>(?<Title>[\s\S]+?)<span><br>(?<Announcer>[\s\S]+?)／状态:(?<Status>[\s\S]+?)</span></a></li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Books are kept only when the page count is also found.
                if (mc.Count > 0 && m_count.Success)
                {
                    this._pagecount = int.Parse(m_count.Groups["PageCount"].Value);
                    // Every page is counted as full, so 7 pages give 7 × 40 = 280.
                    this._recordcount = this._pagecount * this._pagesize;
                    foreach (Match m in mc)
                    {
                        AudioBooks ab = new AudioBooks();
                        ab.ID = m.Groups["Number"].Value;
                        ab.Announcer = m.Groups["Announcer"].Value;
                        // GetDetail later fills the author, summary and cover from this DetailUrl.
                        ab.DetailUrl = string.Format("https://www.ysts8.net/Yshtml/Ys{0}.html", m.Groups["Number"].Value);
                        ab.DetailUrl = string.Format("https://www.ysts8.net/Yshtml/Ys{0}.html", m.Groups["Number"].Value);
                        ab.Other = string.Format("状态：{0}", m.Groups["Status"].Value);
                        ab.Title = m.Groups["Title"].Value;
                        item.Add(ab);
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// 取得选中栏目的详细内容
        /// </summary>
        public List<Sound> GetDetail(AudioBooks ab)
        {
            List<Sound> item = new List<Sound>();
            string html = ServiceHelper.GetHtml(ab.DetailUrl, null, null, Encoding.GetEncoding("GB2312"), "");
            if (html != "")
            {
                // Joining the lines lets the patterns span the whole page. Turning "&nbsp;|&nbsp;"
                // into "|" gives the author and narrator split below a plain separator.
                html = html.Replace("\t", "").Replace("\r\n", "").Replace("&nbsp;|&nbsp;", "|");
                // Unlike the other fields, Summary is overwritten whenever the page contains it.
                Match m = Regex.Match(html, "<div class=\"ny_txt\">(?<Summary>[\\s\\S]*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (m.Success)
                {
                    // The 页面地址 link back to this book's own page is cut out of the text, and both
                    // placeholders receive the same ID.
                    ab.Summary = m.Groups["Summary"].Value.Replace(string.Format("页面地址：<a href=\"https://www.ysts8.net/Yshtml/Ys{0}.html\">https://www.ysts8.net/Yshtml/Ys{1}.html</a>", ab.ID, ab.ID), "");
                }
                // The title must be settled before the author step below, which finds its text by
                // the exact <h1>Title</h1> markup.
                if (string.IsNullOrEmpty(ab.Title))
                {
                    Match m1 = Regex.Match(html, "<h1>(?<Title>[\\s\\S]+?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m1.Success)
                    {
                        ab.Title = m1.Groups["Title"].Value;
                    }
                }
                try
                {
                    // The cover comes from an external search API that is queried by title,
                    // encoded as UTF-8.
                    string getimgUrl = string.Format("http://dushu.baidu.com/api/getSearchResultData?query={0}", HttpUtility.UrlEncode(ab.Title, Encoding.UTF8));
                    string imgHtml = ServiceHelper.GetHtml(getimgUrl, Encoding.UTF8);
                    if (imgHtml != "")
                    {
                        JObject jb = (JObject)JsonConvert.DeserializeObject(imgHtml);
                        // The first entry of data.novelList supplies the cover. A missing data
                        // object, an empty list or bad JSON throws, and the empty catch swallows
                        // it, leaving CoverUrl unchanged.
                        if (jb["data"]["novelList"] != null)
                        {
                            ab.CoverUrl = jb["data"]["novelList"].First["cover"].ToString();
                        }
                    }


                }
                catch
                {
                }
                //作者，播音
                if (string.IsNullOrEmpty(ab.Author) || string.IsNullOrEmpty(ab.Announcer))
                {
                    // Author and narrator sit between the title heading and |更新时间. For
                    // <h1>T</h1>作者:A|播音:B|更新时间, the slice drops the heading and the labels,
                    // leaving A|B, which splits into author A and narrator B.
                    int index = html.IndexOf(string.Format("<h1>{0}</h1>", ab.Title));
                    int endindex = html.IndexOf("|更新时间");
                    if (index >= 0 && endindex > index)
                    {
                        string[] names = html.Substring(index, (endindex - index)).Replace(string.Format("<h1>{0}</h1>", ab.Title), "").Replace("全集", "").Replace("作者:", "").Replace("播音:", "").Split('|');
                        // Both fields are overwritten together even if only one was empty; any
                        // other part count, such as a missing narrator, leaves both unchanged.
                        if (names.Length == 2)
                        {
                            ab.Author = names[0];
                            ab.Announcer = names[1];
                        }
                    }
                }

                // Only play links that carry this book's ID match; the digits and underscores
                // after it, up to .html, become Number.
                MatchCollection mc = Regex.Matches(html, string.Format("<li><a href='/play_{0}_(?<Number>[\\d_]+).html' title='[\\s\\S]+?'>(?<Title>[\\s\\S]+?)</a></li>", ab.ID), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0)
                {
                    for (int i = 0; i < mc.Count; i++)
                    {
                        Match m1 = mc[i];
                        Sound sd = new Sound();
                        sd.ID = i + 1;
                        sd.Title = m1.Groups["Title"].Value;
                        // For ID 100 and Number 2_1 the key is 100_2_1, the form that
                        // GetDownloadUrl places into play_{0}.html.
                        sd.DownUrl = string.Format("{0}_{1}", ab.ID, m1.Groups["Number"].Value);
                        item.Add(sd);
                    }
                }
            }
            return item;
        }

        public string GetDownloadUrl(string Number)
        {
            string html = ServiceHelper.GetHtml(string.Format("https://www.ysts8.net/play_{0}.html", Number), Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                // The play page holds no audio address itself, only an iframe whose src is a
                // site-relative path to the player page.
                Match m = Regex.Match(html, "iframe src=\"(?<Url>[\\s\\S]+?)\" id=\"play\"", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (m.Success)
                {
                    // The player page is requested with fixed session and history cookies and with
                    // the play page as the referrer.
                    CookieContainer cookie = new CookieContainer();  //cookie对象
                    cookie.Add(new Cookie("ASPSESSIONIDAGBTRRQR", "IMEPJKCDAHKBHDFAMOPCIAAL", "/", "www.ysts8.net"));
                    cookie.Add(new Cookie("my_play_history", "%u8BD5%u542C%u8BB0%u5F55%uFF1A%u90FD%u5E02%u65E0%u4E0A%u4ED9%u5C0A%20%u7B2C1%u96C6%2C/play_26930_51_1_1.html%7C%u8BD5%u542C%u8BB0%u5F55%uFF1A%u90FD%u5E02%u65E0%u4E0A%u4ED9%u5C0A%20%u7B2C229%u96C6%2C/play_26930_51_1_229.html", "/", "www.ysts8.net"));
                    html = ServiceHelper.GetHtml(string.Format("https://www.ysts8.net/{0}", m.Groups["Url"].Value), null, cookie, Encoding.GetEncoding("GB2312"), string.Format("https://www.ysts8.net/play_{0}.html", Number));
                    if (html != "")
                    {
                        html = html.Replace("\t", "").Replace("\r\n", "").Replace("&nbsp;|&nbsp;", "|");
                        // The player script keeps a template in {mp3:'...'} and defines its pieces
                        // in murlN and urlN assignments; only the first match of each pattern is
                        // used.
                        Match m_url_1 = Regex.Match(html, @"{mp3:'(?<Url>[\s\S]+?)'}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        Match m_murl = Regex.Match(html, @"murl(?<Num>[\d]+) = (?<mur>[\s\S]+?);", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        // The leading semicolon keeps this pattern from matching inside a murlN
                        // assignment.
                        Match m_url = Regex.Match(html, @";url(?<Num>[\d]+) = (?<url>[\s\S]+?);", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (m_url_1.Success && m_murl.Success && m_url.Success)
                        {
                            // Quotes are stripped from all three values so that only the
                            // concatenated pieces remain.
                            string url_1 = m_url_1.Groups["Url"].Value.Replace("'", "");
                            string url = m_url.Groups["url"].Value.Replace("'", "");
                            string murl = m_murl.Groups["mur"].Value.Replace("'", "");
                            return url_1.Replace(string.Format("+url{0}+", m_url.Groups["Num"].Value), url).Replace(string.Format("+murl{0}+", m_murl.Groups["Num"].Value), murl);
                        }
                    }
                }
            }
            // Returns an empty string when either fetch is empty or any pattern fails.
            return "";
        }

    }
}
