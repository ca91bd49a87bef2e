// Stand-in for the procedure-profiles plug-in (AlneDex.ProcedureProfilesCreditQueueConfig) that the archive
// serves to its callers: only its CreditQueueChooser.
namespace AlneDex.ProcedureProfilesCreditQueueConfig
{
    using System.Collections.Generic;
    using System.Linq;

    public class CreditQueueChooser
    {
        /// <summary>Chooses the credit queue with the fewest waiting items; null when there is none.</summary>
        public string Execute(IDictionary<string, int> waitingItemsByQueue)
        {
            return waitingItemsByQueue.OrderBy(queue => queue.Value).Select(queue => queue.Key).FirstOrDefault();
        }
    }
}
