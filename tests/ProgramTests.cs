/*
 * Runs the program's entry point in-process with scripted console lines and captures what it
 * prints, with its connector on a random local port. Most tests also start a fake bot on another
 * random port. The constructor points TMPDIR at a fresh directory for each test instance, so a
 * saved session reaches a later Run only within the same test. The last test drives Marked with
 * TextRenderer directly.
 */
using System.Net;
using System.Text;
using MarkdownUtilities;
using MarkedNet;
using Microsoft.Bot.Connector.Emulator;
using Newtonsoft.Json.Linq;
using Xunit;

// Types into the program's console, against a bot served here.
public class ProgramTests
{
    /// <summary>
    /// A port from 20000 to 59999, handed to the program as its first argument. Clashes with ports
    /// in use are not checked.
    /// </summary>
    readonly string connector = $"http://localhost:{Random.Shared.Next(20000, 60000)}/bot/v1.0/messages";

    // The program keeps its session in the temp folder.
    public ProgramTests() => Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory().FullName);

    /// <summary>
    /// Hands out one line per ReadLine and then null, the end of input. With a lazy iterator, the
    /// code between yields runs only when the program asks for the next line.
    /// </summary>
    class Typed(IEnumerator<string> lines) : TextReader
    {
        public override string ReadLine() => lines.MoveNext() ? lines.Current : null;
    }

    string Run(IEnumerable<string> lines)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new Typed(lines.GetEnumerator()));
        // Main's string[] is its single parameter, hence the nested array. The call blocks until
        // Main returns. Console is redirected process-wide, and xUnit runs the tests of one class
        // one after another.
        typeof(ConnectorEmulator).Assembly.EntryPoint.Invoke(null, [new[] { new Uri(connector).Port.ToString() }]);
        return output.ToString();
    }

    // Serves a bot that answers only AppId "id" and AppSecret "secret", echoing in markdown (told
    // "push", it first posts to the connector); returns the lines that point the program at it.
    string[] StartBot()
    {
        var url = $"http://localhost:{Random.Shared.Next(20000, 60000)}/api/messages/";
        var bot = new HttpListener();
        bot.Prefixes.Add(url);
        bot.Start();
        // Serves for the rest of the process; the listener is never stopped.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await bot.GetContextAsync();
                var message = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                // "_note_" is markdown emphasis, which the text renderer prints as plain "note".
                var reply = new JObject { ["conversationId"] = message["conversationId"], ["from"] = message["to"], ["text"] = "Pushed _note_" };
                if ((string)message["text"] == "push")
                {
                    // The push is awaited before the bot answers, so the connector has already
                    // logged it when SendMessageAsync gets the reply.
                    await new HttpClient().PostAsync(connector, new StringContent(reply.ToString()));
                }

                reply["text"] = $"You said: **{message["text"]}**";
                reply["attachments"] = message["attachments"];
                // Checked only after any push, so a push goes out even when the credentials are
                // wrong.
                var authorized = context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("id:secret"));
                context.Response.StatusCode = authorized ? 200 : 401;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(authorized ? reply.ToString() : ""));
                context.Response.Close();
            }
        });
        // The settings command followed by the endpoint, AppId and AppSecret.
        return ["/settings", url, "id", "secret"];
    }

    [Fact]
    public void HelpAtStartAndOnHelp_ConnectorOnFirstArgument_QuitEnds()
    {
        IEnumerable<string> Lines()
        {
            yield return "/help";
            // Runs while the program waits for its next line, so the connector is already
            // listening. "{}" has no conversationId, hence 404.
            Assert.Equal(HttpStatusCode.NotFound, new HttpClient().PostAsync(connector, new StringContent("{}")).Result.StatusCode);
            yield return "/quit";
        }

        var help = "Endpoint: http://localhost:3978/api/messages\nAppId: YourAppId\nAppSecret: YourAppSecret\n";
        // Three pieces mean the default settings text appears exactly twice, at start and after
        // /help.
        Assert.Equal(3, Run(Lines()).Split(help).Length);
    }

    [Fact]
    public void TypedMessageReachesBotWithAuthorization_ReplyPrintsAsPlainText()
    {
        Assert.Contains("> You said: hello\n", Run([.. StartBot(), "hello", "/exit"]));
    }

    [Fact]
    public void MessageThatBotPostsToConnectorPrints()
    {
        Assert.Contains("> Pushed note\n", Run([.. StartBot(), "push", "/exit"]));
    }

    [Fact]
    public void AttachmentGoesWithNextMessage_MissingFileIsReported()
    {
        var file = Path.GetTempPath() + "a.png";
        File.WriteAllText(file, "png");
        // The leading spaces test that a padded command is still taken.
        var output = Run([.. StartBot(), "  /attachment " + file, "/attachment missing.txt", "look", "/exit"]);
        Assert.Contains($"\"contentType\": \"image/png\",\n    \"contentUrl\": \"file://{file}\"", output);
        Assert.Contains("missing.txt was not found.", output);
    }

    [Fact]
    public void DumpPrintsLastMessagesWithRawJson()
    {
        var output = Run([.. StartBot(), "hi", "/dump 2", "/exit"]);
        // The user's raw JSON is the compact text SerializeObject produced, hence "text":"hi" with
        // no spaces.
        Assert.Matches("\nUser said:\nhi\n==== raw User Content ====\n\\{.*\"text\":\"hi\".*\\}\n\nBot said:\nYou said: hi\n==== raw BOT Content ====\n\\{", output);
    }

    [Fact]
    public void SettingsSendToNewEndpoint_NextStartShowsIt()
    {
        var settings = StartBot();
        Assert.Contains("> You said: hi\n", Run([.. settings, "hi", "/exit"]));
        // The same test instance keeps TMPDIR, so this second Run starts from the session the
        // first one saved.
        Assert.Contains($"Endpoint: {settings[1]}\nAppId: id\n", Run(["/exit"]));
    }

    [Fact]
    public void UnauthorizedAnswerIsReported_ConsoleReadsOn()
    {
        // Dropping the last settings line makes "wrong" the secret, so the bot answers 401.
        // "Current settings:" appearing twice shows that /help was still read after the failure.
        var output = Run([.. StartBot()[..3], "wrong", "hi", "/help", "/exit"]);
        Assert.Contains("401 (Unauthorized)", output);
        Assert.Equal(3, output.Split("Current settings:").Length);
    }

    [Fact]
    public void TextRendererTurnsMarkdownIntoPlainText()
    {
        var parser = new Marked();
        parser.Options.Mangle = false;
        parser.Options.Sanitize = false;
        parser.Options.Renderer = new TextRenderer(parser.Options);
        // Touches heading, both list kinds, quote, link, autolink, strong and code span in one
        // input.
        var text = parser.Parse("# Title\n\n* one\n* two\n\n3. three\n\n> See [docs](http://d.test), <http://u.test> and **bold** `code`");
        Assert.Equal("Title\n* one\n* two\n3. three\n> See docs (http://d.test), http://u.test and bold code\n", text);
    }
}
