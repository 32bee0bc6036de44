/*
 * Data holders for one procedure's view. EssProceduresInfo carries the partner, its group in
 * EsskGccInfo and a list of EssLimitInfo, and each limit carries its own list of
 * EssDrawingPartner. Folder and procedure ids and the RBI amounts are nullable here, unlike their
 * counterparts in EssEdlLimitInfo.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using cz.belletix.db;


using NORSATIX.Isor.Common.Services;
using NORSATIX.Isor.Common.Lists;

namespace EDL.Factory.WinService
{
    public class EsskGccInfo
    {
        public long GccId;
        public bool Exist;
        public string GccCode;
        public string GccName;
        public string GccCoconut;
        /// <summary>
        /// Each of the three roles is a UserInfo with its own Exist flag, separate from the group's
        /// Exist.
        /// </summary>
        public UserInfo GccUserLpam;
        public UserInfo GccUserRA;
        public UserInfo GccUserRM;
        public string GccRatingModel;
        public string GccRating; //Rating STP logu
    }

    public class EssLimitInfo
    {
        public string Nwu;
        public long EssLimitUid;
        public string LimitName;
        public string ProductName;
        public long EssLimitVersionId;
        public DateTime? AvailabilityDate;
        public decimal LimitExistingEUR;
        public decimal LimitChangeEUR;
        public decimal LimitNewEUR;
        public decimal ArlEUR;
        public List<EssDrawingPartner> DrawingPartners;
    }

    public class EssProceduresInfo
    {
        public long IdPartner;
        public string PartnerName;
        public string PartnerCoconut;
        public DateTime PartnerJoinTime;
        public EsskGccInfo Gcc;
        public long? EssFolderId;
        public string EssFolderCode;
        public long? EssProcedureId;
        public long? EssPrevProcedureId;
        public decimal? RbiLimitExistingEUR;
        public decimal? RbiLimitChangeEUR;
        public decimal? RbiLimitNewEUR;
        public decimal? CreditPolicyEUR;
        public decimal? RbiArlEUR;
        public string InhiLomo;
        public DateTime? ApprovalDate;
        public DateTime? NextReviewDate;
        public DateTime? StartDate;
        /// <summary>
        /// Null until assigned, because neither this class nor EssLimitInfo creates its list; code
        /// that reads Limits or DrawingPartners must allow for that.
        /// </summary>
        public List<EssLimitInfo> Limits;
    }
}
