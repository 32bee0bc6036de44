/*
 * Entity classes for the EDL model, mapped through the EF Core context EdlEntities. A LimitVersion
 * owns a tree of drawings (EdlLimitVDrawdownVRel), each drawing owns DrawdownVersion rows, and
 * each of those owns EdlPartner rows; every child points to its parent through a foreign key named
 * after the parent's key. The LimitVersion also keeps a log of LimitVersionChangeState rows.
 * DispatchingQueue holds the queued requests that drive the updates. RequestReason.EValues and
 * AuditState.EValues give the numbers that these rows store as plain ints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace EdlModel
{
    /// <summary>A version of an EDL limit of a GCC: the current one (SnapshotDate null) or a snapshot of it; VersionId names the EDL across its snapshots.</summary>
    public class LimitVersion
    {
        /// <summary>
        /// The repository's Copy sets this key to 0 before it adds a snapshot, so the database
        /// gives the snapshot a new key.
        /// </summary>
        public long LimitVersionId { get; set; }
        /// <summary>
        /// Copy keeps this value, so in the tests the snapshot and the current row share version_id
        /// while their limit_version_id values differ.
        /// </summary>
        public long? VersionId { get; set; }
        public int VersionNumber { get; set; }
        public long GccId { get; set; }
        public string GccCode { get; set; }
        public string GccName { get; set; }
        public string Coconut { get; set; }
        public string RatingGccActual { get; set; }
        public string RatingArl { get; set; }
        public long? LpamId { get; set; }
        public string Lpam { get; set; }
        public string LpamCza { get; set; }
        public long? RiskManagerId { get; set; }
        public string RiskManager { get; set; }
        public string RiskManagerCza { get; set; }
        public long? RiskAnalystId { get; set; }
        public string RiskAnalyst { get; set; }
        public string RiskAnalystCza { get; set; }

        /// <summary>
        /// Null for a fictional limit. The tests show that such a row is named "Fiktivní EDL
        /// limit", and the next ESS limit takes it over while keeping its LimitVersionId.
        /// </summary>
        public long? LimitUid { get; set; }
        public long? LimitId { get; set; }
        public string LimitName { get; set; }
        public long? EssFolderId { get; set; }
        public string FolderCode { get; set; }
        public long? EssProcedureId { get; set; }
        public int? EssProcedureStateEdId { get; set; }
        public DateTime? ApprovalDate { get; set; }
        public DateTime? NextReviewDate { get; set; }
        public DateTime? AvailabilityDate { get; set; }
        public bool AvailabilityDateManual { get; set; }
        public string InhiLomo { get; set; }
        public string EdlRestrictionsConditions { get; set; }
        /// <summary>
        /// Stored as a plain int, so it is not held to the three AuditState values; the tests
        /// expect 4 once the empty queue freezes the EDL.
        /// </summary>
        public int AuditStateId { get; set; }

        /// <summary>
        /// Amounts come in EUR/CZK pairs. In the tests a new amount of 1500 EUR is stored with
        /// 37500 CZK.
        /// </summary>
        public decimal? ExistingEur { get; set; }
        public decimal? ExistingCzk { get; set; }
        public decimal? ChangeEur { get; set; }
        public decimal? ChangeCzk { get; set; }
        public decimal? NewEur { get; set; }
        public decimal? NewCzk { get; set; }
        public bool AmountManual { get; set; }
        public decimal? ArlActualEur { get; set; }
        public decimal? ArlActualCzk { get; set; }
        public bool EdlArlManual { get; set; }
        public decimal? RbigroupLimitExistingEur { get; set; }
        public decimal? RbigroupLimitExistingCzk { get; set; }
        public decimal? RbigroupLimitChangeEur { get; set; }
        public decimal? RbigroupLimitChangeCzk { get; set; }
        public decimal? RbigroupLimitNewEur { get; set; }
        public decimal? RbigroupLimitNewCzk { get; set; }
        public decimal? CreditpolicyArlCapEur { get; set; }
        public decimal? CreditpolicyArlCapCzk { get; set; }

        /// <summary>
        /// These calculator values stay null until a request with a recount reason is processed. In
        /// the tests, ActualizePartnerInfo leaves actual_approved_edl_eur null and ESS_LIMIT_U
        /// fills it with 1500. DependLimitNewSumEur is 700 there, the 300 + 400 of the two
        /// drawings.
        /// </summary>
        public decimal? ActualApprovedEdlEur { get; set; }
        public decimal? ActualApprovedEdlCzk { get; set; }
        public decimal? ActualApprovedEdlarlEur { get; set; }
        public decimal? ActualApprovedEdlarlCzk { get; set; }
        public decimal? DependLimitsSumEur { get; set; }
        public decimal? DependLimitsSumCzk { get; set; }
        public decimal? DependLimitsEdlarlSumEur { get; set; }
        public decimal? DependLimitsEdlarlSumCzk { get; set; }
        public decimal? AllocapprovedlimitLpamEur { get; set; }
        public decimal? AllocapprovedlimitLpamCzk { get; set; }
        public decimal? AllocapprlimitLpamEdlarlEur { get; set; }
        public decimal? AllocapprlimitLpamEdlarlCzk { get; set; }
        public decimal? EdlDependLimitEur { get; set; }
        public decimal? EdlDependLimitCzk { get; set; }
        public decimal? EdlDependLimitEdlarlEur { get; set; }
        public decimal? EdlDependLimitEdlarlCzk { get; set; }
        public decimal? DependLimitChangeEur { get; set; }
        public decimal? DependLimitChangeCzk { get; set; }
        public decimal? DependLimitEdlarlChangeEur { get; set; }
        public decimal? DependLimitEdlarlChangeCzk { get; set; }
        public decimal? ProposedLimitLpamEur { get; set; }
        public decimal? ProposedLimitLpamCzk { get; set; }
        public decimal? ProposedLimitLpamEdlarlEur { get; set; }
        public decimal? ProposedLimitLpamEdlarlCzk { get; set; }
        public decimal? DependLimitNewSumEur { get; set; }
        public decimal? DependLimitNewSumCzk { get; set; }
        public decimal? DependLimitEdlarlNewsumEur { get; set; }
        public decimal? DependLimitEdlarlNewsumCzk { get; set; }
        public decimal? MissingEdlarlEur { get; set; }
        public decimal? MissingEdlarlCzk { get; set; }
        public decimal? MissingEdlarlEdlarlEur { get; set; }
        public decimal? MissingEdlarlEdlarlCzk { get; set; }

        public DateTime? SnapshotDate { get; set; }
        /// <summary>
        /// Holds (int)RequestReason.EValues, set by the repository's SetSnapshot together with
        /// SnapshotDate (DateTime.Now) and SnapshotSource. The tests see 27 (RecountEdl), 6
        /// (ESS_DEL) and 21 (SUBJECT).
        /// </summary>
        public int? SnapshotReasonId { get; set; }
        public string SnapshotSource { get; set; }

        /// <summary>
        /// This collection has no initializer, unlike LimitVersionChangeStates, so on a
        /// LimitVersion built with new it is null until it is loaded or assigned. CreateSnapshot
        /// assigns a fresh list.
        /// </summary>
        public ICollection<EdlLimitVDrawdownVRel> EdlLimitVDrawdownVRels { get; set; }
        /// <summary>
        /// Initialized so that AddLimitVersionState can call Add on a LimitVersion built with new.
        /// </summary>
        public ICollection<LimitVersionChangeState> LimitVersionChangeStates { get; set; } = new List<LimitVersionChangeState>();

        /// <summary>
        /// Adds the state both to the navigation and to the context set, so EF tracks it and fills
        /// LimitVersionId from the parent. Nothing is saved here, so the caller must call
        /// SaveChanges. In the tests a recount request writes two rows (change types 1 and 2),
        /// while ActualizePartnerInfo writes only type 1.
        /// </summary>
        public void AddLimitVersionState(EdlEntities ctx, LimitVersionChangeState state)
        {
            LimitVersionChangeStates.Add(state);
            ctx.LimitVersionChangeStates.Add(state);
        }
    }

    /// <summary>A change of a limit version: ChangeTypeId 1 actualized, 2 recounted.</summary>
    public class LimitVersionChangeState
    {
        public long LimitVersionChangeStateId { get; set; }
        public long LimitVersionId { get; set; }
        /// <summary>
        /// In the tests a plain actualization writes 1 only, and a recount reason writes 1 followed
        /// by 2.
        /// </summary>
        public int ChangeTypeId { get; set; }
        public DateTime ChangeDate { get; set; }
        /// <summary>
        /// The numeric RequestReason.EValues, e.g. 43 for ActualizePartnerInfo and 10 for
        /// ESS_LIMIT_U, whereas DispatchingQueue keeps the reason as text.
        /// </summary>
        public int RequestReasonId { get; set; }
        public string ChangeSource { get; set; }
    }

    /// <summary>A drawing of an EDL limit: a GCC or a single partner, with its ESS folder and procedure.</summary>
    public class EdlLimitVDrawdownVRel
    {
        public long EdlLimitVDrawdownVRelId { get; set; }
        /// <summary>
        /// Copy keeps this foreign key pointing at the old parent. Adding the copy to the
        /// snapshot's collection is what moves it to the snapshot, and in the tests both versions
        /// then have two drawings.
        /// </summary>
        public long LimitVersionId { get; set; }
        public long? CcGccId { get; set; }
        public string CcGccName { get; set; }
        public string CcGccCode { get; set; }
        public long? PartnerId { get; set; }
        public string Coconut { get; set; }
        public string RatingGccArl { get; set; }
        /// <summary>
        /// These ids are strings here, while LimitVersion holds the same kinds of ids as long?, so
        /// moving a value between the two needs a conversion.
        /// </summary>
        public string LpamId { get; set; }
        public string Lpam { get; set; }
        public string LpamCza { get; set; }
        public string RiskManagerId { get; set; }
        public string RiskManager { get; set; }
        public string RiskManagerCza { get; set; }
        public string RiskAnalystId { get; set; }
        public string RiskAnalyst { get; set; }
        public string RiskAnalystCza { get; set; }
        public long? EssFolderId { get; set; }
        public long? EssProcedureId { get; set; }
        public int? EssProcedureStateCcId { get; set; }
        public decimal? ArlCap { get; set; }
        public decimal? ArlExistingRbigroup { get; set; }
        public decimal? ExistingRbigroupLimit { get; set; }
        public string InhiLomo { get; set; }
        public DateTime? LimitApprovalDate { get; set; }
        public DateTime? NextReviewDate { get; set; }

        public ICollection<DrawdownVersion> DrawdownVersions { get; set; }
    }

    /// <summary>A drawing limit of ESS in a drawing: DrawdownVersionStateId 1 active, 2 deactivated.</summary>
    public class DrawdownVersion
    {
        public long DrawdownVersionId { get; set; }
        public long EdlLimitVDrawdownVRelId { get; set; }
        public int DrawdownVersionStateId { get; set; }
        public string Nwu { get; set; }
        public long? LimitId { get; set; }
        public long? LimitUid { get; set; }
        public string LimitName { get; set; }
        public string ProductName { get; set; }
        public DateTime? AvailabilityDate { get; set; }
        public decimal? ChangeEur { get; set; }
        public decimal? ChangeCzk { get; set; }
        public decimal? ExistingEur { get; set; }
        public decimal? ExistingCzk { get; set; }
        public decimal? NewEur { get; set; }
        public decimal? NewCzk { get; set; }
        public decimal? NewArlEur { get; set; }
        public decimal? NewArlCzk { get; set; }
        public decimal? NewArlForEdlEur { get; set; }
        public decimal? NewArlForEdlCzk { get; set; }
        public decimal? ExistingArlEur { get; set; }
        public decimal? ExistingArlCzk { get; set; }
        public decimal? ExistingArlForEdlEur { get; set; }
        public decimal? ExistingArlForEdlCzk { get; set; }
        /// <summary>
        /// The standpoint fields come in two parallel sets, one for the existing amount
        /// (…Exist/…Existing) and one for the new amount (…New). Each set has an approve date and
        /// note, an editor, a standpoint id, a reply date and a replier.
        /// </summary>
        public DateTime? StandpointApproveDateExist { get; set; }
        public string StandpointApproveNoteExist { get; set; }
        public long? StandpointEditorIdExisting { get; set; }
        public int? EdlStandpointExistingId { get; set; }
        public DateTime? StandpointReplyDateExisting { get; set; }
        public long? StandpointReplierExistId { get; set; }
        public DateTime? StandpointApproveDateNew { get; set; }
        public string StandpointApproveNoteNew { get; set; }
        public long? StandpointEditorIdNew { get; set; }
        public int? EdlStandpointNewId { get; set; }
        public DateTime? StandpointReplyDateNew { get; set; }
        public long? StandpointReplierNewId { get; set; }

        public ICollection<EdlPartner> EdlPartners { get; set; }
    }

    /// <summary>A partner drawing a limit.</summary>
    public class EdlPartner
    {
        public long EdlPartnerId { get; set; }
        public long DrawdownVersionId { get; set; }
        public string Name { get; set; }
        public string Rating { get; set; }
        public string Coconut { get; set; }
        /// <summary>
        /// The tests list a drawing's partners through this flag and join only those partners that
        /// are economically dependent.
        /// </summary>
        public bool EconomicallyDependent { get; set; }
        public DateTime? JoinDate { get; set; }
    }

    /// <summary>A request of the EDL queue (RequestStateId: EdlRequest.REQUEST_STATE_*).</summary>
    public class DispatchingQueue
    {
        /// <summary>
        /// Needed because IdQueue matches neither of the EF key conventions, Id or
        /// DispatchingQueueId.
        /// </summary>
        [Key]
        public long IdQueue { get; set; }
        public long GccId { get; set; }
        /// <summary>
        /// Held as the name of a RequestReason.EValues member, e.g. "ESS_APPROVE", as the tests
        /// insert it.
        /// </summary>
        public string RequestReason { get; set; }
        public string RequestType { get; set; }
        public DateTime RequestDate { get; set; }
        public string ChangeSource { get; set; }
        public long? EssFolderId { get; set; }
        public long? EssProcedureId { get; set; }
        public long? EssLimitUid { get; set; }
        /// <summary>
        /// 1 means new and 2 means in process (EdlDispatchingQueue). In the tests a failed request
        /// ends with 3 and an ErrorMsg, and a processed request ends with 4.
        /// </summary>
        public int RequestStateId { get; set; }
        public DateTime? LastCountDate { get; set; }
        public int? CountCnt { get; set; }
        public string ErrorMsg { get; set; }
    }

    /// <summary>
    /// The enum numbers are stored in SnapshotReasonId and RequestReasonId, so renumbering a member
    /// would change the meaning of rows already stored.
    /// </summary>
    public class RequestReason
    {
        /// <summary>The reasons of the queue, as EdlDispatcher and EDL store them.</summary>
        public enum EValues
        {
            CREDIT_POLICY = 1, EDL_L = 2, EDL_U = 3, ESS_APPROVE = 4, ESS_ARL_U = 5, ESS_DEL = 6, ESS_LIMIT_CD = 7, ESS_LIMIT_DRAW = 8,
            ESS_LIMIT_MOVE = 9, ESS_LIMIT_U = 10, ESS_NEXT = 11, ESS_PARTNER_U = 12, ESS_START = 13, ESSK_DEL = 14, ESSK_ED = 15,
            ESSK_NAME = 16, ESSK_U = 17, FUSION = 18, REQ_REQ = 19, REQ_RESP = 20, SUBJECT = 21, TIMETEST = 22, INITIAL = 23,
            REQ_RESPONDENT_U = 24,
            ActualizeFolder = 25, CloseEdl = 26, RecountEdl = 27, EdlWait = 28, ReonOff = 29, AddEditCondition = 30,
            Export2FinalizationToA7Error = 31, AddEditSource = 32, RequestCounted = 33, SnapshotNext = 34, SchValue = 35,
            CloseCcCase = 36, RecountCcCase = 37, SaveCcCase = 38, HistoryChange = 39, CancelCcCase = 40, StornoAccepted = 41,
            TestSnapshotNext = 42, ActualizePartnerInfo = 43, AdEnd = 44, SchUpdate = 45, ActualizeGccAttr = 46,
            ActualizeSubjectAttr = 47, CreateAction = 48
        }
    }

    public class AuditState
    {
        /// <summary>The audit states of EDL_APU.AUDIT_STATE, from the best to the worst.</summary>
        public enum EValues
        {
            /// <summary>
            /// In the tests a missing limit amount gives NotEnoughLimits (3), and an ESS
            /// availability date that has passed gives OutOfDate (2).
            /// </summary>
            Ok = 1, OutOfDate = 2, NotEnoughLimits = 3
        }
    }
}
