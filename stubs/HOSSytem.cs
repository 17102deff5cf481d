// Stand-in for the maker's OTH library (OTH.Adapter.HOSSytem): the hospital's settings, from table current.thamso.
using OTH.ClsPostgres;
using OTH.Common;

namespace OTH.Adapter
{
    public static class HOSSytem
    {
        /// <summary>
        /// Tham số ten của bệnh viện; "" khi không có
        /// </summary>
        public static string GetThamSo(string ten)
        {
            return CmdPgSQL.GetString("SELECT giatri FROM current.thamso WHERE ten = " + ten.toPgVAR());
        }
    }
}
