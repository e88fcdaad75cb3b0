/*
 * Scrapes a second audiobook site's mobile pages in the same three steps. Search builds AudioBooks
 * items from one results page and sets PageCount and RecordCount. GetDetail fills a book's missing
 * metadata and lists its episodes. GetDownloadUrl posts an episode's book and page numbers to get
 * a media address. Episode keys pass between the last two as "book-page" strings in Sound.DownUrl.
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
    public class Ting55 : IResourceSite
    {
        public Ting55()
        {
            // Results per page on this site; it is used only to estimate RecordCount.
            _pagesize = 20;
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
            // The keyword is UTF-8 URL-encoded into the path ahead of the page number; the
            // PageIndex property is not updated.
            string sHtml = ServiceHelper.GetHtml(string.Format("https://m.ting55.com/search/{0}/page/{1}", HttpUtility.UrlEncode(Keyword, Encoding.UTF8), PageIndex));
            if (sHtml != "")
            {
                //Get清理
                sHtml = sHtml.Replace("\t", "").Replace("\r\n", "");
                // Removing the opening red span lets the result pattern match highlighted
                // keywords. The matching "</span>" stays in the text and is stripped from Author
                // and Announcer below.
                sHtml = sHtml.Replace("<span style=\"color:red;\">", "");

                //正则查找
                Match mPageCount = Regex.Match(sHtml, "<span>页次 [\\d]+/(?<PageCount>[\\d]*)</span>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                MatchCollection mc = Regex.Matches(sHtml, "<a href=\"/book/(?<Number>[\\d]*)\"><dl><dt><img src=\"(?<ImagePath>[\\s\\S]*?)\" alt=\"(?<Title>[\\s\\S]*?)\" width=\"75\" height=\"100\"></dt><dd><h3>[\\s\\S]*?</h3><p>作者：(?<Author>[\\s\\S]*?)</p><p>播音：(?<Announcer>[\\s\\S]*?)</p><p>状态：(?<Status>[\\u4e00-\\u9fa5]*)</p></dd></dl></a>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0 && mPageCount.Success)
                {
                    _pagecount = int.Parse(mPageCount.Groups["PageCount"].Value);
                    // An estimate, not a count read from the page: 3 pages times 20 gives 60.
                    _recordcount = _pagecount * _pagesize;

                    foreach (Match m in mc)
                    {
                        AudioBooks ab = new AudioBooks();
                        ab.ID = m.Groups["Number"].Value;
                        ab.Announcer = m.Groups["Announcer"].Value.Replace("</span>", "");
                        ab.Author = m.Groups["Author"].Value.Replace("</span>", "");
                        ab.Categroy = m.Groups["Categroy"].Value;
                        // The "!75" token in the thumbnail address becomes "!120"; the detail page
                        // shows its cover 120 pixels wide.
                        ab.CoverUrl = m.Groups["ImagePath"].Value.Replace("!75", "!120");
                        ab.DetailUrl = string.Format("https://m.ting55.com/book/{0}", m.Groups["Number"].Value);
                        ab.PlayUrl = string.Format("https://m.ting55.com/book/{0}", m.Groups["Number"].Value);
                        ab.Other = "状态：" + m.Groups["Status"].Value;
                        ab.Title = m.Groups["Title"].Value;
                        list.Add(ab);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Fills only empty fields of the passed item and returns its episodes. An empty fetch
        /// yields an empty list and no changes.
        /// </summary>
        public List<Sound> GetDetail(AudioBooks ab)
        {
            List<Sound> list = new List<Sound>();
            string sHtml = ServiceHelper.GetHtml(ab.DetailUrl);
            if (sHtml != "")
            {
                //正则查找
                if (string.IsNullOrEmpty(ab.Summary))
                {
                    Match msummary = Regex.Match(sHtml, "<div class=\"intro\"><p>(?<Summary>[\\s\\S]*?)</p></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (msummary.Success)
                    {
                        ab.Summary = msummary.Groups["Summary"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.CoverUrl))
                {
                    Match mimg = Regex.Match(sHtml, "<div class=\"bimg\"><img width=\"120\" height=\"160\" src=\"(?<ImagePath>[\\s\\S]*?)\" alt=\"[\\s\\S]*?\"/></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (mimg.Success)
                    {
                        ab.CoverUrl = mimg.Groups["ImagePath"].Value;
                    }
                }
                // Runs when any of the four fields is empty, but a match then overwrites all four,
                // including values set by Search. The replacements first drop the announcer span
                // and links and the closing tags before each "</p><p>", so each field is plain
                // text between paragraph tags.
                if (string.IsNullOrEmpty(ab.Title) || string.IsNullOrEmpty(ab.Author) || string.IsNullOrEmpty(ab.Announcer) || string.IsNullOrEmpty(ab.Other))
                {
                    sHtml = sHtml.Replace("<span class=\"bys\">", "");
                    sHtml = sHtml.Replace("</span></p><p>", "</p><p>");
                    sHtml = sHtml.Replace("</a></p><p>", "</p><p>");
                    sHtml = Regex.Replace(sHtml, "<a href=\"/byy/[\\w]*\" class=\"by\">", "");
                    Match minfo = Regex.Match(sHtml, "<div class=\"binfo\"><h1>(?<Title>[\\s\\S]*?)</h1><p>类型：[\\s\\S]*?</p><p>作者：(?<Author>[\\s\\S]*?)</p><p>播音：(?<Announcer>[\\s\\S]*?)</p><p>时间：[\\d-: ]*</p><p>状态：(?<Status>[\\s\\S]*?)</p></div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (minfo.Success)
                    {
                        ab.Title = minfo.Groups["Title"].Value;
                        ab.Author = minfo.Groups["Author"].Value;
                        ab.Announcer = minfo.Groups["Announcer"].Value.Replace("</a>", " / ");
                        ab.Other = "状态：" + minfo.Groups["Status"].Value;
                    }
                }

                // Matches only episode links of the form /book/ID-N for this book's ID.
                MatchCollection mc = Regex.Matches(sHtml, string.Format("<a class=\"f\" href=\"/book/{0}-(?<Number>[\\d]*)\">[\\d]*</a>", ab.ID), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0)
                {
                    for (int i = 0; i < mc.Count; i++)
                    {
                        Match m = mc[i];
                        Sound s = new Sound();
                        s.ID = i + 1;
                        // The title is just the episode number N. DownUrl joins book and episode,
                        // e.g. book 123 episode 5 gives "123-5".
                        s.Title = m.Groups["Number"].Value;
                        s.DownUrl = string.Format("{0}-{1}", ab.ID, m.Groups["Number"].Value);
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        public string GetDownloadUrl(string Number)
        {
            // Expects the "ID-N" form made by GetDetail. Input without exactly one hyphen returns
            // "" before any request is made.
            string[] s = Number.Split(new char[] { '-' });
            if (s.Length != 2)
            {
                return "";
            }

            List<DictionaryEntry> postarray = new List<DictionaryEntry>();
            postarray.Add(new DictionaryEntry("bookId", s[0]));
            postarray.Add(new DictionaryEntry("isPay", "0"));
            postarray.Add(new DictionaryEntry("page", s[1]));
            // The book ID, the page number and an isPay value of 0 are posted as form fields.
            string jsonresult = ServiceHelper.Post("https://ting55.com/glink", postarray, Encoding.UTF8);
            if (jsonresult != "")
            {
                JObject jo = (JObject)JsonConvert.DeserializeObject(jsonresult);
                // A status of "-1" gives "". Otherwise ourl is preferred, and url is used when
                // ourl is empty.
                if (jo["status"].ToString() != "-1")
                {
                    if (jo["ourl"].ToString() != "")
                    {
                        return jo["ourl"].ToString();
                    }
                    else
                    {
                        return jo["url"].ToString();
                    }
                }
            }
            return "";
        }
    }
}
