/*
 * Tests the three stored-procedure jobs against a SQL Server that must already be running at the
 * fixed connection string. The jobs are logging a keyword, logging a book and listing the sources.
 * Each test goes through Helper's static ConnectionString, so the static constructor must run
 * before any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYDERA.Framework.Data;
using Xunit;

namespace CYDERA.Framework.Ting.Tests
{
    /// <summary>
    /// The three database jobs against the SQL Server stand-in that stubs/with-stubs starts.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Runs before the first test, because the test host has no configuration file to supply
        /// the connection string.
        /// </summary>
        static DatabaseTests()
        {
            Helper.ConnectionString = "Data Source=127.0.0.1,11433;Initial Catalog=Ting;User ID=ting;Password=ting;Connect Timeout=5";
        }

        [Fact]
        public void SearchKeyAddLogsTheKeyword()
        {
            SearchKey key = new SearchKey { Keyword = "江湖", IP = "127.0.0.1" };
            Assert.True(key.Add());
        }

        [Fact]
        public void AudioBooksAddLogsABookWithTheFieldsASearchLeavesEmpty()
        {
            // Only the fields a search fills are set; the null Author, Summary and others are sent
            // as DBNull.
            AudioBooks book = new AudioBooks { ID = "1001", Title = "江湖夜雨01", DetailUrl = "https://m.pingshu8.com/ml/1001.html" };
            Assert.True(book.Add(1, 1, "127.0.0.1"));
        }

        [Fact]
        public void SoundSourceListGivesTheEightAdaptersInDisplayOrder()
        {
            List<SoundSource> sources = new SoundSource().List();

            // The eight class names are expected in display order, and the next line checks that
            // DisplayOrder ascends.
            Assert.Equal(new[] { "PingShu8", "Ting55", "Ting56", "Ting89", "TingChina", "TingShu520", "tingzh", "ysts8" }, sources.Select(s => s.className));
            Assert.Equal(sources.Select(s => s.DisplayOrder).OrderBy(o => o), sources.Select(s => s.DisplayOrder));
            foreach (SoundSource source in sources)
            {
                // Each row must name a type that loads, implements IResourceSite and has exactly
                // the class name stored.
                object site = Activator.CreateInstance(source.assemblyName, source.nameSpace + "." + source.className).Unwrap();
                Assert.Equal(source.className, Assert.IsAssignableFrom<IResourceSite>(site).GetType().Name);
            }
        }

        [Fact]
        public void SoundSourceListWithAStatusNoRowHasIsNull()
        {
            // A filter that matches no row gives null rather than an empty list, which is why
            // callers guard with ??.
            Assert.Null(new SoundSource { Status = 9 }.List());
        }
    }
}
