using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace CYDERA.Framework.Data
{
    /// <summary>
    /// SQL Server helper that runs stored procedures for the logging and listing classes.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Read from the calling program's configuration file (connectionStrings, name
        /// "ConnectionString"); a caller with no configuration file sets it itself.
        /// </summary>
        public static string ConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"]?.ConnectionString;

        /// <summary>
        /// A null value is sent as DBNull.
        /// </summary>
        public static SqlParameter NewParameter(string name, object value)
        {
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        public static SqlParameter NewParameter(string name, DbType type, ParameterDirection direction)
        {
            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Direction = direction;
            return parameter;
        }

        /// <summary>
        /// Runs the stored procedure; output and return-value parameters hold their values after.
        /// </summary>
        public static int ExecuteNonQuery(string procedure, SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = NewCommand(connection, procedure, parameters))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills the DataSet's table of the given name from the stored procedure.
        /// </summary>
        public static void ExecuteDataSet(string procedure, DataSet ds, string tableName, SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = NewCommand(connection, procedure, parameters))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                adapter.Fill(ds, tableName);
            }
        }

        private static SqlCommand NewCommand(SqlConnection connection, string procedure, SqlParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(procedure, connection);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// One new T per row: each column goes into the writable property of the same name, matched
        /// without regard to case; DBNull leaves the property's default.
        /// </summary>
        public static List<T> ToList<T>(this DataTable dt) where T : new()
        {
            List<T> list = new List<T>();
            foreach (DataRow row in dt.Rows)
            {
                T item = new T();
                foreach (DataColumn column in dt.Columns)
                {
                    PropertyInfo property = typeof(T).GetProperty(column.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property != null && property.CanWrite && row[column] != DBNull.Value)
                    {
                        property.SetValue(item, Convert.ChangeType(row[column], property.PropertyType));
                    }
                }
                list.Add(item);
            }
            return list;
        }
    }
}
