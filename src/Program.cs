/*
 * Runs a console front end for a bot connector emulator: it starts the emulator's server on a
 * port, loads the last conversation and then reads commands or messages from the console until
 * exit. Typed lines that are not commands become messages, sent with any files queued by
 * /attachment. Bot replies are printed by collection-change handlers rather than by the send call.
 * The handler on Conversations is attached before LoadLastConversation, so any conversation that
 * call adds also gets the Messages handler. The static emulator is shared so that Settings can ask
 * it for a replacement conversation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Bot.Connector.Emulator;
using Microsoft.Bot.Connector;
using MarkedNet;
using MarkdownUtilities;
 
namespace Microsoft.Bot.Framework.Emulator.ConsoleApp
{
    class Program
    {
        static ConnectorEmulator emulator;
        static void Main(string[] args)
        {
            int port = 9000;

            if (args.Length > 0)
            {
                // The first argument sets the port. A failed parse leaves port at 0, not 9000,
                // because TryParse writes its out value either way.
                int.TryParse(args[0], out port);
            }

            // This redirects Bot Out stream to the Console
            Trace.Listeners.Add(new ConsoleTraceListener(false));
            
            // Create and start the connector
            emulator = new Microsoft.Bot.Connector.Emulator.ConnectorEmulator();
            emulator.StartServer(port);

            emulator.Conversations.CollectionChanged += Conversations_CollectionChanged;
            emulator.LoadLastConversation();
            var conversation = emulator.Conversations.First();
            // Queued file paths persist across loop passes until the next message is sent, then
            // are cleared.
            List<string> attachments = new List<string>();

            DisplayHelp(conversation);

            // ループ
            while (true)
            {
                Console.Write("\n\n> ");
                // ReadLine returns null at end of input, which ends the program as /exit does.
                var input = Console.ReadLine() ?? "/exit";
                // Exit, quit and settings need an exact match and are case-sensitive, while help
                // and dump match case-insensitively by prefix, so "/HelpMe" also shows help. The
                // attachment prefix needs its trailing space, so a bare "/attachment" is sent as a
                // message.
                if (input.Trim() == "/exit" || input.Trim() == "/quit")
                {
                    break;
                }
                else if (input.Trim().ToLower().StartsWith("/help"))
                {
                    DisplayHelp(conversation);
                }
                else if (input.Trim().ToLower().StartsWith("/dump"))
                {
                    Dump(conversation, input);
                }
                else if (input.Trim().StartsWith("/attachment "))
                {
                    Attachment(attachments, input);
                }
                else if (input.Trim() == "/settings")
                {
                    conversation = Settings(conversation);
                }
                else
                {
                    // The queue is copied to an array for the message, and it is cleared only
                    // after the blocking send completes.
                    var msgObj = conversation.CreateMessage(input.Trim(), "Message", attachments.ToArray());
                    conversation.SendMessageAsync(msgObj).Wait();
                    attachments.Clear();
                    // This is the same temp-folder path that Settings writes to.
                    conversation.SaveConversationSettings(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BotFramework.Emulator.Session"));
                }
            }

            emulator.Stop();
        }

        /// <summary>
        /// Prompts for endpoint, AppId and AppSecret in turn, with blank input keeping each value.
        /// A new conversation is fetched only if a value actually changes; e.g. a new AppId alone
        /// calls GetConversation with the old url, the new AppId and the old secret. Otherwise the
        /// same object is returned.
        /// </summary>
        private static ConversationModel Settings(ConversationModel conversation)
        {
            Console.WriteLine($"Current Endpoint is: {conversation.Url}\nEnter to keep it, or type new url.");
            string url = Console.ReadLine()?.Trim();
            // Blank becomes null so the ?? fallback below keeps the current value; a null ReadLine
            // also keeps it.
            if (url == string.Empty)
            {
                url = null;
            }

            Console.WriteLine($"Current AppId is: {conversation.AppId}\nEnter to keep it or type a new AppId");
            var appId = Console.ReadLine()?.Trim();
            if (appId == string.Empty)
            {
                appId = null;
            }

            Console.WriteLine($"Current AppSecret is: {conversation.AppSecret}\nEnter to keep it or type a new AppSecret");
            var appSecret = Console.ReadLine()?.Trim();
            if (appSecret == string.Empty)
            {
                appSecret = null;
            }

            if ((url != null && url != conversation.Url) ||
                (appId != null && appId != conversation.AppId) ||
                (appSecret != null && appSecret != conversation.AppSecret))
            {
                conversation = emulator.GetConversation(url ?? conversation.Url, appId ?? conversation.AppId, appSecret ?? conversation.AppSecret);
                conversation.SaveConversationSettings(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BotFramework.Emulator.Session"));
            }

            return conversation;
        }

        private static void Attachment(List<string> attachments, string input)
        {
            // 12 is the length of "/attachment ", so this keeps the path. It cuts the trimmed
            // input, as Main matched it.
            var filepath = input.Trim().Substring(12).Trim();

            // A missing file is reported and not queued.
            if (File.Exists(filepath))
            {
                attachments.Add(filepath);
            }
            else
            {
                Console.WriteLine($"{filepath} was not found.");
            }
        }

        private static void Dump(ConversationModel conversation, string input)
        {
            // Splitting on single spaces means only input like "/dump 3" sets the count; "/dump
            // 3" yields three parts and leaves count at 1. A failed parse sets count to 0, which
            // prints nothing.
            var parts = input.Split(' ');
            int count = 1;
            if (parts.Length == 2)
            {
                int.TryParse(parts[1], out count);
            }

            // Get the last {count} number of messages.
            foreach (var messageModel in conversation.Messages.Skip(Math.Max(0, conversation.Messages.Count - count)).Take(count))
            {
                // Each message gets its own parser, which renders markdown to plain text through
                // TextRenderer.
                Marked parser = new Marked();
                parser.Options.Mangle = false;
                parser.Options.Sanitize = false;
                parser.Options.Renderer = new TextRenderer(parser.Options);

                var text = parser.Parse(messageModel.Message.Text).Trim('\r', '\n');

                Console.WriteLine($"\n{messageModel.Message.From.Name} said:\n{text}");

                // Only an IsBot value of true labels the raw content as bot content.
                if (messageModel.Message.From.IsBot == true)
                {
                    Console.WriteLine("==== raw BOT Content ====");
                    Console.WriteLine(messageModel.Content);
                }
                else
                {
                    Console.WriteLine("==== raw User Content ====");
                    Console.WriteLine(messageModel.Content);
                }
            }
        }

        private static void DisplayHelp(ConversationModel conversation)
        {
            Console.WriteLine("Microsoft Framework Emulator\n");
            Console.WriteLine("/exit or /quit to exit");
            Console.WriteLine("/settings to change endpoint, appId and appSecret settings");
            Console.WriteLine("/dump [#] to show contents of last # messages (default: 1)");
            Console.WriteLine("/attachment [path] <- to add a file to your message");
            Console.WriteLine($"Current settings:\nEndpoint: {conversation.Url}\nAppId: {conversation.AppId}\nAppSecret: {conversation.AppSecret}");
        }

        /// <summary>
        /// Only Add actions are handled, so only conversations added to Conversations get their
        /// messages printed.
        /// </summary>
        private static void Conversations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ConversationModel item in e.NewItems)
                    {
                        item.Messages.CollectionChanged += Messages_CollectionChanged;
                    }

                    break;
            }
        }

        private static void Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (MessageModel item in e.NewItems)
                    {
                        // Passing false means only bot messages print, so the user's own typed
                        // text is not echoed back.
                        DisplayMessageModel(item, false);
                    }

                    break;
            }
        }

        /// <summary>
        /// Prints a message's text as plain text, plus its attachments as JSON. With display false,
        /// it prints only messages from the bot.
        /// </summary>
        public static void DisplayMessageModel(MessageModel messageModel, bool display = false)
        {
            // Log only messages from bot or display all messages
            if (display || messageModel.Message.From.IsBot == true)
            {
                Marked parser = new Marked();
                parser.Options.Sanitize = false;
                parser.Options.Mangle = false;
                parser.Options.Renderer = new TextRenderer(parser.Options);

                // Leading and trailing line breaks are removed from the rendered text.
                var text = parser.Parse(messageModel.Message.Text).Trim('\r', '\n');
                Console.WriteLine(text);
                
                // A null Attachments list makes this comparison false, so nothing is printed.
                if (messageModel.Message.Attachments?.Count > 0)
                {
                    // Attachments are printed as indented JSON, and null properties are omitted.
                    Console.WriteLine(JsonConvert.SerializeObject(messageModel.Message.Attachments, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                }
            }
        }
    }
}
