/*
 * Loads the next batch of waiting dispatching-queue entries and exposes flags, reasons and ID
 * lists derived from them, then writes each entry's outcome back. The constructor picks the batch
 * through an entity context that it disposes straight away, and keeps a separate Oracle DBLib
 * connection for the later updates. Callers read the properties to decide what processing to run,
 * then call SetProcessed or SetError, which stamp every entry and update its row by ID through
 * SaveResult. A text log grows over the request's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;
using log4net;
using System.Configuration;

using cz.belletix.db;
using EDL.DbModel.Repository;
using EdlModel;
using EDL.Dispatching;

namespace EDL.Factory.WinService
{
    public class EdlRequest
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Oracle connection built in the constructor and used only by SaveResult; it is separate
        /// from the entity context, which is already disposed by the time results are written.
        /// </summary>
        private DBLib dbEDL { get; set; }

        /// <summary>
        /// Batch returned by GetNextWaiting and assigned only in the constructor, so every property
        /// below reads the same entries.
        /// </summary>
        private List<DispatchingQueue> list { get; set; }
        public bool Exist { get { return list.Count > 0; } }
        public int Count { get { return list.Count; } }
        /// <summary>
        /// Takes the first entry's GccId; First() throws InvalidOperationException on an empty
        /// batch, so check Exist first.
        /// </summary>
        public long GccId { get { return list.First().GccId; } }
        public bool Wait { get { return list.Any(i => i.RequestReason == EdlRequestReason.EdlWait.ToString()); } }
        /// <summary>
        /// Recount and Snapshot parse every RequestReason through the enum, so one reason that does
        /// not parse as EdlRequestReason makes them throw instead of returning false.
        /// </summary>
        public bool Recount { get { return list.Any(i => IsRecountReason(i.RequestReason)); } }
        public bool Snapshot { get { return list.Any(i => IsSnapshotReason(i.RequestReason)); } }

        /// <summary>
        /// True only when a TestSnapshotNext entry exists and no entry counts as a snapshot reason;
        /// TestSnapshotNext together with RecountEdl gives false, because RecountEdl is a snapshot
        /// reason.
        /// </summary>
        public bool TestSnapshotNext { get { return list.Any(i => i.RequestReason == EdlRequestReason.TestSnapshotNext.ToString()) && !Snapshot; } }
        /// <summary>
        /// Matches any reason beginning with ESS, such as ESS_START or ESSK_U, but only on entries
        /// whose request type is EDL; the prefix test is case-sensitive.
        /// </summary>
        public bool ActualizeEdlManualValues { get { return list.Any(i => i.RequestReason.StartsWith("ESS") && i.RequestType == "EDL"); } }
        public bool ActualizeGccAttr  { get { return list.Any(i => i.RequestReason == EdlRequestReason.ActualizeGccAttr.ToString()); } }
        /// <summary>
        /// Same reason split by RequestType: EDL entries and CC entries set separate flags, and one
        /// batch can set both.
        /// </summary>
        public bool ActualizePartnerInfoEdl { get { return list.Any(i => i.RequestReason == EdlRequestReason.ActualizePartnerInfo.ToString() && i.RequestType == "EDL"); } }
        public bool ActualizePartnerInfoCc { get { return list.Any(i => i.RequestReason == EdlRequestReason.ActualizePartnerInfo.ToString() && i.RequestType == "CC"); } }
        public bool ActualizeSubjectAttr { get { return list.Any(i => i.RequestReason == EdlRequestReason.ActualizeSubjectAttr.ToString()); } }

        /// <summary>
        /// Newest recount entry by RequestDate as (reason, change source); with RecountEdl
        /// requested earlier and CloseEdl later it returns CloseEdl. Throws when Recount is false,
        /// because First() finds nothing.
        /// </summary>
        public Tuple<string, string> RecountReason { get { return list.Where(i => IsRecountReason(i.RequestReason)).OrderByDescending(i => i.RequestDate).Select(i => Tuple.Create(i.RequestReason, i.ChangeSource)).First(); } }
        /// <summary>
        /// Newest entry of any kind; throws on an empty batch.
        /// </summary>
        public Tuple<string, string> LastReason { get { return list.OrderByDescending(i => i.RequestDate).Select(i => Tuple.Create(i.RequestReason, i.ChangeSource)).First(); } }
        /// <summary>
        /// Oldest first, unlike the two properties above; gives an empty list when no snapshot
        /// reason exists.
        /// </summary>
        public List<Tuple<string, string>> SnapshotReasons { get { return list.Where(i => IsSnapshotReason(i.RequestReason)).OrderBy(i => i.RequestDate).Select(i => Tuple.Create(i.RequestReason, i.ChangeSource)).ToList(); } }

        /// <summary>
        /// Null IDs are skipped and duplicates kept in batch order, so two entries for the same
        /// folder yield that ID twice.
        /// </summary>
        public List<long> SourceFolderIds { get { return list.Where(i => i.EssFolderId != null).Select(i => i.EssFolderId.Value).ToList(); } }
        public List<long> SourceProcedureIds { get { return list.Where(i => i.EssProcedureId != null).Select(i => i.EssProcedureId.Value).ToList(); } }
        public List<long> SourceLimitIds { get { return list.Where(i => i.EssLimitUid != null).Select(i => i.EssLimitUid.Value).ToList(); } }

        public string RequestInfo { get { return string.Format("Request GCC_ID={0}, Count={1}, Recount={2}, Snapshot={3}", GccId, Count, Recount, Snapshot); } }

        /// <summary>
        /// Values written to REQUEST_STATE_ID; in this class only DONE and ERROR are ever set.
        /// </summary>
        public const int REQUEST_STATE_NEW = 1;
        public const int REQUEST_STATE_INPROCESS = 2;
        public const int REQUEST_STATE_ERROR = 3;
        public const int REQUEST_STATE_DONE = 4;
        public const int REQUEST_STATE_CANCELED = 5;

        /// <summary>
        /// Starts as RequestInfo when the batch is non-empty and stays null otherwise; each
        /// AppendLog adds " | msg", so an empty batch's log begins with the separator.
        /// </summary>
        private string detailedLog;
        public void AppendLog(string msg) { detailedLog += " | " + msg; }
        public string DetailedLog { get { return detailedLog; } }

        /// <summary>
        /// Stamps the local time, increments CountCnt with null counted as 0, and marks DONE; each
        /// entry is written by its own UPDATE. ErrorMsg is not cleared, so a message already on an
        /// entry is written back unchanged.
        /// </summary>
        public void SetProcessed()
        {
            foreach (var r in list)
            {
                r.LastCountDate = DateTime.Now;
                r.CountCnt = (r.CountCnt ?? 0) + 1;
                r.RequestStateId = REQUEST_STATE_DONE;
                SaveResult(dbEDL, r);
            }

            AppendLog("Process done");
        }

        /// <summary>
        /// Same bookkeeping as SetProcessed, but stores the given message on every entry of the
        /// batch and marks ERROR.
        /// </summary>
        public void SetError(string error)
        {
            foreach (var r in list)
            {
                r.LastCountDate = DateTime.Now;
                r.CountCnt = (r.CountCnt ?? 0) + 1;
                r.ErrorMsg = error;
                r.RequestStateId = REQUEST_STATE_ERROR;
                SaveResult(dbEDL, r);
            }

            AppendLog("ERROR " + error);
        }
        
        /// <summary>
        /// Updates only these four columns, keyed by ID_QUEUE; any other field changed on the
        /// entity in memory is not saved here.
        /// </summary>
        private static void SaveResult(DBLib dbEDL, DispatchingQueue r)
        {
            var sql =
            @"UPDATE DISPATCHING_QUEUE SET LAST_COUNT_DATE = @LD, COUNT_CNT = @CC, REQUEST_STATE_ID = @SID, ERROR_MSG = @ER WHERE ID_QUEUE = @ID";

            var pars = new ParameterCollection(dbEDL);
            pars.AddLong("ID", r.IdQueue);
            pars.AddDateTime("LD", r.LastCountDate);
            pars.AddInt("CC", r.CountCnt);
            pars.AddInt("SID", r.RequestStateId);
            pars.AddString("ER", r.ErrorMsg);

            dbEDL.ExecuteNonQuery(sql, pars);
        }

        /// <summary>
        /// efDb feeds the entity context that picks the batch; db supplies only connection text,
        /// since the provider is fixed to ORACLE and its provider name is ignored.
        /// </summary>
        public EdlRequest(ConnectionStringSettings efDb, ConnectionStringSettings db)
        {
            dbEDL = DBLib.CreateDBLib("ORACLE", string.Empty, db.ConnectionString);

            using (var ctx = new EdlEntities(efDb.ConnectionString))
            {
                list = EDL.DbModel.Repository.EdlDispatchingQueue.GetNextWaiting(ctx);
                log.Debug("test" + this.Exist);

                if (Exist)
                    detailedLog = RequestInfo;

                // Commits the entity changes made while the batch was fetched, before the context
                // is disposed; later updates go through SaveResult instead.
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// True when at least one entry came from the given folder; entries with a null folder ID
        /// never match.
        /// </summary>
        public bool ActualizeFromFolder(long idFolder)
        {
            return list.Where(i => i.EssFolderId == idFolder).Count() > 0;
        }

        /// <summary>
        /// Parsing ignores case, so "recountedl" matches RecountEdl; numeric strings parse too, and
        /// a number outside the listed members reaches the default case and throws.
        /// </summary>
        protected bool IsRecountReason(string reason)
        {
            var r = (EdlRequestReason)Enum.Parse(typeof(EdlRequestReason), reason, true);

            switch (r)
            {
                case EdlRequestReason.ActualizeFolder:
                case EdlRequestReason.CloseEdl:
                case EdlRequestReason.RecountEdl:
                case EdlRequestReason.EdlWait:
                case EdlRequestReason.ReonOff:
                case EdlRequestReason.AddEditCondition:
                case EdlRequestReason.Export2FinalizationToA7Error:
                case EdlRequestReason.AddEditSource:
                case EdlRequestReason.RequestCounted:
                case EdlRequestReason.SnapshotNext:
                case EdlRequestReason.SchValue:
                case EdlRequestReason.CloseCcCase:
                case EdlRequestReason.RecountCcCase:
                case EdlRequestReason.SaveCcCase:
                case EdlRequestReason.HistoryChange:
                case EdlRequestReason.CancelCcCase:
                case EdlRequestReason.StornoAccepted:
                case EdlRequestReason.CREDIT_POLICY:
                case EdlRequestReason.EDL_L:
                case EdlRequestReason.EDL_U:
                case EdlRequestReason.ESS_APPROVE:
                case EdlRequestReason.ESS_ARL_U:
                case EdlRequestReason.ESS_DEL:
                case EdlRequestReason.ESS_LIMIT_CD:
                case EdlRequestReason.ESS_LIMIT_DRAW:
                case EdlRequestReason.ESS_LIMIT_MOVE:
                case EdlRequestReason.ESS_LIMIT_U:
                case EdlRequestReason.ESS_NEXT:
                case EdlRequestReason.ESS_PARTNER_U:
                case EdlRequestReason.ESS_START:
                case EdlRequestReason.ESSK_DEL:
                case EdlRequestReason.ESSK_ED:
                case EdlRequestReason.ESSK_NAME:
                case EdlRequestReason.ESSK_U:
                case EdlRequestReason.FUSION:
                case EdlRequestReason.REQ_REQ:
                case EdlRequestReason.REQ_RESP:
                case EdlRequestReason.SUBJECT:
                case EdlRequestReason.TIMETEST:
                case EdlRequestReason.INITIAL:
                case EdlRequestReason.REQ_RESPONDENT_U:
                    return true;

                // Excludes the reasons that have their own flags (TestSnapshotNext,
                // ActualizePartnerInfo, ActualizeGccAttr, ActualizeSubjectAttr) as well as AdEnd,
                // SchUpdate and CreateAction.
                case EdlRequestReason.TestSnapshotNext:
                case EdlRequestReason.ActualizePartnerInfo:
                case EdlRequestReason.AdEnd:
                case EdlRequestReason.SchUpdate:
                case EdlRequestReason.ActualizeGccAttr:
                case EdlRequestReason.ActualizeSubjectAttr:
                case EdlRequestReason.CreateAction:
                    return false;
                default:
                    throw new InvalidOperationException(string.Format("Unknown request reason '{0}'.", reason));

            }
        }

        /// <summary>
        /// Uses the same parsing as IsRecountReason; a new enum member must be added to both
        /// switches, or any batch that contains it throws.
        /// </summary>
        protected bool IsSnapshotReason(string reason)
        {
            var r = (EdlRequestReason)Enum.Parse(typeof(EdlRequestReason), reason, true);

            switch (r)
            {
                // AdEnd and SchUpdate are snapshot reasons but not recount reasons, so Snapshot
                // can be true while Recount is false; SnapshotNext is the reverse.
                case EdlRequestReason.RecountEdl:
                case EdlRequestReason.AddEditCondition:
                case EdlRequestReason.AddEditSource:
                case EdlRequestReason.AdEnd:
                case EdlRequestReason.SchUpdate:
                case EdlRequestReason.SaveCcCase:
                case EdlRequestReason.HistoryChange:
                    return true;

                case EdlRequestReason.ActualizeFolder:
                case EdlRequestReason.CloseEdl:
                case EdlRequestReason.EdlWait:
                case EdlRequestReason.ReonOff:
                case EdlRequestReason.Export2FinalizationToA7Error:
                case EdlRequestReason.RequestCounted:
                case EdlRequestReason.TestSnapshotNext:
                case EdlRequestReason.SnapshotNext:
                case EdlRequestReason.ActualizePartnerInfo:
                case EdlRequestReason.SchValue:
                case EdlRequestReason.ActualizeGccAttr:
                case EdlRequestReason.CloseCcCase:
                case EdlRequestReason.RecountCcCase:
                case EdlRequestReason.ActualizeSubjectAttr:
                case EdlRequestReason.CancelCcCase:
                case EdlRequestReason.CreateAction:
                case EdlRequestReason.StornoAccepted:
                case EdlRequestReason.CREDIT_POLICY:
                case EdlRequestReason.EDL_L:
                case EdlRequestReason.EDL_U:
                case EdlRequestReason.ESS_APPROVE:
                case EdlRequestReason.ESS_ARL_U:
                case EdlRequestReason.ESS_DEL:
                case EdlRequestReason.ESS_LIMIT_CD:
                case EdlRequestReason.ESS_LIMIT_DRAW:
                case EdlRequestReason.ESS_LIMIT_MOVE:
                case EdlRequestReason.ESS_LIMIT_U:
                case EdlRequestReason.ESS_NEXT:
                case EdlRequestReason.ESS_PARTNER_U:
                case EdlRequestReason.ESS_START:
                case EdlRequestReason.ESSK_DEL:
                case EdlRequestReason.ESSK_ED:
                case EdlRequestReason.ESSK_NAME:
                case EdlRequestReason.ESSK_U:
                case EdlRequestReason.FUSION:
                case EdlRequestReason.REQ_REQ:
                case EdlRequestReason.REQ_RESP:
                case EdlRequestReason.SUBJECT:
                case EdlRequestReason.TIMETEST:
                case EdlRequestReason.INITIAL:
                case EdlRequestReason.REQ_RESPONDENT_U:
                    return false;
                default:
                    throw new InvalidOperationException(string.Format("Unknown request reason '{0}'.", reason));

            }
        }
    }
}
