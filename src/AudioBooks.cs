/*
 * Carries one audio book's metadata as scraped from a site and logs it, together with a source id,
 * a type and a client IP, by calling usp_AudioBooksLog_Add through Data.Helper. The procedure's
 * return code comes back as a boolean.
 */
using System;
using System.Data.SqlClient;
using System.Data;
namespace CYDERA.Framework.Ting
{
    [Serializable]
    public class AudioBooks
    {
        public string ID { get; set; }

        public string Title { get; set; }

        public string CoverUrl { get; set; }

        public string DetailUrl { get; set; }

        public string PlayUrl { get; set; }

        public string Author { get; set; }

        public string Announcer { get; set; }

        public string Other { get; set; }

        public string Categroy { get; set; }

        public string Summary { get; set; }

        public bool Add(int SoundSourceID, int Type, string IP)
        {
            SqlParameter returnpara = Data.Helper.NewParameter("@return", DbType.Int32, ParameterDirection.ReturnValue);
            // Other is sent as @Status and SoundSourceID as @DataSource. returnpara must be in the
            // array so that the executed command fills it with the procedure's return code.
            Data.Helper.ExecuteNonQuery("usp_AudioBooksLog_Add", new SqlParameter[]
			 {
				 Data.Helper.NewParameter("@ID",ID),
				 Data.Helper.NewParameter("@Title",Title),
				 Data.Helper.NewParameter("@CoverUrl",CoverUrl),
				 Data.Helper.NewParameter("@DetailUrl",DetailUrl),
                 Data.Helper.NewParameter("@PlayUrl",PlayUrl),
				 Data.Helper.NewParameter("@Author",Author),
				 Data.Helper.NewParameter("@Announcer",Announcer),
				 Data.Helper.NewParameter("@Status",Other),
                 Data.Helper.NewParameter("@Categroy",Categroy),
                 Data.Helper.NewParameter("@Summary",Summary),
                 Data.Helper.NewParameter("@DataSource",SoundSourceID),
                 Data.Helper.NewParameter("@Type",Type),
                 Data.Helper.NewParameter("@IP",IP),
				 returnpara
			 });
            // The cast expects an integer return value: a code of 1 or any other non-zero value
            // gives true, and 0 gives false.
            return (int)returnpara.Value != 0;
        }
    }
}
