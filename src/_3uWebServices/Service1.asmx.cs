/*
 * Runs an ASMX web service through which clients log in and then query and change the database by
 * sending SQL text together with a token. Login and MeetingLogin check credentials, store the
 * caller's token in a user table and return data, and Heartbeat swaps the stored token for a new
 * one. Most other web methods call Checkuser first and return an empty, zero, false or null result
 * when it fails. Checkuser and Login set the static SQLHelper.xml config path and
 * SQLHelper.serviceProject, which picks s_user_pos or s_user and is read again by Heartbeat.
 * Results leave in one of three shapes: DATAPACKET XML from MyHelper.ToClientDataSet through
 * DelphiQuery, JSON through JsonHelper, or a DataSet.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Services;
using Newtonsoft.Json.Linq;


namespace _3uWebServices
{
    /// <summary>
    /// Service1 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")] //命名空间
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Service1 : System.Web.Services.WebService
    {
        public static string onlinesql = @"select 1";

        /// <summary>
        /// Native entry point. The caller supplies a StringBuilder as the output buffer and gives
        /// its capacity in ADestSize, so the native code has room to write its result.
        /// </summary>
        [DllImport("ZipDLL.dll")]
        public static extern void GetSqlData(string ASource, StringBuilder ADest, int ADestSize);

        /// <summary>
        /// Allocates a buffer of size characters and returns whatever GetSqlData writes into it.
        /// DelphiQuery passes the source length plus 10 as size.
        /// </summary>
        public static string zipstring(string source, int size)
        {
            var sb = new StringBuilder(size); //分配空间,具体多大视情况而定
            GetSqlData(source, sb, size);
            return sb.ToString();
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside a T-SQL '...' literal; for example,
        /// O'Neil becomes O''Neil. A null value stays null, and string.Format then writes nothing
        /// between the quotes.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// A JToken's ToString() keeps the double quotes of a JSON string, so they are stripped and
        /// the text trimmed before the quotes are doubled. A missing key gives a null token and a
        /// NullReferenceException, which the catch in SubmitOrder turns into "false".
        /// </summary>
        private static string OrderText(JToken token)
        {
            return SqlText(token.ToString().Replace("\"", "").Trim());
        }

        /// <summary>
        /// Parses the value as a decimal in the invariant culture and writes it back the same way,
        /// so only a plain number is placed unquoted into the SQL. "12.50" stays "12.50", and
        /// because NumberStyles.Float accepts exponents, "1e2" comes out as "100". Text that is not
        /// a number throws FormatException.
        /// </summary>
        private static string OrderNumber(JToken token)
        {
            return decimal.Parse(token.ToString().Replace("\"", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 验证用户
        /// </summary>
        /// <returns></returns>
        private bool Checkuser(string tokenid)
        {
            // The config path is set on the shared static SQLHelper before anything else, so each
            // Checkuser call leaves it pointing at this site's AppConfig.xml for later SQLHelper
            // calls. A token equal to the mastertoken setting passes without a database lookup.
            // Otherwise the count of rows holding the token must be exactly "1", so both no match
            // and two users sharing one token fail.
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            if (!File.Exists(SQLHelper.xml))
            {
                return false;
            }
            if (tokenid != "" && tokenid.Equals(XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "mastertoken")))
            {
                return true;
            }
            SQLHelper.serviceProject = XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "service").ToLower();
            string mysql;
            if (SQLHelper.serviceProject.Equals("") || SQLHelper.serviceProject.Equals("pos"))
            {
                mysql = "s_user_pos";
            }
            else
            {
                mysql = "s_user";
            }
            mysql = string.Format(@"select count(*) from {0} where Tokenid='{1}'", mysql, SqlText(tokenid));
            var ds = SQLHelper.GetDataSet(mysql);
            return ds.Tables[0].Rows[0][0].ToString() == "1";
        }

        /// <summary>
        /// Returns the whole file as text, or "" when the file cannot be opened or read.
        /// </summary>
        private string readfile(string sFile)
        {
            string s = "";
            try
            {
                var aFile = new StreamReader(sFile);
                s = aFile.ReadToEnd();
                aFile.Close();
            }
            catch
            {
            }
            return s;
        }


        /// <summary>
        /// Fills a DataTable and returns it as JSON. On any error it returns the exception's full
        /// ToString() text in place of JSON.
        /// </summary>
        private string JsonQuery(string sql)
        {
            var dt = new DataTable();
            try
            {
                var da = SQLHelper.GetDataAdapter(sql);
                da.Fill(dt);
            }
            catch (Exception ee)
            {
                return ee.ToString();
            }
            return JsonHelper.ToJson(dt);
        }

        /// <summary>
        /// retype selects the output. A value of 2 gives DATAPACKET XML, passed through zipstring
        /// when large; 3 gives JSON of the DataSet; any other value gives plain DATAPACKET XML. An
        /// error while filling returns the exception text as the result.
        /// </summary>
        private string DelphiQuery(string sql, int retype)
        {
            string tmpstr;
            string tablename = "table";
            var ds = new DataSet();
            try
            {
                var da = SQLHelper.GetDataAdapter(sql);
                // AddWithKey loads key and column constraints such as MaxLength and AutoIncrement,
                // which CreateColumnSchema turns into WIDTH and Autoinc. Without it, string
                // columns would report MaxLength -1 and all get WIDTH 100.
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                da.Fill(ds, tablename);
            }
            catch (Exception ee)
            {
                return ee.ToString();
            }
            if (retype == 2)
            {
                var dss = MyHelper.ToClientDataSet(ds, tablename);
                int size = dss.Length + 10;
                try
                {
                    tmpstr = XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "filesize");
                    if (tmpstr == "") tmpstr = "50";
                    // The size test uses integer division by 1024 and compares the result with the
                    // filesize setting, which defaults to 50 when unset. With the default, a
                    // 52,000-character packet gives 50, which is not greater than 50, so it is
                    // sent as it is; 52,224 characters gives 51 and goes through zipstring. A
                    // non-numeric setting makes int.Parse throw, and the exception message is
                    // returned instead.
                    if (dss.Length / 1024 > (int.Parse(tmpstr)))
                    {
                        return zipstring(dss, size);
                    }
                    return dss;
                }
                catch (Exception ee)
                {
                    return ee.Message;
                }
            }
            if (retype == 3)
            {
                return JsonHelper.ToJson(ds);
            }
            return MyHelper.ToClientDataSet(ds, tablename);
        }

        /// <summary>
        /// Deletes one file under the site's DataXML folder. GetFullPath resolves any ".." in
        /// ptrsFile, and a result that does not start with the folder path returns false without
        /// deleting; for example, ..\web.config resolves outside the folder. File.Delete does not
        /// throw for a file that does not exist, so that case still returns true.
        /// </summary>
        [WebMethod(Description = "文件", EnableSession = true, BufferResponse = false)]
        public bool DeleteFile(string ptrsFile, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return false;
            try
            {
                //只删 DataXML 下的文件
                var folder = Path.GetFullPath(Server.MapPath(@"") + "\\DataXML\\");
                var file = Path.GetFullPath(folder + ptrsFile);
                if (!file.StartsWith(folder, StringComparison.Ordinal)) return false;
                System.IO.File.Delete(file);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Points SQLHelper at this site's config file, runs the query and returns the filled
        /// DataSet.
        /// </summary>
        private DataSet CSharpQuery(string sql)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            return SQLHelper.GetDataSet(sql);
        }

        /// <summary>
        /// Returns DATAPACKET XML, run through zipstring when it exceeds the filesize setting; ""
        /// means the token was refused.
        /// </summary>
        [WebMethod(Description = "Delphi 压缩 ", EnableSession = true, BufferResponse = false)]
        public string QueryDataToZip(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return "";
            return DelphiQuery(sql, 2);
        }

        /// <summary>
        /// Returns plain DATAPACKET XML with no size check; "" means the token was refused.
        /// </summary>
        [WebMethod(Description = "Delphi 查询", EnableSession = true, BufferResponse = false)]
        public string QueryData(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return "";
            return DelphiQuery(sql, 1);
        }

        /// <summary>
        /// Returns the value from SQLHelper.RunSQL, or 0 when the token is refused; Checkuser has
        /// already set the config path.
        /// </summary>
        [WebMethod(Description = "Delphi 执行SQL语句", EnableSession = true, BufferResponse = false)]
        public int RunSQL(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return 0;
            return SQLHelper.RunSQL(sql);
        }

        /// <summary>
        /// The procedure call text goes through the same query path as QueryData, so its result set
        /// comes back as DATAPACKET XML.
        /// </summary>
        [WebMethod(Description = "Delphi 调用存储过程", EnableSession = true, BufferResponse = false)]
        public string RunProc(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return "";
            return DelphiQuery(sql, 1);
        }

        [WebMethod(Description = "CSharp 查询 dataset")]
        public DataSet CSharpQueryData(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return null;
            return CSharpQuery(sql);
        }

        /// <summary>
        /// Serializes the whole DataSet with GetXml and hands that string to
        /// CompressionHelper.Compress; null means the token was refused.
        /// </summary>
        [WebMethod(Description = "CSharp XML压缩查询")]
        public string CSharpQueryDataZIP(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return null;
            var aset = CSharpQuery(sql);
            return CompressionHelper.Compress(aset.GetXml());
        }

        /// <summary>
        /// Returns only the XSD schema of the result, without its rows.
        /// </summary>
        [WebMethod(Description = "CSharp XmlSchema查询")]
        public string CSharpXmlSchema(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return null;
            var aset = CSharpQuery(sql);
            return aset.GetXmlSchema();
        }

        /// <summary>
        /// Runs DelphiQuery with retype 3, so the result is JsonHelper's JSON for the whole
        /// DataSet.
        /// </summary>
        [WebMethod(Description = "返回JSON 查询")]
        public string JsonQueryData(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return null;
            return DelphiQuery(sql, 3);
        }

        [WebMethod(Description = "CSharp 执行SQL语句")]
        public int CSharpRunSQL(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return 0;
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            return SQLHelper.RunSQL(sql);
        }

        /// <summary>
        /// Runs the procedure text as a query and returns all of its result sets in one DataSet;
        /// null means the token was refused.
        /// </summary>
        [WebMethod(Description = "CSharp 调用存储过程")]
        public DataSet CSharpRunProc(string sql, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return null;
            return CSharpQuery(sql);
        }

        /// <summary>
        /// Replaces the stored token oldtokenid with newtokenid in the user table chosen by
        /// SQLHelper.serviceProject and stamps Tokentime. After a true result the client must send
        /// newtokenid, because oldtokenid no longer matches any row. Returns false when the old
        /// token is refused or SQLHelper.RunSQL returns 0 or less.
        /// </summary>
        [WebMethod(Description = "心跳")]
        public bool Heartbeat(string newtokenid, string oldtokenid)
        {
            if (!Checkuser(oldtokenid)) return false;
            string mysql =
                string.Format("update {2} set Tokenid='{0}',Tokentime=getdate() where Tokenid='{1}'", SqlText(newtokenid),
                    SqlText(oldtokenid), SQLHelper.serviceProject.Equals("") || SQLHelper.serviceProject.Equals("pos") ? "s_user_pos" : "s_user");
            if (SQLHelper.RunSQL(mysql) > 0)
            {
                return true;
            }
            return false;
        }

        [WebMethod(Description = "网络测试")]
        public bool Online()
        {
            return true;
        }

        /// <summary>
        /// Works in three steps: it counts rows matching the credentials and requires exactly one,
        /// runs an update storing tokenid and the time on that user, and then runs the login
        /// procedure, returning its result set as DATAPACKET XML. The pos variant (service setting
        /// empty or "pos") also matches on shopid. A failed step returns "0". Both procedures
        /// receive usercode, password and shopid.
        /// </summary>
        [WebMethod(Description = "Delphi 登录认证")]
        public string Login(string shopid, string usercode, string password, string tokenid)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            SQLHelper.serviceProject = XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "service").ToLower();
            string sqlOne;
            string tableName;
            if (SQLHelper.serviceProject.Equals("") || SQLHelper.serviceProject.Equals("pos"))
            {
                tableName = "s_user_pos";
                sqlOne = string.Format(@"select count(*) from {0} where shopid='{1}' and usercode='{2}' and password='{3}'",
                    tableName, SqlText(shopid), SqlText(usercode), SqlText(password));
            }
            else
            {
                tableName = "s_user";
                sqlOne = string.Format(@"select count(*) from {0} where usercode='{1}' and password='{2}'", tableName,
                    SqlText(usercode), SqlText(password));
            }

            var ds = SQLHelper.GetDataSet(sqlOne);
            if (ds.Tables[0].Rows[0][0].ToString() == "1")
            {
                if (SQLHelper.serviceProject.Equals("") || SQLHelper.serviceProject.Equals("pos"))
                {
                    sqlOne =
                        string.Format(
                            @"update {0} set Tokenid='{1}',Tokentime=getdate() where shopid='{2}' and usercode='{3}'",
                            tableName, SqlText(tokenid), SqlText(shopid), SqlText(usercode));
                }
                else
                {
                    sqlOne =
                        string.Format(@"update {0} set Tokenid='{1}',Tokentime=getdate() where usercode='{2}'", tableName,
                            SqlText(tokenid), SqlText(usercode));
                }

                if (SQLHelper.RunSQL(sqlOne) > 0)
                {
                    if (SQLHelper.serviceProject.Equals("") || SQLHelper.serviceProject.Equals("pos"))
                    {
                        sqlOne =
                            string.Format(@"exec P_checklogin_pos '{0}','{1}','{2}'", SqlText(usercode),
                                SqlText(password), SqlText(shopid));
                    }
                    else
                    {
                        sqlOne = string.Format(@"exec P_checklogin_zgs '{0}','{1}','{2}'", SqlText(usercode), SqlText(password), SqlText(shopid));
                    }
                    return DelphiQuery(sqlOne, 1);
                }
                return "0";
            }
            return "0";
        }
        /// <summary>
        /// 订货会登录
        /// </summary>
        /// <param name="usercode"></param>
        /// <param name="password"></param>
        /// <param name="tokenid"></param>
        /// <returns></returns>
        [WebMethod(Description = "订货会 登录认证")]
        public string MeetingLogin(string usercode, string password, string tokenid)
        {
            // Matches s_user on usercode and password only, returning for each user the shop name
            // looked up in s_shopid and n_ShowMoney with nulls turned into 0. With at least one
            // row, the token update runs for that usercode, and when RunSQL reports more than 0
            // the rows are returned as JSON; otherwise the literal "False" is returned.
            SQLHelper.xml = Server.MapPath("AppConfig.xml");

            string sqltoken =string.Format(@"select c_ip1,Isnull(n_ShowMoney,0) as n_ShowMoney,usercode,username,shopid,shopname=(select shopname from s_shopid where shopid=s_user.shopid) from s_user where usercode='{0}'and password='{1}' ", SqlText(usercode), SqlText(password));
            string sql;
            DataSet ds = SQLHelper.GetDataSet(sqltoken);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                sql = string.Format(@"update s_user set Tokenid='{0}',Tokentime=getdate() where  usercode='{1}'",SqlText(tokenid), SqlText(usercode));
                if (SQLHelper.RunSQL(sql) > 0)
                {
                    return JsonHelper.ToJson(ds);
                }
                return "False";
                
            }  
             return "False";
        }
        /// <summary>
        /// 数据库的配置
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="dbname"></param>
        /// <returns></returns>
        [WebMethod(Description = "数据库配置")]
        public string DbConfig(string ip, string user, string password, string dbname)
        {
            // Creates AppConfig.xml with an empty Root when it is missing, and adds a Config
            // element when Read finds no text for it, then writes the four connection settings.
            // Each setting is deleted before it is inserted because Insert always appends a new
            // child. Delete's result is not checked, so a setting that is absent on first run
            // causes no failure. Returns "false" on the first failed insert and "" on success.
            string xmlPath = Server.MapPath("AppConfig.xml");
            if (!File.Exists(xmlPath))
            {
                XmlHelper.getXml(xmlPath);
            }
            if (XmlHelper.Read(xmlPath, "/Root/Config", "") == "")
            {
                XmlHelper.Insert(xmlPath, "/Root", "Config", "", "");
            }
            var names = new[] { "ip", "user", "password", "dbname" };
            var values = new[] { ip, user, password, dbname };
            for (var k = 0; k < names.Length; k++)
            {
                XmlHelper.Delete(xmlPath, "/Root/Config/" + names[k], "");
                if (!XmlHelper.Insert(xmlPath, "/Root/Config", names[k], "", values[k])) return "false";
            }
            return "";
        }
        
        /// <summary>
        /// 启动程序获取数据同步时间
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "订货会数据同步时间")]
        public string MeetingSyncDataTimes()
        {
            // Joins five Config settings with '#' in a fixed order. A missing setting yields an
            // empty segment, so the result always has four '#' separators; for example, billtime A
            // and basetime B with the rest missing give "A#B###".
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            return XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "billtime") + "#" + XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "basetime") + "#" + XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "AdminPsw") + "#" + XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "ProxyPsw") + "#" + XmlHelper.Readelement(SQLHelper.xml, "/Root/Config", "ShowMoney");
        }

        [WebMethod(Description = "测试")]
        public string test()
        {
            return "测试数据";
        }

        /// <summary>
        /// The client's JSON may arrive with &amp;quot; entities, which are turned back into quotes
        /// before it is parsed into a JArray of order lines.
        /// </summary>
        [WebMethod(Description = "订货会提交订单")]
        public string SubmitOrder(string JsonProduct, string Tokenid)
        {
            if (!Checkuser(Tokenid)) return "false";
            JsonProduct = JsonProduct.Replace("&quot;", "\"");
            JArray obj = JsonHelper.ToJArray(JsonProduct);
            //订单数据    
            try
            {
                // The first line's shopid, code and usercode decide which existing g_meeting rows
                // are cleared, and one insert follows for each line. An empty array throws here
                // and yields "false".
                string ExecSqlStr = " delete from g_meeting where shopid='" + OrderText(obj[0]["shopid"]) + "' and code='" + OrderText(obj[0]["code"]) + "' and usercode='" + OrderText(obj[0]["usercode"]) + "'";
                for (int k = 0; k < obj.Count; k++)
                {
                    ExecSqlStr = ExecSqlStr +
                        "insert into g_meeting  (scripno,shopid,code,colorid,xsize,amount,price,rebate,sale,orgprice,usercode,d_upid) " +
                        "select '" + OrderText(obj[k]["scripno"]) + "','" + OrderText(obj[k]["shopid"]) + "','" + OrderText(obj[k]["code"]) + "','" +
                        OrderText(obj[k]["colorid"]) + "','" + OrderText(obj[k]["xsize"]) + "'," +
                        OrderNumber(obj[k]["amount"]) + "," + OrderNumber(obj[k]["price"]) + "," +
                        OrderNumber(obj[k]["rebate"]) + "," + OrderNumber(obj[k]["sale"]) + "," +
                        OrderNumber(obj[k]["orgprice"]) + ",'" + OrderText(obj[k]["usercode"]) + "', getdate() ";
                }
                // The delete and the inserts run inside one transaction, and with xact_abort on, a
                // runtime error rolls the whole transaction back.
                ExecSqlStr = "  set xact_abort on  begin transaction  " + ExecSqlStr + " if @@error=0 "
          + "  begin "
          + "  commit "
          + "  end "
          + "  else "
          + "  begin   "
          + "  rollback   "
          + " end ";
                // The final select in the same batch reports the number of stored rows and the
                // latest d_upid for the shop, code and user, and that result is returned as JSON.
                ExecSqlStr = ExecSqlStr + "select count(code) as Recount,max(d_upid) as MaxDatetime from g_meeting where shopid='" + OrderText(obj[0]["shopid"]) + "' and code='" + OrderText(obj[0]["code"]) + "' and usercode='" + OrderText(obj[0]["usercode"]) + "'";

                DataSet ds = SQLHelper.GetDataSet(ExecSqlStr);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    return JsonHelper.ToJson(ds);
                }
                else
                {
                    return "false";
                }
            }
            catch (Exception)
            {
                return "false";
            }
        }
    }
}
