using System;
using System.Data;
using System.Data.SqlClient;

namespace SharpGsDemo
{
    public class DB
    {
        /// <summary>
        /// Runs the SQL on SQL Server and returns what it selects. The text is sent as a batch, so a
        /// bare procedure name such as RXP_BackupDatabase_Mannual runs that procedure. Errors reach
        /// the caller.
        /// </summary>
        public static DataTable GetData(String sql, String ConnectionString)
        {
            DataTable dt = new DataTable();
            using (SqlConnection con = new SqlConnection(ConnectionString))
            {
                using (SqlDataAdapter da = new SqlDataAdapter(sql, con))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }
    }
}
