/*
 * Turns an ADO.NET DataSet into text for clients and converts Base64. ToClientDataSet writes one
 * named table as a DATAPACKET XML string. CreateColumnSchema emits a FIELD element for each column
 * from its .NET type, and then every non-deleted row becomes a ROW element whose attributes hold
 * the formatted values, with byte arrays passed through encodebase64byte. DataSetToJson walks
 * every table of a DataSet and builds a JSON-like text keyed T1, T2 and so on. The decode helpers
 * turn Base64 back into bytes, or into a string in a named encoding. All members are static and
 * share no state.
 */
using System;
using System.Data;
using System.Text;
using Newtonsoft.Json;

namespace _3uWebServices
{
    /// <summary>
    /// MyHelper 的摘要说明
    /// </summary>
    public class MyHelper
    {
        /// <summary>
        /// Builds the packet in a single StringBuilder, writing METADATA before ROWDATA so a reader
        /// knows each column before it meets the values. An unknown TableName makes
        /// ds.Tables[TableName] null, and the call throws. A value that is DBNull or formats to an
        /// empty string is left out of its ROW, so a row of only nulls comes out as "&lt;ROW
        /// /&gt;".
        /// </summary>
        public static string ToClientDataSet(DataSet ds, string TableName)
        {
            //数据列的个数
            int ColCount = ds.Tables[TableName].Columns.Count;
            DataTable dt = ds.Tables[TableName];
            //一个字符串表示的数据包，这个数据包是clientdataset依靠这个数据包获得数据的字段信息，列数还有数据这个数据应用方式与web services使用的XML类似。
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" standalone=\"yes\"?><DATAPACKET Version=\"2.0\">");
            //区域用来定义各个字段的属性，这样当clientdataset读取的时候，就可以根据这些字段信息生成相应的数据字段。
            //<FIELDS>
            //   <FIELD attrname="effectivedate" fieldtype="date"/>
            //</FIELDS>
            xml.Append("<METADATA><FIELDS>");
            //在<fields>区域中描述的是每一个字段的名称和数据类型。
            for (var k = 0; k < ColCount; k++)
            {
                DataColumn dc = dt.Columns[k];
                string FieldType = dc.DataType.Name.ToLower();
                // Columns are declared in the same order that each ROW writes its values, since
                // both loops run k from 0 to ColCount.
                CreateColumnSchema(ref xml, dc, FieldType);
            }
            xml.Append("</FIELDS><PARAMS/></METADATA>");
            //在<ROWDATA>区域中是我们所传送的数据了，其中<ROW> 就是数据行了，这个可是真正的数据，我们需要的就是在这个节点上做文章
            xml.Append("<ROWDATA>");
            //开始循环每行数据的值
            for (int i = dt.Rows.Count, j = 0; j < i; j++)
            {
                // The values of a Deleted row cannot be read through the indexer (DataRow throws
                // DeletedRowInaccessibleException), so such rows are skipped rather than sent.
                if (dt.Rows[j].RowState == DataRowState.Deleted) continue;
                xml.Append("<ROW ");
                for (int k = 0; k < ColCount; k++)
                {
                    string sValue = "";
                    switch (dt.Columns[k].DataType.Name.ToLower())
                    {
                        case "byte[]":
                            if (Convert.IsDBNull(dt.Rows[j][k])) break;
                            sValue = encodebase64byte((byte[])dt.Rows[j].ItemArray[k]);
                            break;
                        case "datetime":
                            if (Convert.IsDBNull(dt.Rows[j][k])) break;
                            // The custom format gives a four-digit year, month and day, a literal
                            // T, then hours:minutes:seconds, with three millisecond digits
                            // appended and no separator before them.
                            sValue = ((DateTime)dt.Rows[j][k]).ToString("yyyyMMddTHH:mm:ssfff");
                            break;
                        default:
                            if (!Convert.IsDBNull(dt.Rows[j][k]))
                            {
                                sValue = dt.Rows[j].ItemArray[k].ToString();
                                // The ampersand is escaped first, because escaping it after the
                                // others would turn an already produced "&lt;" into "&amp;lt;".
                                // Example: a<b&c becomes a&lt;b&amp;c.
                                sValue = sValue.Replace("&", "&amp;");
                                sValue = sValue.Replace("<", "&lt;");
                                sValue = sValue.Replace(">", "&gt;");
                                sValue = sValue.Replace("\"", "&quot;");
                            }
                            break;
                    }
                    if (sValue.Length > 0) xml.AppendFormat("{0}=\"{1}\" ", dt.Columns[k].ColumnName, sValue);
                }
                xml.Append("/>");
            }
            xml.Append("</ROWDATA></DATAPACKET>");
            return xml.ToString();
        }

        /// <summary>
        /// Appends one FIELD element for a column whose lowercased .NET type name is FieldType.
        /// Integer types map by size (byte and int16 to i2, int32 to i4, int64 to i8) and carry
        /// SUBTYPE Autoinc when the column auto-increments. Decimal becomes fixed with 4 decimals
        /// and width 19, and Guid becomes a 38-wide string. Every branch leaves the tag open so
        /// that the shared "/&gt;" after the switch closes it, and the method returns true in every
        /// case.
        /// </summary>
        static private bool CreateColumnSchema(ref StringBuilder result, DataColumn dc, string FieldType)
        {
            switch (FieldType)
            {
                case "boolean":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "boolean");
                    break;

                case "byte":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "i2");
                    if (dc.AutoIncrement) result.Append(" SUBTYPE=\"Autoinc\"");
                    break;

                case "int16":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "i2");
                    if (dc.AutoIncrement) result.Append(" SUBTYPE=\"Autoinc\"");
                    break;

                case "int32":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "i4");
                    if (dc.AutoIncrement) result.Append(" SUBTYPE=\"Autoinc\"");
                    break;

                case "int64":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "i8");
                    if (dc.AutoIncrement) result.Append(" SUBTYPE=\"Autoinc\"");
                    break;

                case "datetime":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "dateTime");
                    break;

                case "double":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "r8");
                    break;

                case "decimal":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\" DECIMALS=\"4\" WIDTH=\"19\"", dc.ColumnName, "fixed");
                    break;

                case "guid":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\" SUBTYPE=\"Guid\" WIDTH=\"38\"", dc.ColumnName, "string");
                    break;

                case "string":
                    // A string column with a MaxLength above 8000 is declared as a bin.hex Text
                    // field instead of a sized string. A MaxLength of -1 means no limit is known,
                    // so a width of 100 is used. For a column with MaxLength 50 the tag gets
                    // WIDTH="50".
                    if (dc.MaxLength > 8000)
                    {
                        result.AppendFormat(
                            "<FIELD attrname=\"{0}\" fieldtype=\"{1}\" SUBTYPE=\"Text\"", dc.ColumnName, "bin.hex");
                    }
                    else
                    {
                        result.AppendFormat(
                            "<FIELD attrname=\"{0}\" fieldtype=\"{1}\"", dc.ColumnName, "string");
                        if (dc.MaxLength == -1) result.AppendFormat(" WIDTH=\"{0}\"", 100);
                        else result.AppendFormat(" WIDTH=\"{0}\"", dc.MaxLength);
                    }
                    break;

                case "byte[]":
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\" SUBTYPE=\"Binary\"", dc.ColumnName, "bin.hex");
                    break;

                // Any type not listed, such as single or timespan, is declared as a 100-wide
                // string. Its row values are written with ToString() by the default branch in
                // ToClientDataSet.
                default:
                    result.AppendFormat(
                        "<FIELD attrname=\"{0}\" fieldtype=\"{1}\" WIDTH=\"{2}\"", dc.ColumnName, "string", 100);
                    break;
            }
            result.Append("/>");
            return true;
        }


        /// <summary>
        /// base64编码的byte
        /// </summary>
        /// <param name="bytes">字节</param>
        /// <returns>字符串</returns>
        public static string encodebase64byte(byte[] bytes)
        {
            // Convert.ToBase64String throws on a null array, and the catch turns that into an
            // empty string, which ToClientDataSet then leaves out of the ROW.
            try
            {
                return Convert.ToBase64String(bytes);
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// 以base64解码
        /// </summary>
        /// <param name="code_type">编码类型</param>
        /// <param name="code">已编码的字符串</param>
        /// <returns>解码后的字节</returns>
        public static byte[] decodebase64(string code_type, string code)
        {
            // Malformed Base64 raises FormatException straight to the caller, since nothing here
            // catches it.
            byte[] bytes64 = Convert.FromBase64String(code); //将4字节转换为3字节
            return bytes64;
        }
        /// <summary>
        /// 以base64解码
        /// </summary>
        /// <param name="code_type">编码类型</param>
        /// <param name="code">已编码的字符串</param>
        /// <returns>解码后的字符串</returns>
        public static string decodebase64_str(string code_type, string code)
        {
            // Base64 decoding runs before the try, so bad Base64 still throws. Only a failure to
            // look up or apply the code_type encoding is caught, and then the original encoded
            // text is returned unchanged.
            string decode = "";
            byte[] bytes64 = Convert.FromBase64String(code); //将4字节转换为3字节
            try
            {
                decode = Encoding.GetEncoding(code_type).GetString(bytes64);
            }
            catch
            {
                decode = code;
            }
            return decode;
        }
		
        /// <summary>
        /// DataSet转换为Json
        /// </summary>
        /// <param name="ds">DataSet对象</param>
        /// <returns>Json字符串</returns>
        public static string DataSetToJson(DataSet ds)
        {
            // One table with the row id=1,name=A gives {T1:[{id:'1',name:'A'}]}. Keys are bare
            // column names, and each value is the cell's ToString() quoted with single quotes by
            // JsonConvert.ToString, which also escapes characters inside it. DBNull becomes ''. A
            // table with no rows gives T1:[], and a DataSet with no tables throws. Any exception
            // is rethrown as a plain Exception carrying only the original message.
            string jsonString = String.Empty;
            try
            {
                if (ds.Tables.Count == 0)
                { throw new Exception("DataSet中Tables为0"); }
                jsonString = "{";
                for (int i = 0; i < ds.Tables.Count; i++)//循环DataSet中的Tables
                {
                    jsonString += "T" + (i + 1) + ":[";
                    int j = 0;
                    for (j = 0; j < ds.Tables[i].Rows.Count; j++)//循环Tables中的行
                    {
                        jsonString += "{";
                        for (int k = 0; k < ds.Tables[i].Columns.Count; k++)//循环Tables列
                        {
                            jsonString += ds.Tables[i].Columns[k].ColumnName + ":" + JsonConvert.ToString(ds.Tables[i].Rows[j][k].ToString(), '\'');//构造Json字符串
                            // Commas are placed by comparing the index to the last one, so no
                            // comma follows the final column, row or table.
                            if (k != ds.Tables[i].Columns.Count - 1)
                            {
                                jsonString += ",";
                            }
                        }
                        jsonString += "}";
                        if (j != ds.Tables[i].Rows.Count - 1)
                        {
                            jsonString += ",";
                        }
                    }
                    jsonString += "]";
                    if (i != ds.Tables.Count - 1)
                    {
                        jsonString += ",";
                    }
                }
                jsonString += "}";
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return jsonString;
        }
    }
}
