/*
 * Checks each site adapter against catalogue.json, the list of books the sites are set up to
 * serve. The expected results are the catalogue books whose title contains the keyword, kept in
 * catalogue order and cut into pages of each adapter's own size. Each adapter's Search is expected
 * to set PageCount and RecordCount. GetDetail is expected to fill the book's fields and number the
 * chapters from 1. GetDownloadUrl is expected to turn a chapter's DownUrl into the catalogue's
 * link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CYDERA.Framework.Ting.Tests
{
    /// <summary>
    /// The site adapters against the site stand-in that stubs/with-stubs starts, checked against
    /// the stand-in's catalogue.
    /// </summary>
    public class SiteTests
    {
        private const string Keyword = "江湖";
        /// <summary>
        /// Loaded once from the test output directory, so catalogue.json has to be copied there.
        /// </summary>
        private static readonly JArray Catalogue = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")));

        private static List<JToken> Matches()
        {
            // Keeps catalogue order, so page n of a site is Skip((n-1)*pageSize).Take(pageSize) of
            // this list.
            return Catalogue.Where(b => ((string)b["title"]).Contains(Keyword)).ToList();
        }

        private static JToken Book(string id)
        {
            return Catalogue.Single(b => (string)b["id"] == id);
        }

        private static IResourceSite Site(Type type)
        {
            return (IResourceSite)Activator.CreateInstance(type);
        }

        /// <summary>
        /// pageCount is recordCount divided by pageSize, rounded up. For example, TingShu520 has 45
        /// records at 10 per page, which is 4.5 and so 5 pages, while PingShu8 has 50 at 25, which
        /// is 2 pages. The last flag is true where the adapter titles chapters by number instead of
        /// by name.
        /// </summary>
        [Theory]
        [InlineData(typeof(PingShu8), 25, 2, 50, false)]
        [InlineData(typeof(Ting55), 20, 3, 60, true)]
        [InlineData(typeof(Ting56), 30, 2, 60, true)]
        [InlineData(typeof(Ting89), 12, 4, 48, false)]
        [InlineData(typeof(TingChina), 45, 1, 45, false)]
        [InlineData(typeof(TingShu520), 10, 5, 45, false)]
        [InlineData(typeof(tingzh), 12, 4, 48, false)]
        [InlineData(typeof(ysts8), 40, 2, 80, false)]
        public void SearchReadsTheFirstPageThenDetailAndLink(Type type, int pageSize, int pageCount, int recordCount, bool numberedChapters)
        {
            IResourceSite site = Site(type);

            List<AudioBooks> books = site.Search(Keyword, 1);

            Assert.Equal(Matches().Take(pageSize).Select(b => (string)b["id"]), books.Select(b => b.ID));
            Assert.Equal(Matches().Take(pageSize).Select(b => (string)b["title"]), books.Select(b => b.Title));
            Assert.Equal(pageCount, site.PageCount);
            Assert.Equal(recordCount, site.RecordCount);

            AudioBooks book = books[0];
            // The detail is checked against the catalogue entry found by ID, not by position.
            JToken expected = Book(book.ID);
            List<Sound> chapters = site.GetDetail(book);

            Assert.Equal((string)expected["author"], book.Author);
            Assert.Equal((string)expected["announcer"], book.Announcer);
            Assert.Equal((string)expected["summary"], book.Summary);
            Assert.False(string.IsNullOrEmpty(book.CoverUrl));
            JToken[] catalogueChapters = expected["chapters"].ToArray();
            // Chapter IDs must run 1, 2, 3 and so on, in the catalogue's order with no gaps.
            Assert.Equal(Enumerable.Range(1, catalogueChapters.Length), chapters.Select(c => c.ID));
            // Numbered adapters give "1", "2" and so on as titles, and the others give the
            // catalogue title.
            Assert.Equal(catalogueChapters.Select((c, i) => numberedChapters ? (i + 1).ToString() : (string)c["title"]), chapters.Select(c => c.Title));

            Assert.Equal((string)catalogueChapters[0]["link"], site.GetDownloadUrl(chapters[0].DownUrl));
        }

        [Theory]
        [InlineData(typeof(PingShu8))]
        [InlineData(typeof(Ting55))]
        [InlineData(typeof(Ting56))]
        [InlineData(typeof(Ting89))]
        [InlineData(typeof(TingChina))]
        [InlineData(typeof(TingShu520))]
        [InlineData(typeof(tingzh))]
        [InlineData(typeof(ysts8))]
        public void AKeywordWithNoMatchGivesNoBooksAndZeroTotals(Type type)
        {
            IResourceSite site = Site(type);
            // A matching search runs first, so the zero totals that follow prove the second Search
            // resets them instead of keeping the earlier counts.
            site.Search(Keyword, 1);

            Assert.Empty(site.Search("无此书", 1));
            Assert.Equal(0, site.PageCount);
            Assert.Equal(0, site.RecordCount);
        }

        /// <summary>
        /// TingChina is left out because its 45 records fit on one page of 45, so it has no second
        /// page.
        /// </summary>
        [Theory]
        [InlineData(typeof(PingShu8), 25, 2)]
        [InlineData(typeof(Ting55), 20, 3)]
        [InlineData(typeof(Ting56), 30, 2)]
        [InlineData(typeof(Ting89), 12, 4)]
        [InlineData(typeof(TingShu520), 10, 5)]
        [InlineData(typeof(tingzh), 12, 4)]
        [InlineData(typeof(ysts8), 40, 2)]
        public void ALaterPageGivesThatPageOfTheCatalogue(Type type, int pageSize, int pageCount)
        {
            IResourceSite site = Site(type);

            List<AudioBooks> books = site.Search(Keyword, 2);

            Assert.Equal(Matches().Skip(pageSize).Take(pageSize).Select(b => (string)b["id"]), books.Select(b => b.ID));
            Assert.Equal(pageCount, site.PageCount);
        }

        /// <summary>
        /// Even chapters take the other branch: Ting55's empty ourl falls back to url, Ting56's
        /// "tc" link is resolved by the player POST, Ting89's relative link by iOS.php.
        /// </summary>
        [Theory]
        [InlineData(typeof(Ting55))]
        [InlineData(typeof(Ting56))]
        [InlineData(typeof(Ting89))]
        public void TheOtherLinkBranchGivesTheChaptersLink(Type type)
        {
            IResourceSite site = Site(type);
            // The first book's second chapter is used, because its link takes the other branch.
            AudioBooks book = site.Search(Keyword, 1)[0];

            List<Sound> chapters = site.GetDetail(book);

            Assert.Equal((string)Book(book.ID)["chapters"][1]["link"], site.GetDownloadUrl(chapters[1].DownUrl));
        }

        [Fact]
        public void Ting56GivesTheUnresolvedLinkWhenThePlayerEndpointFails()
        {
            // The expected value keeps only the number's first and last parts.
            Assert.Equal("yousheng/2002/2", new Ting56().GetDownloadUrl("2002-0-2"));
        }

        [Theory]
        [InlineData(typeof(PingShu8), "999901")]
        [InlineData(typeof(Ting55), "1001-9")]
        [InlineData(typeof(Ting55), "1001")]
        public void AChapterTheSiteDoesNotKnowGivesNoLink(Type type, string number)
        {
            Assert.Equal("", Site(type).GetDownloadUrl(number));
        }

        [Fact]
        public void Ysts8LeavesTheCoverEmptyForATitleTheCoverLookupDoesNotKnow()
        {
            // Only the fields a search fills are set, and the title is one the cover lookup has no
            // entry for.
            AudioBooks book = new AudioBooks { ID = "1001", Title = "无此书", DetailUrl = "https://www.ysts8.net/Yshtml/Ys1001.html" };

            List<Sound> chapters = new ysts8().GetDetail(book);

            // A failed cover lookup leaves CoverUrl null but does not stop the chapters being
            // read.
            Assert.Null(book.CoverUrl);
            Assert.Equal(3, chapters.Count);
        }
    }
}
