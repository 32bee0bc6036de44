using System.Collections.Generic;
using System.Linq;
using EdlModel;

namespace EDL.DbModel.Repository
{
    public static class EdlDispatchingQueue
    {
        private const int REQUEST_STATE_NEW = 1;
        private const int REQUEST_STATE_INPROCESS = 2;

        /// <summary>
        /// The waiting requests of the GCC whose waiting request is the oldest, oldest first, set in process
        /// (the caller saves the context).
        /// </summary>
        public static List<DispatchingQueue> GetNextWaiting(EdlEntities ctx)
        {
            var waiting = ctx.DispatchingQueues.Where(q => q.RequestStateId == REQUEST_STATE_NEW).OrderBy(q => q.RequestDate).ThenBy(q => q.IdQueue);
            var first = waiting.FirstOrDefault();
            if (first == null)
                return new List<DispatchingQueue>();

            var list = waiting.Where(q => q.GccId == first.GccId).ToList();
            list.ForEach(q => q.RequestStateId = REQUEST_STATE_INPROCESS);
            return list;
        }
    }
}
