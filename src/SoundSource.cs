/*
 * Holds one sound-source record as settable properties with defaults, and loads the records that
 * match this instance's Status through a stored procedure.
 */
using CYDERA.Framework.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYDERA.Framework.Ting
{
    public class SoundSource
    {
        #region Public Vars
        private int _id = 0;
        private string _displayname = "";
        private string _internalname = "";
        private int _status = 0;
        private string _remark = "";
        private int _displayorder = 999;
        /// <summary>
        /// Defaults to the moment the object is constructed, not to when the record was stored.
        /// </summary>
        private DateTime _addtime = DateTime.Now;
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string DisplayName
        {
            get { return _displayname; }
            set { _displayname = value; }
        }

        public string InternalName
        {
            get { return _internalname; }
            set { _internalname = value; }
        }

        public int Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        public int DisplayOrder
        {
            get { return _displayorder; }
            set { _displayorder = value; }
        }

        public DateTime AddTime
        {
            get { return _addtime; }
            set { _addtime = value; }
        }
        #endregion

        #region Extend Vars
        private string _assemblyname = "";
        private string _namespace = "";
        private string _classname = "";

        public string assemblyName
        {
            get { return _assemblyname; }
            set { _assemblyname = value; }
        }
        public string nameSpace
        {
            get { return _namespace; }
            set { _namespace = value; }
        }
        public string className
        {
            get { return _classname; }
            set { _classname = value; }
        }
        #endregion

        public List<SoundSource> List()
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            Helper.ExecuteDataSet("usp_SoundSource_List",
                                    ds,
                                    "SoundSource",
                                    new System.Data.SqlClient.SqlParameter[]{
                                    Helper.NewParameter("@Status", _status)
                                    });
            // The result is loaded into a fresh DataSet under the table name "SoundSource". ds
            // cannot become null here, so only the table and row checks matter.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                return ds.Tables[0].ToList<SoundSource>();
            }
            // No table or no rows gives null rather than an empty list, so callers must check
            // before iterating.
            return null;
        }
    }
}
