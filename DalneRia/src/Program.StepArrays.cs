using Newtonsoft.Json.Linq;

namespace DalneRia
{
    public partial class Program
    {
        /// <summary>
        /// The contacts of a frame's step array: each array marked "user", as
        /// ["user", id, displayname, image].
        /// </summary>
        private static List<LazadaContact> FindContact(JArray array)
        {
            ContactBatch e = new ContactBatch { target = "user", contactArray = new List<JArray>() };
            CollectContactArrays(array, ref e);
            return e.contactArray
                .Where(a => a.Count >= 4 && a[0].ToString() == "user")
                .Select(a => new LazadaContact { Id = a[1].ToString(), Displayname = a[2].ToString(), Image = a[3].ToString() })
                .ToList();
        }

        /// <summary>
        /// The message of a frame's step array: the first array marked with an InboxTypeEnum name, as
        /// [type, id, from, to, text, mediaUrl, replyId, username, displayname, postUrl, thumbUrl,
        /// profileUrl]. FromMe when the logged-in seller sent it; null when there is none.
        /// </summary>
        private static async Task<LazadaInbox?> GetMessage(JArray array)
        {
            MessageBatch e = new MessageBatch { target = Enum.GetNames<InboxTypeEnum>().ToList(), msgList = new Dictionary<string, JArray>() };
            CollectMessageArrays(array, ref e);
            foreach (JArray a in e.msgList.Values)
            {
                if (a.Count < 12 || !Enum.TryParse(a[0].ToString(), out InboxTypeEnum type))
                    continue;
                return new LazadaInbox
                {
                    Type = type,
                    IdMessage = a[1].ToString(),
                    IdFrom = a[2].ToString(),
                    IdTo = a[3].ToString(),
                    FromMe = LoginedUser != null && a[2].ToString() == LoginedUser.Id,
                    Text = a[4].ToString(),
                    MediaUrl = a[5].ToString(),
                    ReplyId = a[6].ToString(),
                    Username = a[7].ToString(),
                    Displayname = a[8].ToString(),
                    PostUrl = a[9].ToString(),
                    ThumbUrl = a[10].ToString(),
                    ProfileUrl = a[11].ToString(),
                };
            }
            return null;
        }

        /// <summary>
        /// The value of key as text (JSON text for an object or array), or "" when it is missing.
        /// </summary>
        private static string GetValueJObject(JObject obj, string key)
        {
            return obj.TryGetValue(key, out JToken? value) ? value.ToString() : "";
        }
    }
}
