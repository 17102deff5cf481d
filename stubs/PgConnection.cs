// Stand-in for the maker's OTH library (OTH.Data): the connection string of the hospital's database,
// read from the environment variable OTH_PGSQL (an Npgsql connection string).
using System;

namespace OTH.Data
{
    public static class PgConnection
    {
        public static string ConnectionString
        {
            get { return Environment.GetEnvironmentVariable("OTH_PGSQL") ?? ""; }
        }
    }
}
