/*
 * Updates stored EDL limit versions from ESS and GCC data, and ages out old drawdown versions.
 * ExecuteNextRequest takes the next EdlRequest. It reads GCC data from dbLM and ESS limits,
 * procedures and standpoints from dbESSRCB, rewrites the matching LimitVersion rows through one
 * EdlEntities context, and then sets semaphores for each returned entry. Each limit goes through a
 * fixed order: change-state entry, GCC fields, ESS fields, drawdown rebuild, optional recount,
 * save, audit state, save, snapshots, save. ExecuteTimeTest runs only when
 * TimeTest.RunTimeTestToday allows. It moves aged drawdown versions to state 2, which
 * RecountCalculator leaves out of its sums, and passes their GCCs to EdlDispatcher.SetRequest. The
 * Db from the constructor is the only state the methods share.
 */
using EDL.DbModel.Repository;
using EDL.Dispatching;
using EdlModel;
using System;
using System.Configuration;
using System.Linq;

namespace EDL.Factory.WinService
{
    /// <summary>
    /// Aktualizace EDL
    /// </summary>
    public class EDLFactory
    {
        /// <summary>
        /// Shared log4net logger for the service. The numbered Performace point debug lines give a
        /// timing trail per GCC and per ESS limit, while the request's own AppendLog text is
        /// written once, at Info level, when the request ends or fails.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("EDLWinService");

        /// <summary>
        /// Holds the connection strings (sEDL, sDbEDL) and the database handles (dbLM, dbESSRCB)
        /// that every method uses. It is set only by the constructor, so one EDLFactory always
        /// works against the same databases.
        /// </summary>
        private Db mDb;

        /// <summary>
        /// Internal, so only code in this assembly creates the factory; the Db is stored as given
        /// and is not checked here.
        /// </summary>
        internal EDLFactory(Db db)
        {
            this.mDb = db;
        }

        /// <summary>
        /// Aktualizuj další EDL ze zprovoznění před procedurou
        /// </summary>
        /// <param name="cnt"></param>
        internal void ExecuteNextRequest(ref int cnt)
        {
            // Semaphores are set only after the internal method has returned, so the whole
            // request, saves included, is finished before any folder flag changes. If an exception
            // was caught inside, the entries gathered before it are still returned and set here.
            var semaphores = ExecuteNextRequestInternal(ref cnt);
            foreach (var semaphore in semaphores)
            {
                // FolderId is null for the GCC-wide "no limits" entries; otherwise it is the
                // limit's EssFolderId as it stands after the update.
                EssFolders.SetDependSemaphores(mDb.dbESSRCB, semaphore.GccId, semaphore.FolderId, semaphore.Comment);
            }
        }

        /// <summary>
        /// Aktualizuj další EDL ze zprovoznění před procedurou, vrací pole pro volání semaforu
        /// </summary>
        /// <param name="cnt"></param>
        internal System.Collections.Generic.List<CallSemaphores> ExecuteNextRequestInternal(ref int cnt)
        {
            // Gets one CallSemaphores per limit that was fully saved, plus a GCC-wide entry in the
            // "no limits" cases; it stays empty when no request is waiting.
            var retval = new System.Collections.Generic.List<CallSemaphores>();
            // Exist tells whether a request was found for these connections; when it is false,
            // control goes to the idle branch at the end of the method.
            var req = new EdlRequest(mDb.sEDL, mDb.sDbEDL);
            if (req.Exist)
            {
                // One context serves the whole request and the repository below is built on it, so
                // each SaveChanges writes everything pending so far. The context is disposed when
                // the request ends, including on the early return.
                using (var edlDb = new EdlModel.EdlEntities(mDb.sEDL.ConnectionString))
                {
                    // cnt counts the requests handled since the queue was last found empty; it
                    // numbers the log line and decides whether SetFrozenSemaphores runs in the
                    // idle branch.
                    cnt++;
                    log.InfoFormat("-- Process {0} new {1}", cnt, req.RequestInfo);
                    try
                    {
                        log.DebugFormat("Performace point 000 of {0}", req.GccId);
                        // GCC data comes from dbLM; when the GCC is not found (Exist false), all
                        // stored limits of the GCC are ended below and nothing else runs.
                        var gcc = Essk.GetGccInfo(mDb.dbLM, req.GccId);
                        log.DebugFormat("Performace point 010 of {0}", req.GccId);
                        var edlLimitRep = new EdlLimitVersionRepository(edlDb);
                        // All EDL limit versions already stored for this GCC; this list decides
                        // which ESS limits are new and which stored limits have ended.
                        var limitList = edlLimitRep.GetByGccId(req.GccId);
                        req.AppendLog(string.Format("Found {0} EDL limits in EDL", limitList.Count));

                        //v ESSKy neexistuje, nastavím ketriky na neplatné
                        if (!gcc.Exist)
                        {
                            // Each stored limit gets an end snapshot with the request's
                            // LastReason. Item1 must name a RequestReason.EValues member (case is
                            // ignored here), and Item2 is turned into a change source through
                            // dbESSRCB.
                            foreach (var x in limitList)
                            {
                                req.AppendLog(string.Format("> EndSnapshot {0} {1} {2}", x.LimitVersionId,  req.LastReason.Item1, EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2)));
                                edlLimitRep.EndSnapshot(x.LimitVersionId, (RequestReason.EValues)Enum.Parse(typeof(RequestReason.EValues), req.LastReason.Item1, true), EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2));
                            }

                            // The GCC-wide entry carries a null folder, and SetProcessed marks the
                            // request done before returning; no edlDb.SaveChanges runs in this
                            // branch.
                            retval.Add(new CallSemaphores(req.GccId, null, string.Format("GCC {0} no limits", req.GccId)));
                            req.SetProcessed();

                            return retval;
                        }

                        log.DebugFormat("Performace point 020 of {0}", req.GccId);
                        // ESS limits, procedures and standpoints are read once per request and
                        // shared by every limit handled in the loop below.
                        var essEdlLimits = EssFolders.GetExistEdlLimits(mDb.dbESSRCB, req.GccId);
                        req.AppendLog(string.Format("Found {0} EDL limits in ESS", essEdlLimits.Count));
                        log.DebugFormat("Performace point 030 of {0}", req.GccId);
                        // Each procedure entry carries an ED subject, its folder code, its
                        // optional EssProcedureId and its limits; the log line counts subjects,
                        // those with a procedure id, and all limits across them.
                        var essProcedures = EssFolders.GetEdSubjectsProcedures(mDb.dbESSRCB, mDb.dbLM, req.GccId);
                        req.AppendLog(string.Format("Found {0} ED subjects and his {1} ESS procedures with {2} limits", essProcedures.Count, essProcedures.Count(e => e.EssProcedureId.HasValue), essProcedures.Sum(e => e.Limits.Count)));
                        log.DebugFormat("Performace point 040 of {0}", req.GccId);
                        // Standpoints are fetched only for stored limits that have a VersionId;
                        // each limit later keeps the ones whose EdlLimitVersionId equals its own
                        // VersionId.
                        var essStandpoints = EssFolders.GetEdStandpoints(mDb.dbESSRCB, limitList.Where(l => l.VersionId != null).Select(l => l.VersionId.Value).ToList());
                        req.AppendLog(string.Format("Found {0} required standpoints in ESS", essStandpoints.Count));
                        log.DebugFormat("Performace point 050 of {0}", req.GccId);
                        // A stored limit without LimitUid is the placeholder that the branch after
                        // the loop creates when ESS has procedures but no EDL limit. The first one
                        // found is handed to the first new ESS limit, so at most one placeholder
                        // becomes a real limit per request.
                        var fictionalLimit = limitList.FirstOrDefault(x => x.LimitUid == null);
                        LimitVersion limit;

                        foreach (var essEdl in essEdlLimits)
                        {
                            log.DebugFormat("Performace point 051 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                            // An ESS limit is new when no stored limit has its EssLimitUid. A
                            // placeholder filled in an earlier pass also counts, since that object
                            // sits in limitList with its LimitUid now set.
                            bool isNew = !limitList.Exists(x => x.LimitUid == essEdl.EssLimitUid);
                            req.AppendLog(string.Format("> Proc ESS limit {0}{1}", essEdl.EssLimitUid, isNew ? " new" : ""));
                            if (isNew)
                            {
                                //nova verze/nebo prvni
                                if (fictionalLimit != null)
                                {
                                    // Reusing the placeholder keeps its row and its history: only
                                    // the folder and LimitUid are set here. Clearing
                                    // fictionalLimit makes any further new ESS limit create its
                                    // own row, and the filled placeholder no longer counts as
                                    // ended.
                                    limit = fictionalLimit;
                                    limit.EssFolderId = essEdl.EssFolderId;
                                    limit.FolderCode = essEdl.EssFolderCode;
                                    limit.LimitUid = essEdl.EssLimitUid;
                                    fictionalLimit = null;
                                    req.AppendLog(string.Format("> EDL LimitVersionId {0} fictional", limit.LimitVersionId));
                                }
                                else
                                {
                                    // A new limit starts at VersionNumber 1 and AuditStateId 1
                                    // with empty collections, so the drawdown rebuild and
                                    // AddLimitVersionState can add to them before the first save;
                                    // its amounts come from AktualizeLimitEssInfo.
                                    limit = new LimitVersion
                                    {
                                        VersionNumber = 1,
                                        AuditStateId = 1,
                                        EssFolderId = essEdl.EssFolderId,
                                        FolderCode = essEdl.EssFolderCode,
                                        LimitUid = essEdl.EssLimitUid,
                                        GccId = req.GccId,
                                        EdlLimitVDrawdownVRels = new System.Collections.Generic.List<EdlLimitVDrawdownVRel>(),
                                        LimitVersionChangeStates = new System.Collections.Generic.List<LimitVersionChangeState>()
                                    };

                                    req.AppendLog(string.Format("> new EDL Limit {0}", essEdl.EssLimitUid));

                                    edlDb.LimitVersions.Add(limit);
                                }
                            }
                            else
                            {
                                // Uses the same LimitUid test that made isNew false; when several
                                // stored limits share the uid, the first one wins.
                                limit = limitList.Where(x => x.LimitUid == essEdl.EssLimitUid).FirstOrDefault();
                                if (limit != null) req.AppendLog(string.Format("> EDL LimitVersionId {0}", limit.LimitVersionId));
                            }

                            log.DebugFormat("Performace point 052 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            // AddLimitVersionState is only called once the collection exists, so a
                            // limit whose LimitVersionChangeStates is null gets an empty list
                            // first.
                            if (limit.LimitVersionChangeStates == null)
                                limit.LimitVersionChangeStates = new System.Collections.Generic.List<LimitVersionChangeState>();

                            // ChangeTypeId 1 records this update with the request's LastReason.
                            // Unlike the snapshot calls, this Enum.Parse does not ignore case, so
                            // Item1 must match an EValues name exactly, or the parse throws and
                            // the request goes to the catch block.
                            limit.AddLimitVersionState(edlDb, new LimitVersionChangeState { ChangeTypeId = 1, ChangeDate = DateTime.Now, RequestReasonId = (int)Enum.Parse(typeof(RequestReason.EValues), req.LastReason.Item1), ChangeSource = EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2) });
                            log.DebugFormat("Performace point 053 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            req.AppendLog(">> Aktualizace EDL z ESSK");
                            // The steps run in a fixed order: GCC fields, then ESS fields, then
                            // drawdowns. The recount reads ApprovalDate, New/Existing amounts and
                            // ArlActual set by AktualizeLimitEssInfo, and the versions rebuilt by
                            // AktualizeLimitDrawings, so it has to come after all three.
                            AktualizeLimitGccInfo(limit, gcc);
                            log.DebugFormat("Performace point 054 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            req.AppendLog(">> Aktualizace EDL z ESS");
                            // isNew lets a new limit take the ESS availability date and ARL even
                            // when a manual flag is set. ActualizeEdlManualValues clears the
                            // manual flags, so ESS values also win for existing limits.
                            AktualizeLimitEssInfo(limit, essEdl, isNew, req.ActualizeEdlManualValues);
                            log.DebugFormat("Performace point 055 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            req.AppendLog(">> Aktualizace čerpání z ESS");
                            AktualizeLimitDrawings(limit, essProcedures, essStandpoints.Where(s => s.EdlLimitVersionId == limit.VersionId).ToList(), req);
                            log.DebugFormat("Performace point 056 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            // Without Recount, the calculated totals keep their stored values even
                            // though the drawdowns were just rebuilt. That includes
                            // MissingEdlarlEur, which the audit state reads.
                            if (req.Recount)
                            { 
                                req.AppendLog(">> Přepočet kalkulačky");
                                RecountCalculator(limit);
                                log.DebugFormat("Performace point 057 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                                // ChangeTypeId 2 records the recount under RecountReason,
                                // separately from the update entry added above.
                                limit.AddLimitVersionState(edlDb, new LimitVersionChangeState { ChangeTypeId = 2, ChangeDate = DateTime.Now, RequestReasonId = (int)Enum.Parse(typeof(RequestReason.EValues), req.RecountReason.Item1), ChangeSource = EssFolders.GetChangeSource(mDb.dbESSRCB, req.RecountReason.Item2) });
                            }

                            log.DebugFormat("Performace point 058 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                            // This save writes the limit, its rebuilt drawdowns and its state
                            // entries. The audit state is then derived from these values and
                            // written by the next SaveChanges.
                            edlDb.SaveChanges();
                            // NotEnoughLimits wins when MissingEdlarlEur is below zero, with null
                            // counting as 0. Otherwise the limit is OutOfDate when
                            // AvailabilityDate is before now, and a missing date counts as
                            // DateTime.MinValue, so it is out of date too. Otherwise it is Ok.
                            // Example: Missing -200 gives NotEnoughLimits whatever the date;
                            // Missing 0 with yesterday's date gives OutOfDate.
                            limit.AuditStateId = ((limit.MissingEdlarlEur.HasValue ? limit.MissingEdlarlEur.Value : 0) < 0 ? (int)AuditState.EValues.NotEnoughLimits : (limit.AvailabilityDate.HasValue ? limit.AvailabilityDate.Value : DateTime.MinValue) < DateTime.Now ? (int)AuditState.EValues.OutOfDate : (int)AuditState.EValues.Ok);

                            req.AppendLog(string.Format(">> SetSemaphores {0}", (AuditState.EValues)limit.AuditStateId));
                            log.DebugFormat("Performace point 059 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            edlDb.SaveChanges();
                            log.DebugFormat("Performace point 060 of {0}/{1}", req.GccId, essEdl.EssLimitUid);

                            if (req.Snapshot)
                            {
                                // Distinct drops repeated reason pairs, so each reason makes one
                                // snapshot. The saves above have already written the limit before
                                // CreateSnapshot is given its LimitVersionId.
                                foreach (var snp in req.SnapshotReasons.Distinct())
                                {
                                    log.DebugFormat("Performace point 051 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                                    req.AppendLog(string.Format(">> CreateSnapshot {0}", snp));
                                    edlLimitRep.CreateSnapshot(limit.LimitVersionId, (RequestReason.EValues)Enum.Parse(typeof(RequestReason.EValues), snp.Item1, true), EssFolders.GetChangeSource(mDb.dbESSRCB, snp.Item2));
                                }
                            }

                            log.DebugFormat("Performace point 061 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                            // The semaphore entry is added only after this last save, so a failure
                            // inside this limit leaves no entry for it, while limits finished
                            // earlier keep theirs.
                            edlDb.SaveChanges();
                            log.DebugFormat("Performace point 062 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                            // EDL1 in the comment marks entries from this loop; EDL2 marks the
                            // placeholder branch below.
                            retval.Add(new CallSemaphores(limit.GccId, limit.EssFolderId, string.Format("EDL1 {0} (recount={1}, snapshot={2}) {3} {4}", limit.LimitName, req.Recount, req.Snapshot, req.LastReason.Item1, EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2))));
                            log.DebugFormat("Performace point 063 of {0}/{1}", req.GccId, essEdl.EssLimitUid);
                        }

                        log.DebugFormat("Performace point 070 of {0}", req.GccId);

                        // -1 stays when the branch below is skipped, and the ended-limit pass then
                        // skips only limits whose VersionId equals -1.
                        long? limitVersionId = -1;
                        //Jsou nějake čerpání ale žádná evl?
                        if (essEdlLimits.Count == 0 && essProcedures.Count > 0)
                        {
                            log.DebugFormat("Performace point 071 of {0}", req.GccId);
                            // Procedures exist but ESS has no EDL limit, so they are kept on a
                            // placeholder limit without LimitUid. fictionalLimit is still set here
                            // because the loop above had no ESS limit to give it to, so this finds
                            // the same stored object again.
                            if (fictionalLimit != null)
                            {
                                limit = limitList.Where(x => x.LimitUid == null).FirstOrDefault();
                                req.AppendLog(string.Format("> EDL LimitVersionId {0} fictional", limit.LimitVersionId));
                            }
                            else
                            {
                                // A new placeholder starts with every amount and Rbigroup field at
                                // zero and with no folder or LimitUid. AktualizeLimitEssInfo is
                                // not called in this branch, so these zeros stay until a later ESS
                                // limit takes over the placeholder.
                                limit = new LimitVersion
                                {
                                    VersionNumber = 1,
                                    AuditStateId  = 1,
                                    GccId         = req.GccId,
                                    LimitName     = "Fiktivní EDL limit",
                                    NewEur        = 0,
                                    NewCzk        = 0,
                                    ExistingEur   = 0,
                                    ExistingCzk   = 0,
                                    ChangeEur     = 0,
                                    ChangeCzk     = 0,
                                    ArlActualEur  = 0,
                                    ArlActualCzk  = 0,
                                    RbigroupLimitNewEur = 0,
                                    RbigroupLimitNewCzk = 0,
                                    RbigroupLimitExistingEur = 0,
                                    RbigroupLimitExistingCzk = 0,
                                    RbigroupLimitChangeEur = 0,
                                    RbigroupLimitChangeCzk = 0,
                                    EdlLimitVDrawdownVRels = new System.Collections.Generic.List<EdlLimitVDrawdownVRel>(),
                                    LimitVersionChangeStates = new System.Collections.Generic.List<LimitVersionChangeState>()
                                };

                                edlDb.LimitVersions.Add(limit);
                            }

                            log.DebugFormat("Performace point 072 of {0}", req.GccId);

                            // Same step order as in the loop, except for the ESS field update,
                            // since there is no ESS limit to read.
                            limit.AddLimitVersionState(edlDb, new LimitVersionChangeState { ChangeTypeId = 1, ChangeDate = DateTime.Now, RequestReasonId = (int)Enum.Parse(typeof(RequestReason.EValues), req.LastReason.Item1), ChangeSource = EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2) });

                            req.AppendLog(">> Aktualizace EDL z ESSK");
                            AktualizeLimitGccInfo(limit, gcc);

                            req.AppendLog(">> Aktualizace čerpání z ESS");
                            AktualizeLimitDrawings(limit, essProcedures, essStandpoints.Where(s => s.EdlLimitVersionId == limit.VersionId).ToList(), req);

                            if (req.Recount)
                            { 
                                req.AppendLog(">> Přepočet kalkulačky");
                                RecountCalculator(limit);
                                limit.AddLimitVersionState(edlDb, new LimitVersionChangeState { ChangeTypeId = 2, ChangeDate = DateTime.Now, RequestReasonId = (int)Enum.Parse(typeof(RequestReason.EValues), req.RecountReason.Item1), ChangeSource = EssFolders.GetChangeSource(mDb.dbESSRCB, req.RecountReason.Item2) });
                            }

                            // As in the loop, the audit state is derived after this save and
                            // written by the next one; here each snapshot is also saved as soon as
                            // it is made.
                            edlDb.SaveChanges();
                            limit.AuditStateId = ((limit.MissingEdlarlEur.HasValue ? limit.MissingEdlarlEur.Value : 0) < 0 ? (int)AuditState.EValues.NotEnoughLimits : (limit.AvailabilityDate.HasValue ? limit.AvailabilityDate.Value : DateTime.MinValue) < DateTime.Now ? (int)AuditState.EValues.OutOfDate : (int)AuditState.EValues.Ok);

                            req.AppendLog(string.Format(">> SetSemaphores {0}", (AuditState.EValues)limit.AuditStateId));

                            edlDb.SaveChanges();

                            if (req.Snapshot)
                            {
                                foreach (var snp in req.SnapshotReasons.Distinct())
                                {
                                    req.AppendLog(string.Format(">> CreateSnapshot {0}", snp));
                                    edlLimitRep.CreateSnapshot(limit.LimitVersionId, (RequestReason.EValues)Enum.Parse(typeof(RequestReason.EValues), snp.Item1, true), EssFolders.GetChangeSource(mDb.dbESSRCB, snp.Item2));

                                    edlDb.SaveChanges();
                                }
                            }
                            retval.Add(new CallSemaphores(limit.GccId, limit.EssFolderId, string.Format("EDL2 {0} (recount={1}, snapshot={2}) {3} {4}", limit.LimitName, req.Recount, req.Snapshot, req.LastReason.Item1, EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2))));
                            // Remembering the placeholder's VersionId keeps the ended-limit pass
                            // from closing the limit just updated. Its null LimitUid never matches
                            // an ESS limit, so the pass would otherwise pick it up.
                            limitVersionId = limit.VersionId;
                        }

                        log.DebugFormat("Performace point 080 of {0}", req.GccId);
                        // An ended limit is any stored limit whose LimitUid is missing from the
                        // ESS list. Example: stored uids A, B and a null placeholder, no ESS EDL
                        // limits but some procedures. A, B and the placeholder are all candidates,
                        // and the VersionId test below then spares the placeholder.
                        var endedLimits = limitList.Where(x => !essEdlLimits.Exists(e => e.EssLimitUid == x.LimitUid)).ToList();
                        log.DebugFormat("Performace point 081 of {0}", req.GccId);
                        foreach (var x in endedLimits)
                        {
                            if (x.VersionId != limitVersionId)
                            {
                                req.AppendLog(string.Format("> EndSnapshot {0} {1} {2}", x.LimitVersionId, req.LastReason.Item1, EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2)));
                                edlLimitRep.EndSnapshot(x.LimitVersionId, (RequestReason.EValues)Enum.Parse(typeof(RequestReason.EValues), req.LastReason.Item1, true), EssFolders.GetChangeSource(mDb.dbESSRCB, req.LastReason.Item2));
                            }
                        }

                        // A GCC with neither ESS limits nor procedures gets the GCC-wide "no
                        // limits" entry; its stored limits were ended just above.
                        if (essEdlLimits.Count == 0 && essProcedures.Count == 0)
                        {
                            retval.Add(new CallSemaphores(req.GccId, null, string.Format("GCC {0} no limits", req.GccId)));
                        }

                        log.DebugFormat("Performace point 090 of {0}", req.GccId);
                        // Final save for whatever is still pending. SetProcessed runs only on this
                        // path; the catch block calls SetError instead.
                        edlDb.SaveChanges();
                        req.SetProcessed();

                        log.Info(req.DetailedLog);
                        log.DebugFormat("Performace point 091 of {0}", req.GccId);
                    }
                    catch (Exception ex)
                    {
                        // Any failure during the request lands here. Limits saved before the
                        // failure stay saved, and their semaphore entries are still returned to
                        // the caller.
                        log.Error(ex);
                        try
                        {
                            // The mail names the ServiceInstanceName app setting and goes to
                            // ErrorSendTo; a failure while mailing is caught separately, so
                            // SetError below still runs.
                            log.InfoFormat("Mail: Došlo k chybě {0} ve službě {1}, MailTo: {2}", ex.Message, ConfigurationManager.AppSettings.Get("ServiceInstanceName"), ConfigurationManager.AppSettings.Get("ErrorSendTo"));
                            NORSATIX.Isor.Common.Services.Mail.SendEmail(mDb.dbESSRCB, "Chyba EDL.Factory.WinService!", "Došlo k chybě " + ex.Message + " ve službě " + ConfigurationManager.AppSettings.Get("ServiceInstanceName") + " \n" + ex.ToString(), ConfigurationManager.AppSettings.Get("ErrorSendTo"), out Exception exm);
                        }
                        catch (Exception exmsg)
                        {
                            log.Error(exmsg);
                        }
                        // SetError receives only the message; the full exception text goes to the
                        // log and the mail.
                        req.SetError(ex.Message);
                        log.Info(req.DetailedLog);
                    }
                    log.DebugFormat("Performace point 099 of {0}", req.GccId);
                }
            }
            else
            {
                // Idle branch: cnt above 0 means requests were handled since the last idle pass.
                // SetFrozenSemaphores then runs once as the queue empties and cnt goes back to 0;
                // later idle passes skip it until another request is handled.
                if (cnt > 0)
                {
                    cnt = 0;
                    log.Info("SetFrozenSemaphores");
                    EssFolders.SetFrozenSemaphores(mDb.dbESSRCB);
                }
            }

            return retval;
        }

        /// <summary>
        /// Prevedení EDL ve stavu U z ana nebo draft do stavu re-para z ESSK 
        /// pokud se jedná o vytvoření nového limitu ED s první procedurou nebo je daný limit ED zamčený a uplynuly dané lhůty od některého z kalendářních datem:
        /// - posledního schválení procedury, cca před 4 měsíci v případě, že se na limitu ED neeviduje procedura třetí fáze
        /// - posledního zahájení procedury, cca před 8 měsíci v případě, že se na limitu ED **eviduje** procedura třetí fáze
        /// - konečné splatnosti čerpání EDL - odpodívající čerpání procedury se změní na neplatné.
        /// </summary>
        internal void ExecuteTimeTest(int monthsFromApprove, int monthsFromMaturity, int monthsFromCreate)
        {
            //zajistime jednou za den zaspelosti
            if (EDL.Factory.WinService.TimeTest.RunTimeTestToday(mDb.dbESSRCB))
            {
                // Each cutoff is today minus the given months, and a date before its cutoff counts
                // as aged. Example: monthsFromApprove 4 puts lastApproveLimit four months back, so
                // a LastApproveDate five months old passes and one three months old does not.
                // monthsFromCreate sets lastStartLimit.
                DateTime lastApproveLimit = DateTime.Today.AddMonths(-1 * monthsFromApprove);
                DateTime lastStartLimit = DateTime.Today.AddMonths(-1 * monthsFromCreate);
                DateTime maturityLimit = DateTime.Today.AddMonths(-1 * monthsFromMaturity);

                // The whole pass is logged as one Info line, written after the save.
                System.Text.StringBuilder timeTestLog = new System.Text.StringBuilder("ExecuteTimeTest");
                // A GCC is added once per deactivated version, so it can repeat; Distinct is
                // applied when the requests are set.
                System.Collections.Generic.List<long> gccToProcess = new System.Collections.Generic.List<long>();

                using (var edlDb = new EdlModel.EdlEntities(mDb.sEDL.ConnectionString))
                {
                    var edlLimitRep = new EdlLimitVersionRepository(edlDb);
                    // All stored limits of all GCCs are loaded. The state changes made to their
                    // drawdown versions below are written by the single SaveChanges at the end.
                    var limitList = edlLimitRep.GetAll().ToList();

                    timeTestLog.AppendFormat(" | lastApproveLimit {0}, lastStartLimit {1}, maturityLimit {2}", lastApproveLimit, lastStartLimit, maturityLimit);
                    timeTestLog.AppendFormat(" | Found {0} EDL limits in EDL", limitList.Count);

                    foreach (var limit in limitList)
                    {
                        timeTestLog.AppendFormat(" | EDL {0}", limit.LimitVersionId);

                        // Only relations with an ESS folder are tested, and within them only
                        // versions in state 1 with a LimitUid. Folder info is fetched once per
                        // relation and limit info once per version.
                        foreach (var vrel in limit.EdlLimitVDrawdownVRels.Where(d => d.EssFolderId != null))
                        {
                            var drawingVersions = vrel.DrawdownVersions.Where(i => i.DrawdownVersionStateId == 1 && i.LimitUid != null).ToList();
                            if (drawingVersions.Count > 0)
                            {
                                var essFolderTimeTestInfo = EssFolders.GetEssFolderTimeTestInfo(mDb.dbESSRCB, (long)vrel.EssFolderId);

                                timeTestLog.AppendFormat(" > Drawing folder {0} {1}, LastApproveDate:{2}, LastStartDate:{3}, limits:{4}", vrel.EssFolderId, essFolderTimeTestInfo.Inprocess ? "inprocess" : "approved", essFolderTimeTestInfo.LastApproveDate, essFolderTimeTestInfo.LastStartDate, drawingVersions.Count);

                                foreach (var drw in drawingVersions)
                                {
                                    var essLimitTimeTestInfo = EssFolders.GetEssLimitTimeTestInfo(mDb.dbESSRCB, (long)drw.LimitUid);

                                    timeTestLog.AppendFormat(" >> limit {0}, MaturityDate:{1}, ExistTask:{2}", drw.LimitUid, essLimitTimeTestInfo.MaturityDate, essLimitTimeTestInfo.ExistTask);

                                    //první fáze (odešlo první kolečko)
                                    if (essFolderTimeTestInfo.Inprocess)
                                    {
                                        // Folder in process and already approved: the version is
                                        // deactivated when that approval is older than
                                        // lastApproveLimit and either no task exists for the
                                        // limit, or a task exists and the limit's MaturityDate is
                                        // older than maturityLimit.
                                        if (essFolderTimeTestInfo.LastApproveDate != null)
                                        {
                                            if (essFolderTimeTestInfo.LastApproveDate < lastApproveLimit)
                                            {
                                                //druha fáze (neexistuje existující procedura se zadaným stavem a vytvořena více jak 4 měsíce)
                                                if (!essLimitTimeTestInfo.ExistTask)
                                                {
                                                    // State 2 is left out of every sum in
                                                    // RecountCalculator and is kept by
                                                    // AktualizeLimitDrawings unless the request
                                                    // refreshes this folder; the GCC is noted for the
                                                    // request set after the save.
                                                    drw.DrawdownVersionStateId = 2;
                                                    timeTestLog.AppendFormat(" -- deactivated by not exists task");
                                                    gccToProcess.Add(limit.GccId);
                                                }
                                                //treti faze (existuje existující procedura se zadaným stavem a vytvořena před více jak 8 měsíci a probíhá druhé kolečko)
                                                else if (essLimitTimeTestInfo.MaturityDate != null && essLimitTimeTestInfo.MaturityDate < maturityLimit)
                                                {
                                                    drw.DrawdownVersionStateId = 2;
                                                    timeTestLog.AppendFormat(" -- deactivated by maturity {0}", essLimitTimeTestInfo.MaturityDate);
                                                    gccToProcess.Add(limit.GccId);
                                                }
                                            }
                                        }
                                        else //prvni fáze nebo dosud nebylo schváleno druhé kolečko
                                        {
                                            // Folder in process but never approved: only the age
                                            // of LastStartDate against lastStartLimit decides.
                                            if (essFolderTimeTestInfo.LastStartDate < lastStartLimit)
                                            {
                                                //druha fáze a dále (neexistuje schválená procedura vytvořena více jak 4 měsíce)
                                                drw.DrawdownVersionStateId = 2;
                                                timeTestLog.AppendFormat(" -- deactivated by start procedure {0}", essFolderTimeTestInfo.LastStartDate);
                                                gccToProcess.Add(limit.GccId);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //druha fáze a dále, uplynulo více než 4 měsíce od LastApprove a neexistuje existující procedura v zadaném stavu nebo uplynulo více než 8 měsíc od Maturity a existuje existujici procedura v zadaném stavu (ukončené kolečko od probíhajícího případu)
                                        if (essFolderTimeTestInfo.LastApproveDate.Value < lastApproveLimit && !essLimitTimeTestInfo.ExistTask)
                                        {
                                            drw.DrawdownVersionStateId = 2;
                                            timeTestLog.AppendFormat(" -- deactivated by last approve {0}{1}", essFolderTimeTestInfo.LastApproveDate, essLimitTimeTestInfo.ExistTask ? "" : " and not exists task");
                                            gccToProcess.Add(limit.GccId);
                                        }
                                        else if (essLimitTimeTestInfo.MaturityDate != null && essLimitTimeTestInfo.MaturityDate < maturityLimit)
                                        {
                                            drw.DrawdownVersionStateId = 2;
                                            timeTestLog.AppendFormat(" -- deactivated by maturity {0}", essLimitTimeTestInfo.MaturityDate);
                                            gccToProcess.Add(limit.GccId);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // One save for every state change made in the pass, done before the GCCs are
                    // handed on.
                    edlDb.SaveChanges();
                }
                log.Info(timeTestLog);
                // SetRequest gets the distinct GCCs with reason TIMETEST, also when the list is
                // empty; the other arguments are passed as null.
                EdlDispatcher.SetRequest(mDb.dbESSRCB, gccToProcess.Distinct().ToList(), null, null, null, null, EdlRequestReason.TIMETEST, "TimeTest");
                // Runs inside the once-a-day guard, after the requests have been set.
                EssFolders.CheckFrozenSemaphoresDaily(mDb.dbESSRCB);
            }
        }

        /// <summary>
        /// Přepočet kalkulačky
        /// </summary>
        private void RecountCalculator(LimitVersion limit)
        {
            // Unless AmountManual is set, the approved amount follows ESS: NewEur/NewCzk once the
            // limit has an ApprovalDate, and ExistingEur/ExistingCzk before that. A manual amount
            // is kept. The ARL pair below works the same way, with EdlArlManual and ArlActual.
            limit.ActualApprovedEdlEur = limit.AmountManual == false ? (limit.ApprovalDate.HasValue ? limit.NewEur : limit.ExistingEur) : limit.ActualApprovedEdlEur;
            limit.ActualApprovedEdlCzk = limit.AmountManual == false ? (limit.ApprovalDate.HasValue ? limit.NewCzk : limit.ExistingCzk) : limit.ActualApprovedEdlCzk;

            limit.ActualApprovedEdlarlEur = limit.EdlArlManual == false ? limit.ArlActualEur : limit.ActualApprovedEdlarlEur;
            limit.ActualApprovedEdlarlCzk = limit.EdlArlManual == false ? limit.ArlActualCzk : limit.ActualApprovedEdlarlCzk;

            // Nulls become 0, so the differences below and the .Value reads of the approved
            // amounts in the Missing lines get a number.
            limit.ActualApprovedEdlEur = limit.ActualApprovedEdlEur==null? 0 : limit.ActualApprovedEdlEur;
            limit.ActualApprovedEdlCzk = limit.ActualApprovedEdlCzk == null ? 0 : limit.ActualApprovedEdlCzk;
            limit.ActualApprovedEdlarlEur = limit.ActualApprovedEdlarlEur == null ? 0 : limit.ActualApprovedEdlarlEur;
            limit.ActualApprovedEdlarlCzk = limit.ActualApprovedEdlarlCzk == null ? 0 : limit.ActualApprovedEdlarlCzk;

            //CZERPANI
            limit.DependLimitsSumEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.NewEur)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ExistingEur));
            // Drawdown sums skip versions in state 2. They take New amounts from relations with a
            // LimitApprovalDate and Existing amounts from the others. Example: an approved
            // relation with New 100 and New 50 (the 50 in state 2), plus an unapproved one with
            // Existing 30, gives 100 + 30 = 130. Empty collections sum to 0.
            limit.DependLimitsSumCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.NewCzk)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ExistingCzk));

            // Same split for the ARL share kept in the ...ArlForEdl fields that
            // AktualizeLimitDrawings fills.
            limit.DependLimitsEdlarlSumEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.NewArlForEdlEur)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ExistingArlForEdlEur));
            limit.DependLimitsEdlarlSumCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.NewArlForEdlCzk)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ExistingArlForEdlCzk));

            // Allocated sums also drop versions whose standpoint id is 2. They check
            // EdlStandpointNewId for approved relations and EdlStandpointExistingId for unapproved
            // ones.
            limit.AllocapprovedlimitLpamEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointNewId != 2).Sum(l => l.NewEur)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointExistingId != 2).Sum(l => l.ExistingEur));
            limit.AllocapprovedlimitLpamCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointNewId != 2).Sum(l => l.NewCzk)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointExistingId != 2).Sum(l => l.ExistingCzk));

            limit.AllocapprlimitLpamEdlarlEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointNewId != 2).Sum(l => l.NewArlForEdlEur)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointExistingId != 2).Sum(l => l.ExistingArlForEdlEur));
            limit.AllocapprlimitLpamEdlarlCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate != null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointNewId != 2).Sum(l => l.NewArlForEdlCzk)) + limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && l.EdlStandpointExistingId != 2).Sum(l => l.ExistingArlForEdlCzk));

            // Approved amount minus the current drawdown sum; it goes negative when the drawdowns
            // exceed the approved amount.
            limit.EdlDependLimitEur = limit.ActualApprovedEdlEur - limit.DependLimitsSumEur;
            limit.EdlDependLimitCzk = limit.ActualApprovedEdlCzk - limit.DependLimitsSumCzk;
            limit.EdlDependLimitEdlarlEur = limit.ActualApprovedEdlarlEur - limit.DependLimitsEdlarlSumEur;
            limit.EdlDependLimitEdlarlCzk = limit.ActualApprovedEdlarlCzk - limit.DependLimitsEdlarlSumCzk;

            // Change totals look only at unapproved relations. They sum ChangeEur/ChangeCzk
            // directly, and for ARL the New share minus the Existing share. Example: shares New 80
            // and Existing 50 give an ARL change of 30.
            limit.DependLimitChangeEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ChangeEur));
            limit.DependLimitChangeCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ChangeCzk));
            limit.DependLimitEdlarlChangeEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.NewArlForEdlEur)) - limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ExistingArlForEdlEur));
            limit.DependLimitEdlarlChangeCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.NewArlForEdlCzk)) - limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2).Sum(l => l.ExistingArlForEdlCzk));

            // The same change sums, limited to versions whose EdlStandpointNewId is 1 or 3.
            limit.ProposedLimitLpamEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && (l.EdlStandpointNewId == 1 || l.EdlStandpointNewId == 3)).Sum(l => l.ChangeEur));
            limit.ProposedLimitLpamCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && (l.EdlStandpointNewId == 1 || l.EdlStandpointNewId == 3)).Sum(l => l.ChangeCzk));
            limit.ProposedLimitLpamEdlarlEur = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && (l.EdlStandpointNewId == 1 || l.EdlStandpointNewId == 3)).Sum(l => l.NewArlForEdlEur)) - limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && (l.EdlStandpointNewId == 1 || l.EdlStandpointNewId == 3)).Sum(l => l.ExistingArlForEdlEur));
            limit.ProposedLimitLpamEdlarlCzk = limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && (l.EdlStandpointNewId == 1 || l.EdlStandpointNewId == 3)).Sum(l => l.NewArlForEdlCzk)) - limit.EdlLimitVDrawdownVRels.Where(r => r.LimitApprovalDate == null).Sum(r => r.DrawdownVersions.Where(l => l.DrawdownVersionStateId != 2 && (l.EdlStandpointNewId == 1 || l.EdlStandpointNewId == 3)).Sum(l => l.ExistingArlForEdlCzk));

            // New sum is the current drawdowns plus pending changes. Example: 130 + 20 = 150.
            limit.DependLimitNewSumEur = limit.DependLimitsSumEur + limit.DependLimitChangeEur;
            limit.DependLimitNewSumCzk = limit.DependLimitsSumCzk + limit.DependLimitChangeCzk;
            limit.DependLimitEdlarlNewsumEur = limit.DependLimitsEdlarlSumEur + limit.DependLimitEdlarlChangeEur;
            limit.DependLimitEdlarlNewsumCzk = limit.DependLimitsEdlarlSumCzk + limit.DependLimitEdlarlChangeCzk;

            // The shortfall is never positive: Math.Min(approved - new sum, 0). Example: approved
            // 100 and new sum 150 give -50; approved 200 gives 0. The caller tests
            // MissingEdlarlEur for NotEnoughLimits.
            limit.MissingEdlarlEur = Math.Min((limit.ActualApprovedEdlEur.Value - limit.DependLimitNewSumEur.Value), 0);
            limit.MissingEdlarlCzk = Math.Min((limit.ActualApprovedEdlCzk.Value - limit.DependLimitNewSumCzk.Value), 0);
            limit.MissingEdlarlEdlarlEur = Math.Min((limit.ActualApprovedEdlarlEur.Value - limit.DependLimitEdlarlNewsumEur.Value), 0);
            limit.MissingEdlarlEdlarlCzk = Math.Min((limit.ActualApprovedEdlarlCzk.Value - limit.DependLimitEdlarlNewsumCzk.Value), 0);
        }

        /// <summary>
        /// Aktualizace čerpání jednoho EDL
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="essProcedures"></param>
        /// <param name="essStandpoints"></param>
        private void AktualizeLimitDrawings(LimitVersion limit, System.Collections.Generic.List<EssProceduresInfo> essProcedures, System.Collections.Generic.List<EssStandpoint> essStandpoints, EdlRequest req)
        {
            // Divisor for the ARL share stored on each version: NewArlForEdl = NewArl /
            // PocetHledanychLimitu, so NewArlEur 300 gives NewArlForEdlEur 150.
            int PocetHledanychLimitu = 2;
            // The relations as they stood before this rebuild. New ones collect in a separate list
            // and replace the live collection only at the end.
            var originEdlLimitVDrawdownVRels = limit.EdlLimitVDrawdownVRels.ToList();
            var edlLimitVDrawdownVRels = new System.Collections.Generic.List<EdlLimitVDrawdownVRel>();
            // Every partner that appears in any procedure; a drawing partner in this set is marked
            // EconomicallyDependent.
            var distinctPartners = essProcedures.Select(e => e.IdPartner).Distinct().ToList();

            // One relation per distinct non-empty folder code, described by the first procedure
            // with that code; procedures without a folder code are handled by the two loops
            // further down.
            foreach (var folderCode in essProcedures.Where(e => !string.IsNullOrEmpty(e.EssFolderCode)).Select(e => e.EssFolderCode).Distinct())
            {
                req.AppendLog(string.Format(">>> Process drawing Folder {0}", folderCode));
                var drawing = essProcedures.Where(e => e.EssFolderCode == folderCode).First();
                var edlDrawing = new EdlLimitVDrawdownVRel
                {
                    DrawdownVersions = new System.Collections.Generic.List<DrawdownVersion>(),
                };

                // The newest standpoint request (by RequestCreatedAt) for the representative
                // procedure, or null when none matches.
                var edlProcedure = essStandpoints.Where(s => s.EssProcedureId == drawing.EssProcedureId).OrderByDescending(s=>s.RequestCreatedAt).FirstOrDefault();

                // With a GCC, the relation takes the GCC's fields and its three users; otherwise
                // it is tied to the single partner.
                if (drawing.Gcc != null)
                {
                    req.AppendLog(string.Format(">>>> Process drawing GCC {0}", drawing.Gcc.GccId));
                    edlDrawing.CcGccId = drawing.Gcc.GccId;
                    edlDrawing.CcGccName = drawing.Gcc.GccName;
                    edlDrawing.CcGccCode = drawing.Gcc.GccCode;
                    edlDrawing.Coconut = drawing.Gcc.GccCoconut;
                    edlDrawing.RatingGccArl = drawing.Gcc.GccRating;
                    edlDrawing.LpamId = drawing.Gcc.GccUserLpam.UserId.ToString();
                    edlDrawing.Lpam = drawing.Gcc.GccUserLpam.Name;
                    edlDrawing.LpamCza = drawing.Gcc.GccUserLpam.Cza;
                    edlDrawing.RiskManagerId = drawing.Gcc.GccUserRM.UserId.ToString();
                    edlDrawing.RiskManager = drawing.Gcc.GccUserRM.Name;
                    edlDrawing.RiskManagerCza = drawing.Gcc.GccUserRM.Cza;
                    edlDrawing.RiskAnalystId = drawing.Gcc.GccUserRA.UserId.ToString();
                    edlDrawing.RiskAnalyst = drawing.Gcc.GccUserRA.Name;
                    edlDrawing.RiskAnalystCza = drawing.Gcc.GccUserRA.Cza;
                }
                else
                {
                    req.AppendLog(string.Format(">>>> Process drawing single Partner {0}", drawing.IdPartner));
                    edlDrawing.PartnerId = drawing.IdPartner;
                    edlDrawing.CcGccName = drawing.PartnerName;
                    edlDrawing.Coconut = drawing.PartnerCoconut;
                }

                // Folder data and drawdown versions are filled only when the procedure has an
                // EssFolderId; EssProcedureStateCcId is 2 when it has an ApprovalDate, else 1.
                if (drawing.EssFolderId.HasValue)
                {
                    req.AppendLog(string.Format(">>>> Process drawing Folder {0} procedure {1}", drawing.EssFolderId.Value, drawing.EssProcedureId.Value));
                    edlDrawing.ArlCap = drawing.CreditPolicyEUR;
                    edlDrawing.ArlExistingRbigroup = drawing.RbiArlEUR;
                    edlDrawing.EssFolderId = drawing.EssFolderId;
                    edlDrawing.EssProcedureId = drawing.EssProcedureId;
                    edlDrawing.EssProcedureStateCcId = drawing.ApprovalDate.HasValue ? 2 : 1;
                    edlDrawing.ExistingRbigroupLimit = drawing.RbiLimitExistingEUR;
                    edlDrawing.InhiLomo = drawing.InhiLomo;
                    edlDrawing.LimitApprovalDate = drawing.ApprovalDate;
                    edlDrawing.NextReviewDate = drawing.NextReviewDate;

                    // One version per distinct EssLimitUid across all procedures of this folder,
                    // with each CZK amount converted from EUR at the current rate.
                    foreach (var essLimitInfo in GetDistinctLimits(essProcedures, folderCode))
                    {
                        var essLimit = new DrawdownVersion
                        {
                            Nwu             = essLimitInfo.Nwu,
                            LimitId         = essLimitInfo.EssLimitVersionId,
                            LimitUid        = essLimitInfo.EssLimitUid,
                            LimitName       = essLimitInfo.LimitName,
                            ProductName     = essLimitInfo.ProductName,
                            AvailabilityDate = essLimitInfo.AvailabilityDate,
                            ChangeEur       = essLimitInfo.LimitChangeEUR,
                            ChangeCzk       = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essLimitInfo.LimitChangeEUR, DateTime.Now),
                            ExistingEur     = essLimitInfo.LimitExistingEUR,
                            ExistingCzk     = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essLimitInfo.LimitExistingEUR, DateTime.Now),
                            NewEur          = essLimitInfo.LimitNewEUR,
                            NewCzk          = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essLimitInfo.LimitNewEUR, DateTime.Now),
                            NewArlEur       = essLimitInfo.ArlEUR,
                            NewArlCzk       = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essLimitInfo.ArlEUR, DateTime.Now),
                        };

                        essLimit.NewArlForEdlEur = essLimit.NewArlEur / PocetHledanychLimitu;
                        essLimit.NewArlForEdlCzk = essLimit.NewArlCzk / PocetHledanychLimitu;
                        essLimit.EdlPartners = new System.Collections.Generic.List<EdlPartner>();

                        foreach (var drawingPartner in essLimitInfo.DrawingPartners)
                        {
                            var edlPartner = new EdlPartner
                            {
                                Name = drawingPartner.PartnerName,
                                Rating = drawingPartner.Rating,
                                Coconut = drawingPartner.Coconut,
                                EconomicallyDependent = distinctPartners.Contains(drawingPartner.IdPartner)
                            };

                            // JoinDate comes from the first procedure of that partner. It is set
                            // only for dependent partners, whose ids came from essProcedures, so
                            // FirstOrDefault always finds one.
                            if (edlPartner.EconomicallyDependent)
                                edlPartner.JoinDate = essProcedures.Where(e => e.IdPartner == drawingPartner.IdPartner).FirstOrDefault().PartnerJoinTime;

                            essLimit.EdlPartners.Add(edlPartner);
                        }

                        edlDrawing.DrawdownVersions.Add(essLimit);

                        // The old version with the same LimitUid is looked up across all old
                        // relations, not only this folder's, so a limit that moved to another
                        // folder keeps its data.
                        var originDrawing = originEdlLimitVDrawdownVRels.Where(r => r.DrawdownVersions.Count(rl => rl.LimitUid == essLimit.LimitUid) > 0).FirstOrDefault();
                        if (originDrawing != null)
                        {
                            var originVersion = originDrawing.DrawdownVersions.Where(rl => rl.LimitUid == essLimit.LimitUid).FirstOrDefault();
                            if (originVersion != null)
                            {
                                // The version is set active (state 1) when the request asks to
                                // refresh this folder. Otherwise it keeps its old state, so a
                                // version set to 2 by the time test stays out of the sums.
                                essLimit.DrawdownVersionStateId = req.ActualizeFromFolder(drawing.EssFolderId.Value) ? 1 : originVersion.DrawdownVersionStateId;

                                //stejna procedura, stanoviska se prevezmou, jinak se nova stanou existujicimi
                                if (originDrawing.EssProcedureId == drawing.EssProcedureId)
                                {
                                    // Same procedure: both the existing and the new standpoint are
                                    // copied unchanged.
                                    essLimit.ExistingArlEur = originVersion.ExistingArlEur;
                                    essLimit.ExistingArlCzk = originVersion.ExistingArlCzk;
                                    essLimit.ExistingArlForEdlEur = originVersion.ExistingArlForEdlEur;
                                    essLimit.ExistingArlForEdlCzk = originVersion.ExistingArlForEdlCzk;
                                    essLimit.StandpointApproveDateExist = originVersion.StandpointApproveDateExist;
                                    essLimit.StandpointApproveNoteExist = originVersion.StandpointApproveNoteExist;
                                    essLimit.StandpointEditorIdExisting = originVersion.StandpointEditorIdExisting;
                                    essLimit.EdlStandpointExistingId = originVersion.EdlStandpointExistingId;
                                    essLimit.StandpointReplyDateExisting = originVersion.StandpointReplyDateExisting;
                                    essLimit.StandpointReplierExistId = originVersion.StandpointReplierExistId;
                                    essLimit.StandpointApproveDateNew = originVersion.StandpointApproveDateNew;
                                    essLimit.StandpointApproveNoteNew = originVersion.StandpointApproveNoteNew;
                                    essLimit.StandpointEditorIdNew = originVersion.StandpointEditorIdNew;
                                    essLimit.EdlStandpointNewId = originVersion.EdlStandpointNewId;
                                    essLimit.StandpointReplyDateNew = originVersion.StandpointReplyDateNew;
                                    essLimit.StandpointReplierNewId = originVersion.StandpointReplierNewId;
                                }
                                else
                                {
                                    // Different procedure: the old New ARL and New standpoint
                                    // become the Existing ones, and the New standpoint fields stay
                                    // empty until the standpoint step below fills them.
                                    essLimit.ExistingArlEur = originVersion.NewArlEur;
                                    essLimit.ExistingArlCzk = originVersion.NewArlCzk;
                                    essLimit.ExistingArlForEdlEur = originVersion.NewArlForEdlEur;
                                    essLimit.ExistingArlForEdlCzk = originVersion.NewArlForEdlCzk;
                                    essLimit.StandpointApproveDateExist = originVersion.StandpointApproveDateNew;
                                    essLimit.StandpointApproveNoteExist = originVersion.StandpointApproveNoteNew;
                                    essLimit.StandpointEditorIdExisting = originVersion.StandpointEditorIdNew;
                                    essLimit.EdlStandpointExistingId = originVersion.EdlStandpointNewId;
                                    essLimit.StandpointReplyDateExisting = originVersion.StandpointReplyDateNew;
                                    essLimit.StandpointReplierExistId = originVersion.StandpointReplierNewId;
                                }
                            }
                        }

                        // When the stored New standpoint was requested at the same
                        // RequestCreatedAt, only the reply is refreshed and EdlStandpointNewId is
                        // kept. A different request time starts a new round, so EdlStandpointNewId
                        // is reset to null.
                        if (edlProcedure != null)
                        {
                            //mame schvaleno a odesilame nove
                            if (essLimit.StandpointApproveDateNew == edlProcedure.RequestCreatedAt)
                            {
                                essLimit.StandpointReplierNewId = edlProcedure.IdUserRespondent;
                                essLimit.StandpointReplyDateNew = edlProcedure.ResponsedAt;
                                essLimit.StandpointApproveNoteNew = edlProcedure.ResponseText;
                            }
                            else
                            {
                                essLimit.StandpointApproveDateNew = edlProcedure.RequestCreatedAt;
                                essLimit.StandpointReplierNewId = edlProcedure.IdUserRespondent;
                                essLimit.EdlStandpointNewId = null;
                                essLimit.StandpointReplyDateNew = edlProcedure.ResponsedAt;
                                essLimit.StandpointApproveNoteNew = edlProcedure.ResponseText;
                            }
                        }
                    }
                }

                edlLimitVDrawdownVRels.Add(edlDrawing);
            }


            // Each GCC with procedures that have no folder code gets a relation with GCC fields
            // only and no drawdown versions; a GCC that also has a folder relation gets this one
            // as well.
            foreach(var idGcc in essProcedures.Where(e => string.IsNullOrEmpty(e.EssFolderCode) && e.Gcc != null).Select(e => e.Gcc.GccId).Distinct())
            {
                var drawing = essProcedures.Where(e => string.IsNullOrEmpty(e.EssFolderCode) && e.Gcc != null && e.Gcc.GccId == idGcc).First();
                var edlDrawing = new EdlLimitVDrawdownVRel
                {
                    DrawdownVersions = new System.Collections.Generic.List<DrawdownVersion>(),
                };

                if (drawing.Gcc != null)
                {
                    req.AppendLog(string.Format(">>> WO Process drawing GCC {0}", drawing.Gcc.GccId));
                    edlDrawing.CcGccId = drawing.Gcc.GccId;
                    edlDrawing.CcGccName = drawing.Gcc.GccName;
                    edlDrawing.CcGccCode = drawing.Gcc.GccCode;
                    edlDrawing.Coconut = drawing.Gcc.GccCoconut;
                    edlDrawing.RatingGccArl = drawing.Gcc.GccRating;
                    edlDrawing.LpamId = drawing.Gcc.GccUserLpam.UserId.ToString();
                    edlDrawing.Lpam = drawing.Gcc.GccUserLpam.Name;
                    edlDrawing.LpamCza = drawing.Gcc.GccUserLpam.Cza;
                    edlDrawing.RiskManagerId = drawing.Gcc.GccUserRM.UserId.ToString();
                    edlDrawing.RiskManager = drawing.Gcc.GccUserRM.Name;
                    edlDrawing.RiskManagerCza = drawing.Gcc.GccUserRM.Cza;
                    edlDrawing.RiskAnalystId = drawing.Gcc.GccUserRA.UserId.ToString();
                    edlDrawing.RiskAnalyst = drawing.Gcc.GccUserRA.Name;
                    edlDrawing.RiskAnalystCza = drawing.Gcc.GccUserRA.Cza;
                }

                edlLimitVDrawdownVRels.Add(edlDrawing);
            }

            // Partners with neither a GCC nor a folder code get a bare relation holding only
            // partner id, name and coconut.
            foreach (var idPartner in essProcedures.Where(e => string.IsNullOrEmpty(e.EssFolderCode) && e.Gcc == null).Select(e => e.IdPartner).Distinct())
            {
                var drawing = essProcedures.Where(e => string.IsNullOrEmpty(e.EssFolderCode) && e.Gcc == null && e.IdPartner == idPartner).First();
                var edlDrawing = new EdlLimitVDrawdownVRel
                {
                    DrawdownVersions = new System.Collections.Generic.List<DrawdownVersion>(),
                };

                req.AppendLog(string.Format(">>> WO Process drawing single Partner {0}", drawing.IdPartner));
                edlDrawing.PartnerId = drawing.IdPartner;
                edlDrawing.CcGccName = drawing.PartnerName;
                edlDrawing.Coconut = drawing.PartnerCoconut;

                edlLimitVDrawdownVRels.Add(edlDrawing);
            }

            //je potreba ulozit az na konec, pokud selze aktualizace jednoho ESS limitu, muze se ulozit spatne
            limit.EdlLimitVDrawdownVRels.Clear();
            // The cleared collection receives only the rebuilt relations, so relations and
            // versions from before this call are no longer attached to the limit.
            edlLimitVDrawdownVRels.ForEach(i => limit.EdlLimitVDrawdownVRels.Add(i));
        }

        /// <summary>
        /// Vraci limity unikatni podle EssLimitUid pro danou složku
        /// </summary>
        /// <param name="essProcedures"></param>
        /// <param name="folderCode"></param>
        /// <returns></returns>
        private System.Collections.Generic.List<EssLimitInfo> GetDistinctLimits(System.Collections.Generic.List<EssProceduresInfo> essProcedures, string folderCode)
        {
            // The first occurrence wins, in essProcedures order. Example: procedures with limits
            // A, B and B, C give A and B from the first and C from the second; a folder code with
            // no procedures gives an empty list.
            var distincts = new System.Collections.Generic.List<EssLimitInfo>();
            foreach (var p in essProcedures.Where(e => e.EssFolderCode == folderCode))
            {
                foreach (var l in p.Limits)
                {
                    if (!distincts.Exists(li => li.EssLimitUid == l.EssLimitUid))
                    {
                        distincts.Add(l);
                    }
                }
            }
            return distincts;
        }

        /// <summary>
        /// EDL-1133
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="gccInfo"></param>
        private void AktualizeLimitGccInfo(LimitVersion limit, EsskGccInfo gccInfo)
        {
            // Copies GCC code, name, coconut and rating. For each of the three users, a missing
            // user (Exist false) sets the id to null and the name and Cza to empty strings, so a
            // user gone from the GCC data is cleared here too.
            limit.GccCode = gccInfo.GccCode;
            limit.GccName = gccInfo.GccName;
            limit.Coconut = gccInfo.GccCoconut;
            limit.RatingGccActual = gccInfo.GccRating;
            limit.LpamId = gccInfo.GccUserLpam.Exist ? gccInfo.GccUserLpam.UserId : (long?)null;
            limit.Lpam = gccInfo.GccUserLpam.Exist ? gccInfo.GccUserLpam.Name : string.Empty;
            limit.LpamCza = gccInfo.GccUserLpam.Exist ? gccInfo.GccUserLpam.Cza : string.Empty;
            limit.RiskManagerId = gccInfo.GccUserRM.Exist ? gccInfo.GccUserRM.UserId : (long?)null;
            limit.RiskManager = gccInfo.GccUserRM.Exist ? gccInfo.GccUserRM.Name : string.Empty;
            limit.RiskManagerCza = gccInfo.GccUserRM.Exist ? gccInfo.GccUserRM.Cza : string.Empty;
            limit.RiskAnalystId = gccInfo.GccUserRA.Exist ? gccInfo.GccUserRA.UserId : (long?)null;
            limit.RiskAnalyst = gccInfo.GccUserRA.Exist ? gccInfo.GccUserRA.Name : string.Empty;
            limit.RiskAnalystCza = gccInfo.GccUserRA.Exist ? gccInfo.GccUserRA.Cza : string.Empty;            
        }

        /// <summary>
        /// Amounts are always overwritten from ESS, while availability date and ARL honour their
        /// manual flags; every CZK value is converted from EUR at the current rate.
        /// </summary>
        private void AktualizeLimitEssInfo(LimitVersion limit, EssEdlLimitInfo essEdl, bool isNew, bool actualizeEdlManualValues)
        {
            limit.EssProcedureId = essEdl.EssProcedureId;
            // EssProcedureStateEdId is 2 when the ESS limit has an ApprovalDate, else 1.
            limit.EssProcedureStateEdId = essEdl.ApprovalDate.HasValue ? 2 : 1;


            limit.LimitName = essEdl.LimitName;
            limit.LimitId = essEdl.EssLimitVersionId;

            // The flag is cleared first so the next line already sees it: with
            // actualizeEdlManualValues and an approved ESS limit, the ESS date replaces a manual
            // one.
            limit.AvailabilityDateManual = (actualizeEdlManualValues && essEdl.ApprovalDate.HasValue) ? false : limit.AvailabilityDateManual;
            // The stored date is kept when the limit is not new and is manual, or when ESS has no
            // approval yet; otherwise ESS wins. Example: existing manual limit, approved in ESS,
            // no refresh: the date is kept. With refresh, the flag was cleared above and the ESS
            // date is taken.
            limit.AvailabilityDate = !isNew && limit.AvailabilityDateManual || !essEdl.ApprovalDate.HasValue ? limit.AvailabilityDate : essEdl.AvailabilityDate;

            limit.ExistingEur = essEdl.EdlLimitExistingEUR;
            limit.ExistingCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.EdlLimitExistingEUR, DateTime.Now);
            limit.ChangeEur = essEdl.EdlLimitChangeEUR;
            limit.ChangeCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.EdlLimitChangeEUR, DateTime.Now);

            // The refresh flag clears AmountManual even without an approval, unlike the other two
            // flags; RecountCalculator keeps a manual approved amount for as long as the flag
            // stays set.
            limit.AmountManual = actualizeEdlManualValues ? false : limit.AmountManual;
            limit.NewEur = essEdl.EdlLimitNewEUR;
            limit.NewCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.EdlLimitNewEUR, DateTime.Now);

            limit.EdlArlManual = (actualizeEdlManualValues && essEdl.ApprovalDate.HasValue) ? false : limit.EdlArlManual;
            // ARL follows the same rule as the availability date, using EdlArlManual.
            limit.ArlActualEur = !isNew && limit.EdlArlManual || !essEdl.ApprovalDate.HasValue ? limit.ArlActualEur : essEdl.EdlArlEUR;
            limit.ArlActualCzk = !isNew && limit.EdlArlManual || !essEdl.ApprovalDate.HasValue ? limit.ArlActualCzk : NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.EdlArlEUR, DateTime.Now);

            limit.EdlRestrictionsConditions = essEdl.Restrictions;

            // ApprovalDate is written after the manual tests, which read the ESS approval, not the
            // stored one; RecountCalculator then uses it to choose New over Existing amounts.
            limit.ApprovalDate = essEdl.ApprovalDate;
            limit.RatingArl = essEdl.RatingARL;
            limit.InhiLomo = essEdl.InhiLomo;
            limit.NextReviewDate = essEdl.NextReviewDate;
            limit.RbigroupLimitExistingEur = essEdl.RbiLimitExistingEUR;
            limit.RbigroupLimitExistingCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.RbiLimitExistingEUR, DateTime.Now);
            limit.RbigroupLimitChangeEur = essEdl.RbiLimitChangeEUR;
            limit.RbigroupLimitChangeCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.RbiLimitChangeEUR, DateTime.Now);
            limit.RbigroupLimitNewEur = essEdl.RbiLimitNewEUR;
            limit.RbigroupLimitNewCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.RbiLimitNewEUR, DateTime.Now);
            limit.CreditpolicyArlCapEur = essEdl.CreditPolicyEUR;
            limit.CreditpolicyArlCapCzk = NORSATIX.Isor.Common.Lists.CurrencyRate.GetEURInCZK(mDb.dbESSRCB, essEdl.CreditPolicyEUR, DateTime.Now);
        }
    }
}
