using ChatManagerShared;
using Serilog;

namespace DalneRia
{
    /// <summary>
    /// Paced outbox: every text and file queued is sent on its own through sendMessage, in the order
    /// queued, each after a random wait of IntervalMin to IntervalMax seconds.
    /// </summary>
    public class LazadaOutbox
    {
        public delegate Task SendMessage(string accountId, string message, string to, string caption, string type, string? fileName = null, long campaignId = 0, long detailId = 0, string? name = null);

        public SendMessage? sendMessage = null;
        private readonly int IntervalMin;
        private readonly int IntervalMax;
        private readonly List<OutboxItem> Queue = new List<OutboxItem>();
        private readonly SemaphoreSlim Pending = new SemaphoreSlim(0);

        private record OutboxItem(string To, string Message, string Caption, string Type, string? FileName, long CampaignId, long DetailId, long ProcessBy);

        public LazadaOutbox(int intervalMin, int intervalMax)
        {
            IntervalMin = intervalMin;
            IntervalMax = Math.Max(intervalMin, intervalMax);
            _ = Task.Run(Run);
        }

        /// <summary>
        /// Queues the texts, then the files, for each destination; priority puts them before what
        /// is already queued. A file goes as "image" (png, jpg, jpeg), "video" (mp4) or its extension.
        /// </summary>
        public void AddMessage(List<IdNama> dest, List<string> messages, List<ObsalinFile> files, bool priority, long campaignId, long detailId, long processBy)
        {
            List<OutboxItem> items = new List<OutboxItem>();
            foreach (IdNama to in dest)
            {
                foreach (string message in messages.Where(m => !string.IsNullOrEmpty(m)))
                    items.Add(new OutboxItem(to.Id ?? "", message, "", "text", null, campaignId, detailId, processBy));

                foreach (ObsalinFile f in files)
                {
                    string ex = f.Filename.Split('.').Last();
                    string type = ex == "png" || ex == "jpg" || ex == "jpeg" ? "image" : ex == "mp4" ? "video" : ex;
                    items.Add(new OutboxItem(to.Id ?? "", f.Filename, f.Caption, type, f.Name == "[-|<=WhatsApp=>|-]" ? null : f.Name, campaignId, detailId, processBy));
                }
            }
            lock (Queue)
            {
                Queue.InsertRange(priority ? 0 : Queue.Count, items);
            }
            Pending.Release(items.Count);
        }

        /// <summary>
        /// Drops what is still queued for the campaign; a send already under way goes on.
        /// </summary>
        public void DeleteMessage(long campaignId)
        {
            lock (Queue)
            {
                int removed = Queue.RemoveAll(x => x.CampaignId == campaignId);
                Log.Information("Outbox: campaign {0} stopped, {1} queued sends dropped", campaignId, removed);
            }
        }

        private async Task Run()
        {
            while (true)
            {
                int Step = 0;
                try
                {
                    await Pending.WaitAsync();
                    Step = 1;
                    await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(IntervalMin, IntervalMax + 1)));
                    OutboxItem? item;
                    lock (Queue)
                    {
                        item = Queue.FirstOrDefault();
                        if (item != null)
                            Queue.RemoveAt(0);
                    }
                    Step = 2;
                    if (item != null && sendMessage != null)
                        await sendMessage(item.ProcessBy.ToString(), item.Message, item.To, item.Caption, item.Type, item.FileName, item.CampaignId, item.DetailId);
                }
                catch (Exception ex)
                {
                    Log.Error($"Outbox step {Step}: {ex.Message}");
                }
            }
        }
    }
}
