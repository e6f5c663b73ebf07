using System.Data;
using System.Data.SqlClient;

namespace _3uWebServices
{
    /// <summary>
    /// 数据库访问，连接参数读自 AppConfig.xml
    /// </summary>
    public class SQLHelper
    {
        public static string xml;
        public static string serviceProject;

        private static string ConnectionString()
        {
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}",
                XmlHelper.Readelement(xml, "/Root/Config", "ip"), XmlHelper.Readelement(xml, "/Root/Config", "dbname"),
                XmlHelper.Readelement(xml, "/Root/Config", "user"), XmlHelper.Readelement(xml, "/Root/Config", "password"));
        }

        public static DataSet GetDataSet(string sql, params SqlParameter[] pars)
        {
            var ds = new DataSet();
            var da = GetDataAdapter(sql);
            da.SelectCommand.Parameters.AddRange(pars);
            da.Fill(ds);
            return ds;
        }

        public static SqlDataAdapter GetDataAdapter(string sql)
        {
            return new SqlDataAdapter(sql, ConnectionString());
        }

        public static int RunSQL(string sql, params SqlParameter[] pars)
        {
            using (var conn = new SqlConnection(ConnectionString()))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(pars);
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
