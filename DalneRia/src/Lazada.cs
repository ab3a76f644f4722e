using Microsoft.Playwright;

namespace DalneRia
{
    /// <summary>
    /// A chat user: the logged-in seller or a buyer.
    /// </summary>
    public class LazadaContact
    {
        public string? Id { get; set; }
        public string? Displayname { get; set; }
        public string? Image { get; set; }
    }

    /// <summary>
    /// One chat message read from a WebSocket frame. FromMe is true when the logged-in seller sent it.
    /// </summary>
    public class LazadaInbox
    {
        public string IdMessage { get; set; } = "";
        public string IdFrom { get; set; } = "";
        public string IdTo { get; set; } = "";
        public bool FromMe { get; set; }
        public InboxTypeEnum Type { get; set; }
        public string Text { get; set; } = "";
        public string MediaUrl { get; set; } = "";
        public string ReplyId { get; set; } = "";
        public string Username { get; set; } = "";
        public string Displayname { get; set; } = "";
        public string PostUrl { get; set; } = "";
        public string ThumbUrl { get; set; } = "";
        public string ProfileUrl { get; set; } = "";
    }

    /// <summary>
    /// The browser session of the seller chat: the page whose cookies the chat API is called with.
    /// </summary>
    public class LazadaSession
    {
        public IPlaywright? Playwright { get; set; }
        public IBrowser? Browser { get; set; }
        public IBrowserContext? Context { get; set; }
        public IPage? Page { get; set; }
        public string ApiUrl { get; set; } = "";
    }
}
