using System;
using System.Collections.Generic;
using System.Linq;
using EdlModel;
using Microsoft.EntityFrameworkCore;

namespace EDL.DbModel.Repository
{
    /// <summary>
    /// Works on the given context without disposing it; the caller owns ctx.
    /// </summary>
    public class EdlLimitVersionRepository
    {
        private readonly EdlEntities ctx;

        public EdlLimitVersionRepository(EdlEntities ctx)
        {
            this.ctx = ctx;
        }

        /// <summary>The current limit versions of the GCC, with their drawings, drawdown versions, partners and states.</summary>
        public List<LimitVersion> GetByGccId(long gccId)
        {
            return Current().Where(l => l.GccId == gccId).ToList();
        }

        /// <summary>Every current limit version, with their drawings, drawdown versions, partners and states.</summary>
        public List<LimitVersion> GetAll()
        {
            return Current().ToList();
        }

        /// <summary>Stores a copy of the current version with its drawings as a snapshot; the current version stays.</summary>
        public void CreateSnapshot(long limitVersionId, RequestReason.EValues reason, string changeSource)
        {
            // Find loads no drawings. They are present only if ctx already tracks this row with
            // them, e.g. from GetByGccId. An unknown id makes Copy throw.
            var limit = ctx.LimitVersions.Find(limitVersionId);
            var snapshot = Copy(limit);
            // Copy leaves out navigations, so the graph is rebuilt level by level. Adding it
            // through the navigations lets EF point the foreign keys at the new rows. Change
            // states are not copied.
            snapshot.EdlLimitVDrawdownVRels = limit.EdlLimitVDrawdownVRels.Select(r =>
            {
                var rel = Copy(r);
                rel.DrawdownVersions = r.DrawdownVersions.Select(d =>
                {
                    var version = Copy(d);
                    version.EdlPartners = d.EdlPartners.Select(Copy).ToList();
                    return version;
                }).ToList();
                return rel;
            }).ToList();
            // Marks only the copy; the original keeps SnapshotDate null and stays current.
            SetSnapshot(snapshot, reason, changeSource);
            ctx.LimitVersions.Add(snapshot);
            ctx.SaveChanges();
        }

        /// <summary>Makes the current version its final snapshot: the EDL is current no more.</summary>
        public void EndSnapshot(long limitVersionId, RequestReason.EValues reason, string changeSource)
        {
            SetSnapshot(ctx.LimitVersions.Find(limitVersionId), reason, changeSource);
            ctx.SaveChanges();
        }

        private IQueryable<LimitVersion> Current()
        {
            return ctx.LimitVersions
                .Include(l => l.LimitVersionChangeStates)
                .Include(l => l.EdlLimitVDrawdownVRels).ThenInclude(r => r.DrawdownVersions).ThenInclude(d => d.EdlPartners)
                .Where(l => l.SnapshotDate == null);
        }

        private static void SetSnapshot(LimitVersion limit, RequestReason.EValues reason, string changeSource)
        {
            limit.SnapshotDate = DateTime.Now;
            limit.SnapshotReasonId = (int)reason;
            limit.SnapshotSource = changeSource;
        }

        /// <summary>A new entity with the values of the given one but its key.</summary>
        private T Copy<T>(T entity) where T : class
        {
            // A zero key (the default of these long keys) makes EF insert the copy as a new row.
            // ToObject returns an untracked instance without navigations.
            var entry = ctx.Entry(entity);
            var values = entry.CurrentValues.Clone();
            foreach (var key in entry.Metadata.FindPrimaryKey().Properties)
                values[key] = 0L;
            return (T)values.ToObject();
        }
    }
}
