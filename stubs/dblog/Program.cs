// Stand-in for the vendor's dblog service, not that service: it serves POST /dblog/getData from a
// local JSON file so that satin-get-data can be run and tried on this machine.
//
//     dotnet run --project stubs/dblog -- <port> <messages file>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"dblog stand-in listening on http://127.0.0.1:{args[0]}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    string reply = "";
    try
    {
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {body}");
        if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/dblog/getData")
        {
            response.StatusCode = 404;
        }
        else
        {
            var query = JsonNode.Parse(body);
            string site = (string)query["site"];
            int id = (int)query["id"];
            // The file is read on each request, so messages added while this runs are served.
            var messages = JsonNode.Parse(File.ReadAllText(args[1])).AsArray()
                .Where(m => (string)m["site"] == site && (int)m["id"] > id)
                .OrderBy(m => (int)m["id"])
                .Select(m => m.DeepClone());
            reply = new JsonObject { ["data"] = new JsonArray(messages.ToArray()) }.ToJsonString();
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"Bad request: {e.Message}");
        response.StatusCode = 400;
    }
    byte[] bytes = Encoding.UTF8.GetBytes(reply);
    response.ContentType = "application/json";
    response.OutputStream.Write(bytes);
    response.Close();
}
