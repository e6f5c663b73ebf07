using System.Text;
using System.Xml.Linq;

// 应用里的 AppConfig.xml 由测试改动，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 像客户端那样经 HTTP 调用运行中的应用
static class Client
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    static readonly XNamespace Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
    public static readonly XNamespace Ns = "http://tempuri.org/";

    public static string AppFile(string app, string name)
    {
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src", app, name));
    }

    // SOAP 1.1 调用 Service1.asmx，返回 <方法Result> 元素（返回 null 时为 null）
    public static XElement Soap(string method, params string[] nameValues)
    {
        var body = new XElement(Ns + method, nameValues.Chunk(2).Select(p => new XElement(Ns + p[0], p[1])));
        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8081/Service1.asmx")
        {
            Content = new StringContent(new XElement(Envelope + "Envelope", new XElement(Envelope + "Body", body)).ToString(), Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + method + "\"");
        var text = Http.Send(request).Content.ReadAsStringAsync().Result;
        return XElement.Parse(text).Descendants(Ns + method + "Result").SingleOrDefault();
    }

    public static string SoapText(string method, params string[] nameValues)
    {
        return Soap(method, nameValues)?.Value;
    }

    // Service.aspx：GET 参数或 POST 表单
    public static string Page(bool post, params string[] nameValues)
    {
        var fields = nameValues.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1]));
        var url = "http://127.0.0.1:8082/Service.aspx";
        var response = post
            ? Http.PostAsync(url, new FormUrlEncodedContent(fields)).Result
            : Http.GetAsync(url + "?" + new FormUrlEncodedContent(fields).ReadAsStringAsync().Result).Result;
        return response.Content.ReadAsStringAsync().Result;
    }

    // POS 用户登录，返回新令牌
    public static string Login()
    {
        var token = Guid.NewGuid().ToString();
        Assert.Contains("usercode=\"pos1\"", SoapText("Login", "shopid", "S01", "usercode", "pos1", "password", "pw1", "tokenid", token));
        return token;
    }

    // ClientDataSet XML 的行
    public static List<XElement> Rows(string clientDataSet)
    {
        return XElement.Parse(clientDataSet).Descendants("ROW").ToList();
    }
}
