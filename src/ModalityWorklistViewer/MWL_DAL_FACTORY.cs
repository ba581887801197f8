/*
 * Maps a provider name to the matching worklist data layer, passing on the connection string.
 * Names are matched exactly and case-sensitively, and any other name yields null, which callers
 * must check.
 */
using System.Data.SqlClient;
using HL7MAPPING;
using Microsoft.Win32; //registry

namespace ModalityWorklistViewer
{
    public static class MWL_DAL_FACTORY
    {
        public static MWL_DAL createDataLayer(string connString, string provider)
        {
            switch (provider)
            {
                case "SQLite":
                    return new MWL_SQLITE_DAL(connString);
                case "System.Data.SqlClient":
                    return new MWL_MSSQL_DAL(connString);
                case "mysql":
                    return new MWL_MYSQL_DAL(connString);
            }
            return null;
        }
    }
}
