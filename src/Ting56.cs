/*
 * Scrapes a third audiobook site, whose pages are GB2312, in the same Search, GetDetail and
 * GetDownloadUrl sequence. Search leaves Other empty, so GetDetail parses the info block for its
 * items. GetDetail stores each episode as "book-middle-episode" in Sound.DownUrl. GetDownloadUrl
 * fetches that episode page and rebuilds a character string from a numeric list in its script. It
 * then returns the string's first field or asks a player endpoint for the address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using CYDERA.Framework.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYDERA.Framework.Ting
{
    public class Ting56 : IResourceSite
    {
        public Ting56()
        {
            // Results per page on this site; it is used only to estimate RecordCount.
            _pagesize = 30;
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
            RecordCount = 0;
            PageCount = 0;

            List<AudioBooks> list = new List<AudioBooks>();
            // The keyword is encoded and the reply decoded as GB2312; the PageIndex property is
            // not updated.
            string sHtml = ServiceHelper.GetHtml(string.Format("http://m.ting56.com/search.asp?page={0}&searchword={1}&searchtype=-1", PageIndex, HttpUtility.UrlEncode(Keyword, Encoding.GetEncoding("GB2312"))), Encoding.GetEncoding("GB2312"));
            if (sHtml != "")
            {
                //正则查找
                Match mPageCount = Regex.Match(sHtml, "<li id='page_num1' class=\"page_num\" >[\\d]+/(?<PageCount>[\\d]+)</li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // The img src is a fixed placeholder image, so the cover address is read from the
                // original attribute. Matching runs on the raw page with no whitespace cleanup.
                MatchCollection mc = Regex.Matches(sHtml, "<div class=\"list-ov-tw\"><div class=\"list-ov-t\"><a href=\"/mp3/(?<Number>[\\d]*).html\"><img src=\"css/b_g.gif\" original=\"(?<ImagePath>[\\s\\S]*?)\" width=\"75\" height=\"100\"></a></div><div class=\"list-ov-w\"><span class=\"bt\"><a href=\"/mp3/[\\d]*.html\">(?<Title>[\\s\\S]*?)</a></span><span class=\"zz\">作者：(?<Author>[\\s\\S]*?)</span><span class=\"zz\">播音：(?<Announcer>[\\s\\S]*?)</span><span class=\"nr\">", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0 && mPageCount.Success)
                {
                    _pagecount = int.Parse(mPageCount.Groups["PageCount"].Value);
                    // E.g. 5 pages times 30 gives an estimated 150 records.
                    _recordcount = _pagecount * _pagesize;
                    foreach (Match m in mc)
                    {
                        AudioBooks ab = new AudioBooks();
                        ab.ID = m.Groups["Number"].Value;
                        ab.Announcer = m.Groups["Announcer"].Value;
                        ab.Author = m.Groups["Author"].Value;
                        ab.Categroy = m.Groups["Categroy"].Value;
                        ab.CoverUrl = m.Groups["ImagePath"].Value;
                        ab.DetailUrl = string.Format("http://m.ting56.com/mp3/{0}.html", m.Groups["Number"].Value);
                        ab.PlayUrl = string.Format("http://m.ting56.com/mp3/{0}.html", m.Groups["Number"].Value);
                        // Because Other is empty, GetDetail's check passes for these items unless
                        // Other is set afterwards.
                        ab.Other = "";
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
            string sHtml = ServiceHelper.GetHtml(ab.DetailUrl, Encoding.GetEncoding("GB2312"));
            if (sHtml != "")
            {
                //正则查找
                if (string.IsNullOrEmpty(ab.Summary))
                {
                    Match msummary = Regex.Match(sHtml, "<div class=\"book_intro\"><b>[\\s\\S]*?有声小说简介：</b>(?<Summary>[\\s\\S]*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (msummary.Success)
                    {
                        ab.Summary = msummary.Groups["Summary"].Value;
                    }
                }

                // Any empty field triggers parsing, and a match overwrites all five. The
                // replacements turn consecutive search links into slash-separated text. For two
                // linked names A and B, the tags between them become " / ", then the first opening
                // tag and the trailing "</a>&nbsp;&nbsp;" go, leaving "A / B". The latest-chapter
                // label is renamed to the status label the pattern expects.
                if (string.IsNullOrEmpty(ab.CoverUrl) || string.IsNullOrEmpty(ab.Title) || string.IsNullOrEmpty(ab.Author) || string.IsNullOrEmpty(ab.Announcer) || string.IsNullOrEmpty(ab.Other))
                {
                    sHtml = Regex.Replace(sHtml, "</a>&nbsp;&nbsp;<a href=\"/search.asp\\?searchword=[\\s\\S]*?\">", " / ");
                    sHtml = Regex.Replace(sHtml, "<a href=\"/search.asp\\?searchword=[\\s\\S]*?\">", "");
                    sHtml = sHtml.Replace("</a>&nbsp;&nbsp;", "");
                    sHtml = sHtml.Replace("最新章节：", "状态：");
                    Match minfo = Regex.Match(sHtml, "<div class=\"list-ov-tw\"><div class=\"list-ov-t\"><img src=\"(?<ImagePath>[\\s\\S]*?)\" width=\"75\" height=\"100\"></div><div class=\"list-ov-w\"><span class=\"bt\"><a href=\"/mp3/(?<Number>[\\d]*).html\">(?<Title>[\\s\\S]*?)</a></span><span class=\"zz\">分类：<a href=\"/book/[\\d]*.html\">[\\s\\S]*?</a></span><span class=\"zz\">作者：(?<Author>[\\s\\S]*?)</span><span class=\"zz\">主播：(?<Announcer>[\\s\\S]*?)</span><span class=\"zz\">状态：(?<Status>[\\s\\S]*?)</span></div></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (minfo.Success)
                    {
                        ab.Title = minfo.Groups["Title"].Value;
                        ab.CoverUrl = minfo.Groups["ImagePath"].Value;
                        ab.Author = minfo.Groups["Author"].Value;
                        ab.Announcer = minfo.Groups["Announcer"].Value.Replace("</a>", " / ");
                        // The status text may link to an episode page; the link tags are removed
                        // so only the text follows the label.
                        ab.Other = Regex.Replace(minfo.Groups["Status"].Value, "<a href=\"/video/[\\d]*-[\\d]*-[\\d]*.html\">", "");
                        ab.Other = string.Format("状态：{0}", ab.Other.Replace("</a>", ""));
                    }
                }

                // Only this book's episode links, /video/ID-M-N.html, match. Each Sound keeps N as
                // its title and "ID-M-N" as DownUrl, e.g. "12-0-7".
                MatchCollection mc = Regex.Matches(sHtml, string.Format("<li><a title='[\\s\\S]*?' href='/video/{0}-(?<MiddleNumber>[\\d]*)-(?<Number>[\\d]*).html' target=\"_blank\">[\\s\\S]*?</a></li>", ab.ID), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0)
                {
                    for (int i = 0; i < mc.Count; i++)
                    {
                        Match m = mc[i];
                        Sound s = new Sound();
                        s.ID = i + 1;
                        s.Title = m.Groups["Number"].Value;
                        s.DownUrl = string.Format("{0}-{1}-{2}", ab.ID, m.Groups["MiddleNumber"].Value, m.Groups["Number"].Value);
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        public string GetDownloadUrl(string Number)
        {
            string sHtml = ServiceHelper.GetHtml(string.Format("http://m.ting56.com/video/{0}.html", Number), Encoding.GetEncoding("GB2312"));
            if (sHtml != "")
            {
                #region 正则获取
                // The script holds the data as a '*'-separated list of decimal numbers; only
                // digits and '*' are captured.
                Match m = Regex.Match(sHtml, "var datas=\\(FonHen_JieMa\\('(?<datas>[\\d\\*]*)'\\).split\\('&'\\)\\);var datas2 = '';", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (m.Success)
                {
                    string[] s = m.Groups["datas"].Value.Split(new char[] { '*' });
                    string ss = "";
                    // Element 0, the text before the first '*', is skipped, and each later number
                    // becomes one UTF-16 character, so "*104*105" gives "hi". An empty element
                    // between two '*' makes int.Parse throw.
                    for (int i = 1, c = s.Length; i < c; i++)
                    {
                        ss += (char)int.Parse(s[i]);
                    }
                    // The rebuilt string must split on '&' into exactly three fields; otherwise
                    // the method falls through to "".
                    string[] play = ss.Split(new char[] { '&' });
                    if (play.Length == 3)
                    {
                        if (play[2] == "tc")
                        {
                            // With "tc" as the third field, the first field is read as a slash
                            // path of at least three parts. It is rewritten as a/b/play_b_c.htm,
                            // e.g. "x/y/z" gives "x/y/play_y_z.htm", and posted along with the
                            // episode page address.
                            string[] play2 = play[0].Split(new char[] { '/' });

                            List<DictionaryEntry> args = new List<DictionaryEntry>();
                            args.Add(new DictionaryEntry("url", play2[0] + "/" + play2[1] + "/play_" + play2[1] + "_" + play2[2] + ".htm"));

                            ServiceHelper.SetAllowUnsafeHeaderParsing20(true);
                            string sJson = ServiceHelper.Post("http://m.ting56.com/fonhen_player/tingchina.php", args, Encoding.UTF8, string.Format("http://m.ting56.com/video/{0}.html", Number));
                            JObject jo = sJson != "" ? JObject.Parse(sJson) : null;
                            // Only a JSON reply whose status is "1" yields its url; an empty reply
                            // is not parsed.
                            if (jo != null && jo["status"].ToString() == "1")
                            {
                                return jo["url"].ToString();
                            }
                        }
                        else
                        {
                            // Any other third field means the first field is used directly, with
                            // ":82" removed.
                            return play[0].Replace(":82", "");
                        }
                        // Reached when the player endpoint fails or gives no status of 1; the
                        // undecoded first field is returned.
                        return play[0];
                    }
                }
                else
                {
                    // A page without the script returns the text "No Match", not "", so a caller
                    // testing only for "" would take it as an address.
                    return "No Match";
                }
                #endregion
            }
            return "";
        }
    }
}
