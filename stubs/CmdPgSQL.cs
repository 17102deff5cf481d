// Stand-in for the maker's OTH library (OTH.ClsPostgres.CmdPgSQL): runs SQL text on PostgreSQL through Npgsql.
using System;
using System.Data;
using System.Globalization;
using Npgsql;
using OTH.Data;

namespace OTH.ClsPostgres
{
    public static class CmdPgSQL
    {
        /// <summary>
        /// Cột đầu của dòng đầu dưới dạng chuỗi; "" khi không có dòng hoặc NULL
        /// </summary>
        public static string GetString(string pSQL)
        {
            using (var conn = new NpgsqlConnection(PgConnection.ConnectionString))
            using (var cmd = new NpgsqlCommand(pSQL, conn))
            {
                conn.Open();
                return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
            }
        }

        public static DataTable GetDataTable(string pSQL)
        {
            var dtb = new DataTable();
            using (var adapter = new NpgsqlDataAdapter(pSQL, PgConnection.ConnectionString))
            {
                adapter.Fill(dtb);
            }
            return dtb;
        }

        /// <summary>
        /// Chạy cả đoạn lệnh trong một giao dịch: tất cả cùng ghi hoặc cùng lỗi
        /// </summary>
        public static void ExecuteSQL(string pSQL, NpgsqlParameter[] pParameters = null)
        {
            using (var conn = new NpgsqlConnection(PgConnection.ConnectionString))
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                using (var cmd = new NpgsqlCommand(pSQL, conn, tran))
                {
                    if (pParameters != null) cmd.Parameters.AddRange(pParameters);
                    cmd.ExecuteNonQuery();
                    tran.Commit();
                }
            }
        }
    }
}
