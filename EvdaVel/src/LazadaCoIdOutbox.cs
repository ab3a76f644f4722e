using ChatManagerShared;

namespace EvdaVel
{
    /// <summary>
    /// The LazadaCoId agent's paced outbox, the same as the Lazada agent's.
    /// </summary>
    public class LazadaCoIdOutbox : DalneRia.LazadaOutbox
    {
        public LazadaCoIdOutbox(Account account, int intervalMin, int intervalMax) : base(intervalMin, intervalMax)
        {
        }
    }
}
