/*
 * Serves a mobile ordering client from one ASP.NET page: Page_Load reads the type request value,
 * passes the other request fields to one query method and writes that method's string result
 * straight into the response. Most methods build SQL text with SqlEscape and SqlNumber, run it
 * through JsonQuery and return the rows as JSON, or else a True/False marker or exception text.
 * MeetingLogin returns the user's tokenid, which the order methods and ReSetPW expect back as the
 * tokenid request field; Checkuser or ReSetPW's own WHERE clause tests it, and ReSetPW replaces it
 * with a new one. Each query method sets SQLHelper.xml to the mapped AppConfig.xml path before its
 * first SQLHelper call.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;


using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;


using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using _3uWebServices;

namespace _bridaRa
{
    public class Service : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Request[...] searches query string, form, cookies and server variables, so a client
            // may send these fields by GET or POST; a missing field arrives as null and each
            // method treats null as "no filter" or an empty literal.
            if (Request["type"] == "test")//测试连接是否正常
            {
                Response.Write("pritenoTest");
            }
            else if (Request["type"] == "SubmitOrder")//提交订单
            {
                Response.Write(SubmitOrder(Request["Content"]));
            }

            else if(Request["type"] == "Login")//登录
            {
                Response.Write(MeetingLogin(Request["usercode"], Request["password"]));
            }

            else if (Request["type"] == "Spdm")//查询服装信息
            {
                Response.Write(QuerySpdm(Request["code"]));
            }
            else if (Request["type"] == "SpdmTime")//增量查询服装信息
            {
                Response.Write(QueryUpdateSpdm(Request["time"]));
            }
            else if (Request["type"] == "PZTime")//增量查询陪装信息
            {
                Response.Write(QueryUpdatePZ(Request["time"]));
            }

            else if (Request["type"] == "SizeTime")//增量查询尺码信息
            {
                Response.Write(QueryUpdateSize(Request["time"]));
            }
            else if (Request["type"] == "Pm")//陪装主表信息
            {
                Response.Write(QueryPmaster(Request["scripno"]));
            }
            else if (Request["type"] == "Pd")//陪装明细表信息
            {
                Response.Write(QueryPdetail(Request["scripno"], Request["flag"]));
            }
            else if (Request["type"] == "OrderTime")//增量查询订单信息
            {
                Response.Write(OrderTime(Request["usercode"],Request["time"]));
            }
            else if (Request["type"] == "OrderQuery")//订单查询
            {
                Response.Write(OrderQuery(Request["usercode"], Request["code"]));
            }
          
            else if (Request["type"] == "ReferencePara")// 参考参数
            {
                Response.Write(ReferencePara());
            }
            else if (Request["type"] == "QueryShop")// 查询注册的店铺
            {
                Response.Write(QueryShop(Request["usercode"]));
                  
            }
        else if (Request["type"] == "ReSetPW")// 重置密码
        {
            Response.Write(ReSetPW(Request["usercode"], Request["password"]));
      
        }
            

       else if(Request["type"] == "AllOrderQuery")// View订单
        {
            Response.Write(AllOrderQuery(Request["UserCode"], Request["ShopID"], Request["SKU"], Request["QueryType"]));
                
        }
                

            
            else
            {
                // Any unknown or missing type falls through to this fixed marker, so the client
                // can tell an unmatched request from a failed query.
                Response.Write("priteno");
            }
        }


    #region Json
        /// <summary>
        /// Runs one SELECT and serialises the whole first result table; a failure returns the
        /// exception text in place of JSON, so callers must not assume the body always parses.
        /// </summary>
        private string JsonQuery(string sql)
        {
            DataTable dt = new DataTable();
            try
            {
                SqlDataAdapter da = SQLHelper.GetDataAdapter(sql);
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
            return JsonHelper.ToJson(dt);
        }
    #endregion

    #region SQL值
        //字符串值中的单引号转义
        private static string SqlEscape(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Doubling quotes keeps the value inside the single-quoted literal it is pasted into,
            // e.g. O'Neil becomes O''Neil; a null result is formatted by string.Format as an empty
            // string.
            return value.Replace("'", "''");
        }

        //数值：合法数字原样返回，否则返回NULL
        private static string SqlNumber(string value)
        {
            if (value == null)
            {
                return "NULL";
            }
            value = value.Trim();
            decimal number;
            // Only a sign and a decimal point are allowed, so "-12.5" passes as written, while
            // "1,000" or "1e3" becomes the unquoted SQL NULL.
            if (decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
            {
                // The trimmed text, not the parsed decimal, is returned, so " 7 " is pasted in as
                // 7 and its digits are kept exactly.
                return value;
            }
            return "NULL";
        }

        //请求的 tokenid 须为该用户登录所得的令牌
        private bool Checkuser(string usercode)
        {
            // The tokenid<>'' test means a user whose stored token is blank can never pass, and a
            // missing request token is sent as an empty string for the same reason.
            DataSet ds = SQLHelper.GetDataSet("select count(*) from s_user where usercode=@usercode and tokenid=@tokenid and tokenid<>''",
                new SqlParameter("@usercode", usercode ?? ""), new SqlParameter("@tokenid", Request["tokenid"] ?? ""));
            // Exactly one matching row is required; two rows sharing the usercode and token would
            // give a count of 2 and fail the check.
            return ds.Tables[0].Rows[0][0].ToString() == "1";
        }
    #endregion



    #region  陪装信息
        public string QueryPmaster(string scripno)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            // Style 120 renders d_id as yyyy-mm-dd hh:mi:ss, 19 characters, which fits
            // varchar(20); a null scripno returns every assembly header.
            string sql = "select scripno, iodate, n_id, convert(varchar(20),d_id ,120 ) as d_id, c_mingc, c_miaos, pic_path from g_billm_Assembling where 1=1 ";
            if (scripno != null)
            {
                sql = sql + string.Format(" and scripno='{0}'",  SqlEscape(scripno));
            }
            return JsonQuery(sql);
        }

    #endregion

        #region 查询注册的店铺
        public string QueryShop(string usercode)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            // Lists the user's own shop plus every shop whose c_hez holds that shop id, both found
            // through the user's shopid in s_user.
            string sql ="select n_id as [id],[shopid] ,[shopName] ,[C_hez]   from s_shopid where shopid=(select shopid from s_user where usercode='" + SqlEscape(usercode) + "')  or c_hez=(select shopid from s_user where usercode='" + SqlEscape(usercode) + "')";
       
            return JsonQuery(sql);
        }



        #endregion
    #region  陪装明细表信息
        public string QueryPdetail(string scripno, string bflag)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            // The left join keeps detail rows that have no image for their code and colour; c_url
            // is then null in the JSON.
            string sql = " select a.serino,scripno,[type],a.code,a.colorid,flag,a.n_id, convert(varchar(20),a.d_id ,120 ) as d_id ,c_url from g_billd_Assembling  a left join g_spdm_img b on a.code=b.code and a.colorid=b.colorid  where 1=1 ";   
         
                                                                                                                                                                                                           
            if (scripno != null)
            {
                sql = sql + string.Format(" and scripno='{0}'", SqlEscape(scripno));
            }
            if (bflag != null)
            {
                // flag is numeric, so it is pasted unquoted; a non-numeric flag becomes flag=NULL,
                // which matches no row, giving an empty array.
                sql = sql + string.Format(" and flag={0} ", SqlNumber(bflag));
            }
            return JsonQuery(sql);
        }

    #endregion

     #region 更新服装档案
        public string QueryUpdateSpdm(string time)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            string sql = "select [code],[codename],[groupno],[sale],[price] ,[ratio],convert(varchar(20),setdate ,120 ) as setdate,[colorid],[colorname],[c_xilbh],[c_xilmc],[c_kuanxbh],[c_kuanxmc],[c_kuansbh],[c_kuansmc],[c_fenggbh],[c_fenggmc] ,[c_nianfbh],[c_nianfmc],[c_jijbh],[c_jijmc],[c_pinpbh],[c_mianlbh],[c_mianlmc],[d_shangsdate],[n_status],convert(varchar(20),d_upid ,120 ) as d_upid,[note],[c_zhanting],[item1],[item2],[c_url],[jm]  from v_g_spdm where 1=1 ";
            
            if (time != null)
            {
                // Rows strictly newer than the client's last d_upid are returned, and the
                // ascending order lets the client take the final row's d_upid, already in style
                // 120, as its next time value.
                sql = sql + string.Format(" and d_upid>'{0}'", SqlEscape(time));
            }
            sql = sql +" order by d_upid" ;
            return JsonQuery(sql);
        }
    #endregion

        #region 重置密码
        public string ReSetPW(string usercode,string password)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            //须带上该用户的 tokenid；tokenid 为空（登录时 ReSetPW 为 1）的用户不带
            string sql = string.Format( "update s_user set tokenid=newid(),password='{0}' where usercode='{1}' and isnull(tokenid,'')=@tokenid",SqlEscape(password), SqlEscape(usercode));
            // True needs at least one updated row; a wrong usercode or token leaves zero rows and
            // gives False.
            if (SQLHelper.RunSQL(sql, new SqlParameter("@tokenid", Request["tokenid"] ?? "")) > 0)//更新成功后返回True
            {
                return "True";
            }
            else
            {
                return "False";
            }
          
        }
    #endregion

        #region  更新陪装信息
        public string QueryUpdatePZ(string time)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            string sql = "select  scripno, iodate, n_id, convert(varchar(20),d_id ,120 ) as d_id, c_mingc, c_miaos, pic_path from g_billm_Assembling where 1=1 ";

            if (time != null)
            {
                // Same incremental scheme as QueryUpdateSpdm, but keyed on the header's d_id
                // rather than an update column.
                sql = sql + string.Format(" and d_id>'{0}'", SqlEscape(time));
            }
            sql = sql + " order by d_id";
            return JsonQuery(sql);
        }
    #endregion
        #region  参考参数下载
        public string ReferencePara()
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            string sql = "select * from ReferencePara ";
            return JsonQuery(sql);
        }
        #endregion



    #region 更新订单信息
        public string OrderTime(string usercode ,string time)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            // The token check runs before any order data is read; failure returns the bare text
            // False, not JSON.
            if (!Checkuser(usercode)) return "False";
            string sql = "select scripno, shopid, iotime, code, colorid, xsize, amount, price, rebate, sale, orgprice, c_zuangtm, usercode, n_sample, convert(varchar(20),d_upid ,120 ) as d_upid from g_meeting where  usercode='{0}'  and  d_upid >'{1}'";
            // A null time is formatted as an empty literal, so the comparison is then made against
            // ''.
            sql = string.Format(sql, SqlEscape(usercode), SqlEscape(time));
            sql = sql + " order by d_upid";
            return JsonQuery(sql);
        }
    #endregion

        #region View订单
        public string AllOrderQuery(string UserCode, string ShopID, string SKU, string QueryType)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            if (!Checkuser(UserCode)) return "False";
            string sql = " exec AllOrderQuery '{0}','{1}','{2}','{3}' ";
               

            // Arguments go to the stored procedure by position, each as a quoted string; a null
            // field becomes ''.
            sql = string.Format(sql, SqlEscape(UserCode), SqlEscape(ShopID), SqlEscape(SKU), SqlEscape(QueryType));
            return JsonQuery(sql);
        }
        #endregion

        #region 订单查询
        public string OrderQuery(string usercode, string code)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            if (!Checkuser(usercode)) return "False";
            string sql = "select scripno, shopid, iotime, code, colorid, xsize, amount, price, rebate, sale, orgprice, c_zuangtm, usercode, n_sample, convert(varchar(20),d_upid ,120 ) as d_upid from g_meeting where  usercode='{0}'";
                       
           
            sql = string.Format(sql, SqlEscape(usercode));
            if (code != null)
            {
                // Without code every order line of the user is returned; with it only that style's
                // lines.
                sql = sql + string.Format(" and code='{0}'", SqlEscape(code));
            }
            return JsonQuery(sql);
        }
        #endregion

    #region 尺码信息
        public string QueryUpdateSize(string time)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            string sql = "select * from r_size where 1=1 ";


            if (time != null)
            {
                sql = sql + string.Format(" and d_id>'{0}'", SqlEscape(time));
            }
            return JsonQuery(sql);
        }
    #endregion


   #region 服装档案
        public string QuerySpdm(string code)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            string sql = "select [code],[codename],[groupno],[sale],[price] ,[ratio],convert(varchar(20),setdate ,120 ) as setdate,[colorid],[colorname],[c_xilbh],[c_xilmc],[c_kuanxbh],[c_kuanxmc],[c_kuansbh],[c_kuansmc],[c_fenggbh],[c_fenggmc] ,[c_nianfbh],[c_nianfmc],[c_jijbh],[c_jijmc],[c_pinpbh],[c_mianlbh],[c_mianlmc],[d_shangsdate],[n_status],convert(varchar(20),d_upid ,120 ) as d_upid,[note],[c_zhanting],[item1],[item2],[c_url],[jm]  from v_g_spdm where 1=1 ";
            
            if (code != null)
            {
                sql = sql + string.Format(" and code='{0}'", SqlEscape(code));
            }
            
            return JsonQuery(sql);
        }
    #endregion

    #region 用户登录
        public string MeetingLogin(string usercode, string password)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            // The login reply carries the token, fixed refresh intervals of 300 for SpdmTime and
            // OrderTime, the username prefixed with the name of the parent shop found through
            // c_shangc, and ReSetPW set to 1 when no token is stored yet.
            string sql = string.Format("select isnull(n_jiny,0) as n_jiny,300 as SpdmTime,300 as OrderTime,c_ip1,Isnull(n_ShowMoney,0) as n_ShowMoney,usercode,(select shopname from s_shopid where shopid=(select c_shangc from s_shopid where shopid=s_user.shopid))+'-'+username as username,shopid,shopname=(select shopname from s_shopid where shopid=s_user.shopid) ,tokenid,(case when isnull(tokenid,'')='' then 1 else 0 end ) as ReSetPW from s_user where usercode='{0}'and password='{1}' ", SqlEscape(usercode), SqlEscape(password));
                                                                                                                                                                    
            DataSet ds = SQLHelper.GetDataSet(sql);
           
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)//用户名密码正确
            {
                // A disabled account is reported before Tokentime is touched, so its login time
                // stays unchanged.
                if (ds.Tables[0].Rows[0]["n_jiny"].Equals(1))
                {
                    return "{\"Result\":\"Disabled\"}";//账户禁用
                }
                else 
                {
                    string sql1 = string.Format("update s_user set  Tokentime=getdate() where  usercode='{0}'", SqlEscape(usercode));
                  
                    // Success is reported only if the Tokentime update touched a row; the JSON
                    // then holds the whole DataSet read before the update.
                    if (SQLHelper.RunSQL(sql1) > 0)
                    {
                        return JsonHelper.ToJson(ds);//返回Json数据
                    }
                    else
                    {
                        return "{\"Result\":\"False\"}";//登录失败
                    }

                   
                }
            }
            return "{\"Result\":\"False\"}";//登录失败
        }
    #endregion

   #region 移动端提交订单
        public string SubmitOrder(string JsonProduct)
        {
            SQLHelper.xml = Server.MapPath("AppConfig.xml");
            // The content may arrive with HTML-encoded quotes, which must be restored before the
            // JSON array is parsed.
            JsonProduct = JsonProduct.Replace("&quot;", "\"");
            //--Json内容
            JArray objs = JsonHelper.ToJArray(JsonProduct);

            //删除原订单明细
            string sql = "";
            try
            {
                // The delete uses only the first row's shop, style, user and colour, so lines
                // already stored for that key are replaced by the submitted ones; an empty array
                // throws here and the catch returns False.
                sql = " delete from g_meeting where shopid='" + SqlEscape(objs[0]["shopid"].ToString().Replace("\"", "").Trim()) + "' and code='" + SqlEscape(objs[0]["code"].ToString().Replace("\"", "").Trim()) + "' and usercode='" + SqlEscape(objs[0]["usercode"].ToString().Replace("\"", "").Trim()) + "'  and colorid='" + SqlEscape(objs[0]["colorid"].ToString().Replace("\"", "").Trim()) + "'";
      
	             
                //每行的用户须为令牌的用户（同一用户只查一次）
                if (objs.Select(o => o["usercode"].ToString().Replace("\"", "").Trim()).Distinct().Any(u => !Checkuser(u))) return "False";
                // Each line becomes one INSERT with a blank scripno and the server time as d_upid;
                // text fields go through SqlEscape and the five money and quantity fields through
                // SqlNumber, so a non-numeric amount is stored as NULL.
                for (int i = 0; i < objs.Count; i++)
                {
                    //插入所有明细

                    sql = sql + "insert into g_meeting  (scripno,shopid,code,colorid,xsize,amount,price,rebate,sale,orgprice,usercode,d_upid) select ' ','" + SqlEscape(objs[i]["shopid"].ToString().Replace("\"", "").Trim()) + "','" + SqlEscape(objs[i]["code"].ToString().Replace("\"", "").Trim()) + "','" + SqlEscape(objs[i]["colorid"].ToString().Replace("\"", "").Trim()) + "','" + SqlEscape(objs[i]["xsize"].ToString().Replace("\"", "").Trim()) + "'," + SqlNumber(objs[i]["amount"].ToString().Replace("\"", "").Trim()) + "," + SqlNumber(objs[i]["price"].ToString().Replace("\"", "").Trim()) + "," + SqlNumber(objs[i]["rebate"].ToString().Replace("\"", "").Trim()) + "," + SqlNumber(objs[i]["sale"].ToString().Replace("\"", "").Trim()) + "," + SqlNumber(objs[i]["orgprice"].ToString().Replace("\"", "").Trim()) + ",'" + SqlEscape(objs[i]["usercode"].ToString().Replace("\"", "").Trim()) + "', getdate() ";
                      
                   
                }

                // xact_abort on makes a runtime error inside the batch roll back the delete and
                // all inserts together, leaving the earlier lines intact.
                sql = "  set xact_abort on  begin transaction  "+ sql + " if @@error=0   begin   commit   end   else   begin     rollback    end ";


                //查询记录数和最大时间
                sql = sql + "select count(code) as Recount, convert(varchar(20),max(d_upid) ,120 )  as MaxDatetime from g_meeting where shopid='" + SqlEscape(objs[0]["shopid"].ToString().Replace("\"", "").Trim()) + "' and code='" + SqlEscape(objs[0]["code"].ToString().Replace("\"", "").Trim()) + "' and usercode='" + SqlEscape(objs[0]["usercode"].ToString().Replace("\"", "").Trim()) + "'";
                // The trailing SELECT counts rows by the first line's shop, style and user across
                // all colours, so Recount can exceed the number of lines just sent; it is the only
                // statement producing a result set, so it supplies Tables[0].
                DataSet ds = SQLHelper.GetDataSet(sql);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    return JsonHelper.ToJson(ds);
                }

                else
                {
                    return "False";//异常：FALSE
                }
            }
            catch (Exception)
            {
                // Any failure, such as a line missing a field, whose indexer then yields null, or
                // a database error, is reported as the plain text False.
                return "False";//异常：FALSE
            }
        }
    #endregion    

    }
}
