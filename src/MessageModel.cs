/*
 * Pairs a logged message with the raw JSON it travelled as.
 */
namespace Microsoft.Bot.Connector.Emulator
{
    public class MessageModel
    {
        public Message Message { get; set; }
        public string Content { get; set; }
    }
}
