/*
 * Runs a local HTTP endpoint that takes messages a bot posts on its own and files each into the
 * open conversation it names, and keeps the list of those conversations. StartServer binds
 * localhost on the given port and serves requests one at a time on a background task.
 * GetConversation creates and registers a conversation, and LoadLastConversation does the same
 * from settings saved in the temp folder, falling back to defaults for anything missing. Stop
 * closes the listener, which ends the serving task.
 */
using System.Collections.ObjectModel;
using System.Net;
using Newtonsoft.Json;

namespace Microsoft.Bot.Connector.Emulator
{
    public class ConnectorEmulator
    {
        readonly HttpListener listener = new HttpListener();

        public ObservableCollection<ConversationModel> Conversations { get; } = new ObservableCollection<ConversationModel>();

        public void StartServer(int port)
        {
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            // GetContext blocks until a request arrives, and each request is read and answered
            // before the next is taken.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Set first so that every request not filed below (wrong method or path, no
                    // conversationId, an id no conversation has) gets 404.
                    context.Response.StatusCode = 404;
                    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/bot/v1.0/messages")
                    {
                        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        var message = JsonConvert.DeserializeObject<Message>(body);
                        // A body of "null" deserializes to null, and "{}" gives a null
                        // ConversationId. No conversation has a null Id, so both come to 404.
                        var conversation = Conversations.FirstOrDefault(c => c.Id == message?.ConversationId);
                        if (conversation != null)
                        {
                            // Runs on the listener's thread, which is why Add locks. The raw body
                            // is logged next to the parsed message.
                            conversation.Add(message, body);
                            context.Response.StatusCode = 200;
                        }
                    }

                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Always makes a new conversation with a fresh Id and appends it; it never returns an
        /// existing one.
        /// </summary>
        public ConversationModel GetConversation(string url, string appId, string appSecret)
        {
            var conversation = new ConversationModel { Url = url, AppId = appId, AppSecret = appSecret };
            Conversations.Add(conversation);
            return conversation;
        }

        public void LoadLastConversation()
        {
            // GetTempPath follows TMPDIR on Unix. The file holds the Url, AppId and AppSecret that
            // SaveConversationSettings writes.
            var path = Path.Combine(Path.GetTempPath(), "BotFramework.Emulator.Session");
            var saved = File.Exists(path) ? JsonConvert.DeserializeObject<ConversationModel>(File.ReadAllText(path)) : null;
            // Each field falls back on its own: a saved file with only a Url keeps that Url and
            // still gets "YourAppId" and "YourAppSecret".
            GetConversation(saved?.Url ?? "http://localhost:3978/api/messages", saved?.AppId ?? "YourAppId", saved?.AppSecret ?? "YourAppSecret");
        }

        public void Stop()
        {
            listener.Close();
        }
    }
}
