namespace ChatManagerShared.Helpers
{
    /// <summary>
    /// Time-ordered unique ids: the current UTC ticks, or one more than the last id handed out.
    /// </summary>
    public static class IdGenerator2
    {
        private static long LastId = 0;

        public static long NextId()
        {
            while (true)
            {
                long last = Interlocked.Read(ref LastId);
                long next = Math.Max(last + 1, DateTime.UtcNow.Ticks);
                if (Interlocked.CompareExchange(ref LastId, next, last) == last)
                    return next;
            }
        }
    }
}
