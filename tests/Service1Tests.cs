using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using System.Text.Json.Nodes;
using static Client;

public class Service1Tests
{
    const string Big = "select a.code, b.shopname, c.xsize, d.c_mingc from g_spdm a, s_shopid b, r_size c, g_billm_Assembling d, s_shopid e, g_spdm f, s_shopid g";

    [Fact]
    public void Online_and_test_answer_without_database()
    {
        Assert.Equal("true", SoapText("Online"));
        Assert.Equal("测试数据", SoapText("test"));
    }

    [Fact]
    public void MeetingSyncDataTimes_joins_the_settings()
    {
        Assert.Equal("300#600#8888#6666#1", SoapText("MeetingSyncDataTimes"));
    }

    [Fact]
    public void DbConfig_writes_database_settings_and_keeps_the_others()
    {
        var file = AppFile("_3uWebServices", "AppConfig.xml");
        var saved = File.ReadAllBytes(file);
        try
        {
            Assert.Equal("", SoapText("DbConfig", "ip", "10.1.1.1", "user", "u1", "password", "p1", "dbname", "d1"));
            var config = XElement.Load(file).Element("Config");
            Assert.Equal(new[] { "10.1.1.1", "u1", "p1", "d1", "pos" },
                new[] { "ip", "user", "password", "dbname", "service" }.Select(n => config.Elements(n).Single().Value));

            File.Delete(file);
            SoapText("DbConfig", "ip", "127.0.0.1", "user", "sa", "password", "sa", "dbname", "meeting");
            Assert.Equal("127.0.0.1", XElement.Load(file).Element("Config").Element("ip").Value);

            File.WriteAllText(file, "<Settings/>");
            Assert.Equal("false", SoapText("DbConfig", "ip", "127.0.0.1", "user", "sa", "password", "sa", "dbname", "meeting"));
        }
        finally
        {
            File.WriteAllBytes(file, saved);
        }
    }

    [Fact]
    public void Login_gives_the_user_row_and_a_working_token()
    {
        Assert.Equal("0", SoapText("Login", "shopid", "S01", "usercode", "pos1", "password", "bad", "tokenid", "t-bad"));
        Assert.Equal("", SoapText("QueryData", "sql", "select 1 as n", "Tokenid", "t-bad"));
        Assert.Equal("", SoapText("QueryData", "sql", "select 1 as n", "Tokenid", "YOUR_MASTER_TOKEN"));
        var token = Guid.NewGuid().ToString();
        var row = Rows(SoapText("Login", "shopid", "S01", "usercode", "pos1", "password", "pw1", "tokenid", token)).Single();
        Assert.Equal("Bob", row.Attribute("username").Value);
        Assert.Equal(token, row.Attribute("Tokenid").Value);
        Assert.Single(Rows(SoapText("QueryData", "sql", "select 1 as n", "Tokenid", token)));
    }

    [Fact]
    public void Login_head_office_uses_s_user_when_service_is_not_pos()
    {
        var file = AppFile("_3uWebServices", "AppConfig.xml");
        var saved = File.ReadAllBytes(file);
        try
        {
            var doc = XDocument.Load(file);
            doc.Root.Element("Config").Element("service").Value = "zgs";
            doc.Save(file);
            var token = Guid.NewGuid().ToString();
            var row = Rows(SoapText("Login", "shopid", "", "usercode", "alice", "password", "pw2", "tokenid", token)).Single();
            Assert.Equal("10.0.0.5", row.Attribute("c_ip1").Value);
            Assert.Equal("1", SoapText("RunSQL", "sql", "update s_user set c_ip1='10.0.0.5' where usercode='alice'", "Tokenid", token));
            Assert.Equal("true", SoapText("Heartbeat", "newtokenid", token + "-2", "oldtokenid", token));
            Assert.Equal("0", SoapText("Login", "shopid", "", "usercode", "pos1", "password", "pw1", "tokenid", token));
        }
        finally
        {
            File.WriteAllBytes(file, saved);
        }
    }

    [Fact]
    public void QueryData_and_RunProc_give_typed_client_datasets()
    {
        var token = Login();
        var xml = SoapText("QueryData", "sql", "select code, amount, n_sample, d_upid from g_meeting where scripno='O1'", "Tokenid", token);
        var fields = XElement.Parse(xml).Descendants("FIELD").ToDictionary(f => f.Attribute("attrname").Value, f => f.Attribute("fieldtype").Value);
        Assert.Equal(new[] { "string", "r8", "i4", "dateTime" }, new[] { "code", "amount", "n_sample", "d_upid" }.Select(n => fields[n]));
        var row = Rows(xml).Single();
        Assert.Equal(new[] { "T200", "3", "0", "20260501T12:00:00000" }, row.Attributes().Select(a => a.Value));

        var proc = Rows(SoapText("RunProc", "sql", "exec P_checklogin_pos 'pos1','pw1','S01'", "Tokenid", token)).Single();
        Assert.Equal(token, proc.Attribute("Tokenid").Value);
        Assert.Contains("no such column", SoapText("QueryData", "sql", "select nosuch from g_meeting", "Tokenid", token));
    }

    [Fact]
    public void RunSQL_and_CSharpRunSQL_count_rows_and_change_data()
    {
        var token = Login();
        Assert.Equal("1", SoapText("RunSQL", "sql", "insert into g_spdm_img (code, colorid, c_url) values ('Z9', '01', 'u1')", "Tokenid", token));
        Assert.Equal("1", SoapText("CSharpRunSQL", "sql", "update g_spdm_img set c_url='u2' where code='Z9'", "Tokenid", token));
        Assert.Equal("u2", Rows(SoapText("QueryData", "sql", "select c_url from g_spdm_img where code='Z9'", "Tokenid", token)).Single().Attribute("c_url").Value);
    }

    [Fact]
    public void CSharp_queries_return_datasets_schema_and_json()
    {
        var token = Login();
        XNamespace diffgram = "urn:schemas-microsoft-com:xml-diffgram-v1";
        var data = Soap("CSharpQueryData", "sql", "select code from g_spdm where colorid='01' order by code", "Tokenid", token);
        Assert.Equal(new[] { "C100", "T200" }, data.Descendants(diffgram + "diffgram").Descendants("code").Select(c => c.Value));
        var proc = Soap("CSharpRunProc", "sql", "exec AllOrderQuery 'alice','S01','T200',''", "Tokenid", token);
        Assert.Equal("O1", proc.Descendants("scripno").Single().Value);

        var schema = XElement.Parse(SoapText("CSharpXmlSchema", "sql", "select code, sale from g_spdm", "Tokenid", token));
        Assert.Equal(new[] { "code", "sale" }, schema.Descendants().Where(e => e.Name.LocalName == "element").Skip(2).Select(e => e.Attribute("name").Value));

        var json = JsonNode.Parse(SoapText("JsonQueryData", "sql", "select code, sale from g_spdm where code='T200'", "Tokenid", token));
        Assert.Equal(99.0, json["table"][0]["sale"].GetValue<double>());
    }

    [Fact]
    public void Heartbeat_replaces_the_token()
    {
        var old = Login();
        var renewed = Guid.NewGuid().ToString();
        Assert.Equal("true", SoapText("Heartbeat", "newtokenid", renewed, "oldtokenid", old));
        Assert.Equal("false", SoapText("Heartbeat", "newtokenid", "x", "oldtokenid", old));
        Assert.Single(Rows(SoapText("QueryData", "sql", "select 1 as n", "Tokenid", renewed)));
    }

    [Fact]
    public void MeetingLogin_gives_json_with_shopname()
    {
        var json = JsonNode.Parse(SoapText("MeetingLogin", "usercode", "alice", "password", "pw2", "tokenid", "m1"));
        Assert.Equal("East Shop", json["Table"][0]["shopname"].GetValue<string>());
        Assert.Equal(1, json["Table"][0]["n_ShowMoney"].GetValue<int>());
        Assert.Equal("False", SoapText("MeetingLogin", "usercode", "alice", "password", "bad", "tokenid", "m2"));
    }

    [Fact]
    public void SubmitOrder_replaces_the_lines_of_shop_code_and_user()
    {
        var token = Login();
        string Line(string colorid, string xsize) =>
            "{\"scripno\":\"M1\",\"shopid\":\"S02\",\"code\":\"C100\",\"colorid\":\"" + colorid + "\",\"xsize\":\"" + xsize + "\",\"amount\":2,\"price\":150,\"rebate\":0.9,\"sale\":270,\"orgprice\":150,\"usercode\":\"sub1\"}";
        var first = JsonNode.Parse(SoapText("SubmitOrder", "JsonProduct", "[" + Line("01", "M") + "," + Line("02", "L") + "]", "Tokenid", token));
        Assert.Equal(2, first["Table"][0]["Recount"].GetValue<int>());
        var second = JsonNode.Parse(SoapText("SubmitOrder", "JsonProduct", "[" + Line("01", "S").Replace("\"", "&quot;") + "]", "Tokenid", token));
        Assert.Equal(1, second["Table"][0]["Recount"].GetValue<int>());
        var row = Rows(SoapText("QueryData", "sql", "select xsize, rebate from g_meeting where usercode='sub1'", "Tokenid", token)).Single();
        Assert.Equal(new[] { "S", "0.9" }, row.Attributes().Select(a => a.Value));
        Assert.Equal("false", SoapText("SubmitOrder", "JsonProduct", "[]", "Tokenid", token));
    }

    [Fact]
    public void DeleteFile_removes_the_file_under_DataXML()
    {
        var dir = AppFile("_3uWebServices", "DataXML");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "old.xml"), "<a/>");
        Assert.Equal("false", SoapText("DeleteFile", "ptrsFile", "old.xml", "Tokenid", "unknown"));
        Assert.True(File.Exists(Path.Combine(dir, "old.xml")));
        var token = Login();
        Assert.Equal("true", SoapText("DeleteFile", "ptrsFile", "old.xml", "Tokenid", token));
        Assert.False(File.Exists(Path.Combine(dir, "old.xml")));

        var outside = AppFile("_3uWebServices", "outside.txt");
        File.WriteAllText(outside, "x");
        Assert.Equal("false", SoapText("DeleteFile", "ptrsFile", "..\\outside.txt", "Tokenid", token));
        Assert.True(File.Exists(outside));
        File.Delete(outside);
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        Assert.Equal("false", SoapText("DeleteFile", "ptrsFile", "sub", "Tokenid", token));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void QueryDataToZip_compresses_only_answers_over_filesize()
    {
        var token = Login();
        var plain = SoapText("QueryData", "sql", Big, "Tokenid", token);
        Assert.True(plain.Length > 50 * 1024);
        var zipped = SoapText("QueryDataToZip", "sql", Big, "Tokenid", token);
        using var inflate = new ZLibStream(new MemoryStream(Convert.FromBase64String(zipped)), CompressionMode.Decompress);
        Assert.Equal(plain, new StreamReader(inflate, Encoding.UTF8).ReadToEnd());

        var small = "select code from g_spdm";
        Assert.Equal(SoapText("QueryData", "sql", small, "Tokenid", token), SoapText("QueryDataToZip", "sql", small, "Tokenid", token));
    }

    [Fact]
    public void CSharpQueryDataZIP_decompresses_to_the_dataset_xml()
    {
        var zipped = SoapText("CSharpQueryDataZIP", "sql", "select code, colorid from g_spdm order by code, colorid", "Tokenid", Login());
        using var gunzip = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped)), CompressionMode.Decompress);
        var xml = XElement.Parse(new StreamReader(gunzip, Encoding.UTF8).ReadToEnd());
        Assert.Equal(new[] { "C100/01", "C100/02", "T200/01" }, xml.Elements("Table").Select(t => t.Element("code").Value + "/" + t.Element("colorid").Value));
    }
}
