/*
 * Contract for one audiobook site: Search returns a page of books and fills the paging counts,
 * GetDetail lists a book's episodes, and GetDownloadUrl turns an episode key into an audio
 * address.
 */
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;


namespace CYDERA.Framework.Ting
{
    public interface IResourceSite
    {

        /// <summary>
        /// 获取或设置当前页码
        /// </summary>
        int PageIndex { get; }

        /// <summary>
        /// 获取总页数
        /// </summary>
        int PageCount { get; }

        /// <summary>
        /// 获取记录总数
        /// </summary>
        int RecordCount { get; }

        /// <summary>
        /// 获取每页显示记录数
        /// </summary>
        int PageSize { get; }

        List<AudioBooks> Search(string Keyword,int PageIndex);

        List<Sound> GetDetail(AudioBooks ab);

        string GetDownloadUrl(string Number);
    }
}
