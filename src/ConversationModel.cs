/*
 * Holds one conversation with a bot endpoint: its generated Id, the endpoint and credentials, and
 * an observable log of every message sent or received together with its raw JSON. CreateMessage
 * builds a user-to-bot message tagged with this conversation's Id. SendMessageAsync logs that
 * message, posts it with Basic authorization and logs the bot's reply. The connector's listener
 * logs messages the bot posts on its own through the same Add. SaveConversationSettings writes
 * only the endpoint and credentials, which is all that LoadLastConversation reads back.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace Microsoft.Bot.Connector.Emulator
{
    public class ConversationModel
    {
        /// <summary>
        /// Static, so every conversation sends through one client and its pooled connections.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// A new Guid for each instance. The connector listener matches an incoming ConversationId
        /// against it.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Url { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public ObservableCollection<MessageModel> Messages { get; } = new ObservableCollection<MessageModel>();

        public Message CreateMessage(string text, string type, string[] attachments)
        {
            return new Message
            {
                Type = type,
                Id = Guid.NewGuid().ToString(),
                ConversationId = Id,
                Text = text,
                From = new ChannelAccount { Name = "User" },
                To = new ChannelAccount { Name = "Bot", IsBot = true },
                Attachments = attachments.Select(path => new Attachment
                {
                    ContentUrl = new Uri(Path.GetFullPath(path)).AbsoluteUri,
                    ContentType = Path.GetExtension(path).ToLowerInvariant() switch
                    {
                        ".png" => "image/png",
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".gif" => "image/gif",
                        _ => "application/octet-stream"
                    }
                }).ToList()
            };
        }

        public async Task<Message> SendMessageAsync(Message message)
        {
            var json = JsonConvert.SerializeObject(message);
            // Logged before sending, so the outgoing message shows even when the post fails.
            Add(message, json);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                // The credentials are joined as "AppId:AppSecret", UTF-8 encoded and base64'd. A
                // null AppId or AppSecret becomes an empty part.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{AppId}:{AppSecret}")));
                using var response = await client.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                // The body is read first but only used on success. A non-2xx status throws
                // HttpRequestException, whose message names the status, for example "401
                // (Unauthorized)".
                response.EnsureSuccessStatusCode();
                // An empty success body deserializes to null, so nothing more is logged and null
                // is returned.
                var reply = JsonConvert.DeserializeObject<Message>(body);
                if (reply != null)
                {
                    Add(reply, body);
                }

                return reply;
            }
            catch (Exception e)
            {
                // Every failure is traced and turned into null: an unreachable host, a bad URL, an
                // error status or bad reply JSON.
                Trace.WriteLine($"Sending to {Url} failed: {e.Message}");
                return null;
            }
        }

        // The connector's thread adds too.
        public void Add(Message message, string content)
        {
            // Locks on the collection itself, so other threads that read Messages need the same
            // lock. CollectionChanged fires inside the lock, on whichever thread added.
            lock (Messages)
            {
                Messages.Add(new MessageModel { Message = message, Content = content });
            }
        }

        public void SaveConversationSettings(string path)
        {
            // An anonymous object keeps the file to these three properties. Their names match
            // ConversationModel, so deserializing into it restores them.
            File.WriteAllText(path, JsonConvert.SerializeObject(new { Url, AppId, AppSecret }));
        }
    }
}
