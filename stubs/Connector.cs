// Stand-in for the bot connector library, which no registry here serves: the message schema.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Connector
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Message
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public string ConversationId { get; set; }
        public string Text { get; set; }
        public ChannelAccount From { get; set; }
        public ChannelAccount To { get; set; }
        public List<Attachment> Attachments { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChannelAccount
    {
        public string Name { get; set; }
        public bool? IsBot { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Attachment
    {
        public string ContentType { get; set; }
        public string ContentUrl { get; set; }
    }
}
