/*
 * Counts the outcome of a resend and derives an overall status from the three counts.
 */
namespace ScaleComm.WcfService.Business
{
    public class ResendResult
    {
        public int SentCount { get; set; }
        public int QueuedCount { get; set; }
        public int FailedCount { get; set; }
        public int TotalQueuedCount { get { return SentCount + QueuedCount + FailedCount; } }
        public ResendStatus Status
        {
            get
            {
                // Total is the sum of all three counts, so all-zero counts give AllSent, while
                // Sent 3, Queued 1, Failed 1 gives total 5 and PartiallySent.
                if (SentCount == TotalQueuedCount)
                    return ResendStatus.AllSent;
                else if (SentCount == 0)
                    return ResendStatus.NoneSent;
                else
                    return ResendStatus.PartiallySent;
            }
        }
        public enum ResendStatus
        {
            AllSent, PartiallySent, NoneSent
        }
    }
}
