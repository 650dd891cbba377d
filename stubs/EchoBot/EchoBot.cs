// Stand-in bot to talk to: it echoes each message in markdown, then posts to the connector how many
// messages the conversation has sent it. Arguments: [port] [appId] [appSecret] [connectorUrl]
#:property Nullable=disable
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

string Arg(int i, string value) => args.Length > i ? args[i] : value;
var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Arg(1, "YourAppId")}:{Arg(2, "YourAppSecret")}"));
var counts = new Dictionary<string, int>();
var client = new HttpClient();
var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{Arg(0, "3978")}/api/messages/");
listener.Start();
Console.WriteLine($"Listening on {listener.Prefixes.First()}");
while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    if (context.Request.Headers["Authorization"] != authorization)
    {
        response.StatusCode = 401;
        response.Close();
        continue;
    }

    var message = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
    var id = (string)message["conversationId"];
    counts[id] = counts.GetValueOrDefault(id) + 1;
    JsonObject Reply(string text) => new JsonObject { ["conversationId"] = id, ["from"] = message["to"]?.DeepClone(), ["to"] = message["from"]?.DeepClone(), ["text"] = text };
    var reply = Reply($"You said: **{message["text"]}**");
    reply["attachments"] = message["attachments"]?.DeepClone();
    response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.ToJsonString()));
    response.Close();
    await Task.Delay(200); // so that the program prints the reply first
    try
    {
        var own = Reply($"That makes {counts[id]} message(s) from you in this conversation.").ToJsonString();
        await client.PostAsync(Arg(3, "http://localhost:9000") + "/bot/v1.0/messages", new StringContent(own, Encoding.UTF8, "application/json"));
    }
    catch (HttpRequestException e)
    {
        Console.WriteLine($"The connector could not be reached: {e.Message}");
    }
}
