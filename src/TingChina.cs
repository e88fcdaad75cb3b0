/*
 * Scrapes another audio-book site with the same Search, GetDetail and GetDownloadUrl flow. Search
 * results become AudioBooks. The mobile detail page supplies the remaining fields and a chapter
 * list of Sound items whose DownUrl has the form id_number, and that value names the play page
 * holding the audio address. Search reads a single unpaged result list, so after a hit PageCount
 * is 1 and PageSize equals the number of books found.
 */
using CYDERA.Framework.Misc;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace CYDERA.Framework.Ting
{
    public class TingChina : IResourceSite
    {
        public TingChina()
        {
            // This is only the starting PageSize. Search overwrites _pagesize with the hit count,
            // and a later search with no hits leaves the last value in place.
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
        public List<AudioBooks> Search(string Keyword, int PageIndex)
        {
            RecordCount = 0;
            PageCount = 0;
            List<AudioBooks> list = new List<AudioBooks>();
            // Only the keyword is sent; the PageIndex argument is not part of the request.
            string html = ServiceHelper.GetHtml(string.Format("http://www.tingchina.com/search1.asp?keyword={0}",HttpUtility.UrlEncode(Keyword,Encoding.GetEncoding("GB2312"))), System.Text.Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                // Stripping the inline styles makes highlighted entries look like plain ones. The
                // blue style becomes one space, which leaves the " >" the pattern expects before
                // the title.
                html = html.Replace("\t","").Replace("\r\n","").Replace(" style=\"background-color:#F3F3F3;\"","").Replace(" style=\"color:blue;\""," ");
                // Status is the number in parentheses after the title; it is stored in Other under
                // a fixed label with a degree sign.
                MatchCollection mc = Regex.Matches(html, @"<li><a href=""yousheng/disp_(?<Number>[\d]*).htm"" >(?<Title>[\s\S]*?)</a>\((?<Status>[\d]*)\)</li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (mc.Count > 0)
                {
                    _pagecount = 1;
                    _pagesize = mc.Count;
                    _recordcount = mc.Count;
                    foreach (Match m in mc)
                    {
                        AudioBooks ab = new AudioBooks();
                        ab.ID = m.Groups["Number"].Value;
                        // The cover file is named after the title itself, inserted without URL
                        // encoding.
                        ab.CoverUrl = string.Format("http://www.tingchina.com/cover/yousheng/{0}.gif", m.Groups["Title"].Value);
                        // Search sets no Author, Announcer, Summary or PlayUrl here; GetDetail
                        // fills the first three.
                        ab.DetailUrl = string.Format("http://m.tingchina.com/detail_{0}.htm", m.Groups["Number"].Value);
                        ab.Other = string.Format("热度：{0}℃",m.Groups["Status"].Value);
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
            string html =CYDERA.Framework.Misc.ServiceHelper.GetHtml(ab.DetailUrl, System.Text.Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                // Summary is always overwritten when found, unlike the other fields, which are
                // filled only when empty.
                Match matchSummary = Regex.Match(html,
                    @"<p class=""f8 border-bottom padding11"">(?<Summary>[\s\S]*?)</p>"
                    , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (matchSummary.Success)
                {
                    ab.Summary = matchSummary.Groups["Summary"].Value;
                }

                // Title and cover come from the same image tag, so both are replaced when either
                // is empty. A book with a title but no cover gets its title reset to the image
                // file name.
                if (string.IsNullOrEmpty(ab.Title) || string.IsNullOrEmpty(ab.CoverUrl))
                {
                    Match matchTitle = Regex.Match(html, 
                        @"<dt><img src=""http://www.tingchina.com/cover/yousheng/(?<Title>[\s\S]*?).gif"" ></dt>"
                        , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchTitle.Success)
                    {
                        ab.Title = matchTitle.Groups["Title"].Value;
                        ab.CoverUrl = string.Format("http://www.tingchina.com/cover/yousheng/{0}.gif", ab.Title);
                    }
                }

                if (string.IsNullOrEmpty(ab.Author))
                {
                    Match matchAuthor = Regex.Match(html, @"<p class=""f8"">作者：(?<Author>[\s\S]*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchAuthor.Success)
                    {
                        ab.Author = matchAuthor.Groups["Author"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Announcer))
                {
                    Match matchAnnouncer = Regex.Match(html, @"<p class=""f8"">播音：(?<Announcer>[\s\S]*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchAnnouncer.Success)
                    {
                        ab.Announcer = matchAnnouncer.Groups["Announcer"].Value;
                    }
                }
                if (string.IsNullOrEmpty(ab.Other))
                {
                    Match matchOther = Regex.Match(html, @"<p class=""f8"">状态：(?<Status>[\s\S]*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matchOther.Success)
                    {
                        ab.Other = string.Format("状态：{0}",matchOther.Groups["Status"].Value);
                    }
                }

                // Chapter links carry the book ID, so links to other books do not match. For ID
                // 42, detailplay_42_7.htm gives Number 7.
                MatchCollection mc =Regex.Matches(html,
                    string.Format(@"<a href=""detailplay_{0}_(?<Number>[\d]*).htm"">(?<Title>[\s\S]*?)</a>", ab.ID)
                    , RegexOptions.IgnoreCase | RegexOptions.Multiline);
                   
                if (mc.Count > 0)
                {
                    for (int i = 0; i < mc.Count; i++)
                    {
                        Match m = mc[i];
                        // A first link whose title is this fixed text is skipped; later links with
                        // the same text are kept.
                        if (i == 0 && m.Groups["Title"].Value == "开始试听")
                        {
                            continue;
                        }
                        Sound s = new Sound();
                        // ID is the raw index, so numbering starts at 1 when the first link was
                        // skipped and at 0 otherwise.
                        s.ID = i;
                        s.Title = m.Groups["Title"].Value;
                        // For the example above this gives 42_7, which GetDownloadUrl places into
                        // the play page name.
                        s.DownUrl = string.Format("{0}_{1}",ab.ID,m.Groups["Number"].Value);
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        public string GetDownloadUrl(string Number)
        {
            string html = CYDERA.Framework.Misc.ServiceHelper.GetHtml(string.Format("http://m.tingchina.com/detailplay_{0}.htm", Number), System.Text.Encoding.GetEncoding("GB2312"));
            if (html != "")
            {
                Match matchURL = Regex.Match(html, 
                       @"file: ""http://(?<Url>[\s\S]*?)"",", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (matchURL.Success)
                {
                    // Regex.Unescape removes backslash escapes, such as escaped slashes, before
                    // the scheme is put back.
                    return  "http://" + Regex.Unescape(matchURL.Groups["Url"].Value);
                }
            }
            return "";
        }
    }
}
