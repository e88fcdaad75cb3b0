/*
 * Records one search keyword with its order number and client IP by calling usp_SearchKey_Add
 * through Data.Helper. AddTime is kept on the object, but Add does not send it.
 */
using System;
using System.Data.SqlClient;
using System.Data;
namespace CYDERA.Framework.Ting
{
    public class SearchKey
    {
        /// <summary>
        /// The defaults are empty keyword and IP and order 1, so a fresh instance sends empty
        /// strings and 1 instead of nulls.
        /// </summary>
        private string _keyword = "";
        private int _searchorder = 1;
        private string _ip = "";
        private DateTime _addtime;
        public string Keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }
        public int SearchOrder
        {
            get { return _searchorder; }
            set { _searchorder = value; }
        }
        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }
        public DateTime AddTime
        {
            get { return _addtime; }
            set { _addtime = value; }
        }

        public bool Add()
        {
            SqlParameter returnpara = Data.Helper.NewParameter("@return", DbType.Int32, ParameterDirection.ReturnValue);
            Data.Helper.ExecuteNonQuery("usp_SearchKey_Add", new SqlParameter[]
			 {
				 Data.Helper.NewParameter("@Keyword",_keyword),
                 Data.Helper.NewParameter("@SearchOrder",_searchorder),
				 Data.Helper.NewParameter("@IP",_ip),
				 returnpara
			 });
            // True when the procedure returns any non-zero integer.
            return (int)returnpara.Value != 0;
        }
    }
}
