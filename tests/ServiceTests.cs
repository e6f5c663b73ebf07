/*
 * Runs xUnit tests against the service through Page, which takes a flag and alternating name/value
 * strings and returns a string of plain text or JSON. Rows parses a reply as a JSON array, and
 * Column lifts one field from each row, so most asserts compare a column as a string array. Token
 * logs in and reads the token from the first Table row, for requests that need one. In ReSetPW and
 * SubmitOrder, later reads depend on earlier writes in the same test.
 */
using System.Text.Json.Nodes;
using static Client;

public class ServiceTests
{
    /// <summary>
    /// Always passes false as the flag, and a reply that is not a JSON array makes this throw, so
    /// replies like "False" are checked through Page directly.
    /// </summary>
    static JsonArray Rows(params string[] nameValues)
    {
        return JsonNode.Parse(Page(false, nameValues)).AsArray();
    }

    static string[] Column(JsonArray rows, string name)
    {
        // A missing or null field gives a null entry, which lets asserts expect null, as for c_url
        // below.
        return rows.Select(r => r[name]?.ToString()).ToArray();
    }

    // 移动端登录所得的令牌（替身按表里的写法 Tokenid 给列名）
    static string Token(string usercode, string password)
    {
        var user = JsonNode.Parse(Page(false, "type", "Login", "usercode", usercode, "password", password))["Table"][0];
        return (user["tokenid"] ?? user["Tokenid"]).ToString();
    }

    [Fact]
    public void Test_and_unknown_types_answer_a_word()
    {
        // A fixed word comes back for the test type, and a shorter word for a type the service
        // does not know.
        Assert.Equal("pritenoTest", Page(false, "type", "test"));
        Assert.Equal("priteno", Page(true, "type", "Nothing"));
    }

    [Fact]
    public void Login_joins_the_names_and_refuses_disabled_or_wrong_users()
    {
        var user = JsonNode.Parse(Page(true, "type", "Login", "usercode", "alice", "password", "pw2"))["Table"][0];
        Assert.Equal("Head Shop-Alice", user["username"].ToString());
        Assert.Equal("East Shop", user["shopname"].ToString());
        // A disabled user gets a Result object instead of a Table, and a wrong password gets
        // Result False.
        Assert.Equal("{\"Result\":\"Disabled\"}", Page(false, "type", "Login", "usercode", "carol", "password", "pw3"));
        Assert.Equal("{\"Result\":\"False\"}", Page(false, "type", "Login", "usercode", "alice", "password", "x"));
    }

    [Fact]
    public void Spdm_by_code_and_by_time()
    {
        var one = Rows("type", "Spdm", "code", "T200");
        Assert.Equal(new[] { "2026-01-03 08:00:00" }, Column(one, "setdate"));
        // With a time, only the two rows dated after 2026-04-15 come back, while the call without
        // a time returns all three.
        var newer = Rows("type", "SpdmTime", "time", "2026-04-15");
        Assert.Equal(new[] { "2026-05-01 10:00:00", "2026-06-01 10:00:00" }, Column(newer, "d_upid"));
        // The first row has an image joined in, and the second has none, so its c_url is null.
        Assert.Equal(new[] { "img/C100-01.jpg", null }, Column(newer, "c_url"));
        Assert.Equal(3, Rows("type", "SpdmTime").Count);
    }

    [Fact]
    public void Assembling_and_sizes_by_time_and_scripno()
    {
        Assert.Equal(new[] { "P2" }, Column(Rows("type", "PZTime", "time", "2026-03-01"), "scripno"));
        Assert.Equal(new[] { "L" }, Column(Rows("type", "SizeTime", "time", "2026-02-01"), "xsize"));
        Assert.Equal(new[] { "2026-02-01 09:30:00" }, Column(Rows("type", "Pm", "scripno", "P1"), "d_id"));
        // Flag 1 narrows the Pd rows to the single C100 row, while without it two rows come back,
        // one with no image.
        Assert.Equal(new[] { "C100" }, Column(Rows("type", "Pd", "scripno", "P1", "flag", "1"), "code"));
        Assert.Equal(new[] { "img/C100-01.jpg", null }, Column(Rows("type", "Pd", "scripno", "P1"), "c_url"));
    }

    [Fact]
    public void Orders_by_time_code_and_procedure()
    {
        var token = Token("alice", "pw2");
        // Each order query carries the token from alice's own login.
        Assert.Equal(new[] { "O2" }, Column(Rows("type", "OrderTime", "usercode", "alice", "time", "2026-05-15", "tokenid", token), "scripno"));
        Assert.Equal(new[] { "O1" }, Column(Rows("type", "OrderQuery", "usercode", "alice", "code", "T200", "tokenid", token), "scripno"));
        Assert.Equal(new[] { "O2" }, Column(Rows("type", "AllOrderQuery", "UserCode", "alice", "ShopID", "S01", "SKU", "C100", "QueryType", "1", "tokenid", token), "scripno"));
        // An empty SKU widens the query to both of alice's orders at S01, in the order O2, O1.
        Assert.Equal(new[] { "O2", "O1" }, Column(Rows("type", "AllOrderQuery", "UserCode", "alice", "ShopID", "S01", "SKU", "", "QueryType", "1", "tokenid", token), "scripno"));

        // The three failures are: no token, sub2's token used for alice, and a made-up token.
        Assert.Equal("False", Page(false, "type", "OrderTime", "usercode", "alice", "time", "2026-01-01"));
        Assert.Equal("False", Page(false, "type", "OrderQuery", "usercode", "alice", "tokenid", Token("sub2", "pw5")));
        Assert.Equal("False", Page(false, "type", "AllOrderQuery", "UserCode", "alice", "ShopID", "S01", "SKU", "", "QueryType", "1", "tokenid", "x"));
    }

    [Fact]
    public void ReferencePara_and_QueryShop()
    {
        Assert.Equal(new[] { "0.9" }, Column(Rows("type", "ReferencePara"), "paravalue"));
        Assert.Equal(new[] { "S01", "S02" }, Column(Rows("type", "QueryShop", "usercode", "alice"), "shopid"));
    }

    [Fact]
    public void ReSetPW_changes_the_password()
    {
        // Without a token, dave's reset fails. With the token from his login it succeeds, and the
        // login below with the new password proves it.
        Assert.Equal("False", Page(true, "type", "ReSetPW", "usercode", "dave", "password", "new4"));
        Assert.Equal("True", Page(true, "type", "ReSetPW", "usercode", "dave", "password", "new4", "tokenid", Token("dave", "pw4")));
        Assert.Equal("dave", JsonNode.Parse(Page(false, "type", "Login", "usercode", "dave", "password", "new4"))["Table"][0]["usercode"].ToString());
        Assert.Equal("False", Page(true, "type", "ReSetPW", "usercode", "nobody", "password", "x"));
        // tokenid 为空的用户（登录时 ReSetPW 为 1）不带令牌重置
        Assert.Equal("True", Page(true, "type", "ReSetPW", "usercode", "carol", "password", "pw3"));
    }

    [Fact]
    public void SubmitOrder_replaces_the_lines_of_a_colour()
    {
        var token = Token("sub2", "pw5");
        // The usercode parameter lets one test put two users' lines into the same submission.
        string Line(string colorid, string xsize, string usercode = "sub2") =>
            "{\"shopid\":\"S02\",\"code\":\"T200\",\"colorid\":\"" + colorid + "\",\"xsize\":\"" + xsize + "\",\"amount\":1,\"price\":99,\"rebate\":1,\"sale\":99,\"orgprice\":99,\"usercode\":\"" + usercode + "\"}";
        string Content(params string[] lines) => "[" + string.Join(",", lines) + "]";
        string Submit(string colorid, params string[] sizes) => Page(true, "type", "SubmitOrder", "tokenid", token, "Content", Content(sizes.Select(s => Line(colorid, s)).ToArray()));
        // Recount is the number of the user's lines after the submit: 01 with M and L gives 2,
        // adding 02/M gives 3, and resending 01 with only S replaces its M and L, leaving 2.
        var first = JsonNode.Parse(Submit("01", "M", "L"))["Table"][0];
        Assert.Equal(2, first["Recount"].GetValue<int>());
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", first["MaxDatetime"].ToString());
        Assert.Equal(3, JsonNode.Parse(Submit("02", "M"))["Table"][0]["Recount"].GetValue<int>());
        Assert.Equal(2, JsonNode.Parse(Submit("01", "S"))["Table"][0]["Recount"].GetValue<int>());
        Assert.Equal(new[] { "02/M", "01/S" }, Rows("type", "OrderQuery", "usercode", "sub2", "tokenid", token).Select(r => r["colorid"] + "/" + r["xsize"]));
        // Lines missing fields, lines mixing users, and an empty array are each refused.
        Assert.Equal("False", Page(true, "type", "SubmitOrder", "tokenid", token, "Content", "[{\"shopid\":\"S02\",\"code\":\"T200\",\"colorid\":\"01\",\"usercode\":\"sub2\"}]"));
        Assert.Equal("False", Page(true, "type", "SubmitOrder", "tokenid", token, "Content", Content(Line("01", "M"), Line("01", "M", "alice"))));
        Assert.Equal("False", Page(true, "type", "SubmitOrder", "tokenid", token, "Content", "[]"));
        // The refused submissions left sub2's two lines in place.
        Assert.Equal(2, Rows("type", "OrderQuery", "usercode", "sub2", "tokenid", token).Count);
    }
}
