/*
 * Plain data holders with public fields for limits, drawing partners, users, time-test state and
 * standpoint requests. Only UserInfo has behaviour: its constructor turns raw database values into
 * a user record with an existence flag. EssDrawingPartner refers to three UserInfo values.
 */
using System;

namespace EDL.Factory.WinService
{
    /// <summary>
    /// Keeps EDL and RBI figures side by side in EUR, each as existing, change and new amounts.
    /// </summary>
    public class EssEdlLimitInfo
    {
        public long EssLimitUid;
        public string LimitName;

        public long EssLimitVersionId;
        public DateTime? AvailabilityDate;
        public decimal EdlLimitExistingEUR;
        public decimal EdlLimitChangeEUR;
        public decimal EdlLimitNewEUR;

        public decimal EdlArlEUR;

        public long EssFolderId;
        public string EssFolderCode;
        public long EssProcedureId;

        public decimal RbiLimitExistingEUR;
        public decimal RbiLimitChangeEUR;
        public decimal RbiLimitNewEUR;

        public string RatingARL;
        public decimal CreditPolicyEUR;
        public decimal RbiArlEUR;

        public string InhiLomo;
        public DateTime? ApprovalDate;
        public DateTime? NextReviewDate;
        public string Restrictions;
    }

    public class EssDrawingPartner
    {
        public long IdPartner;
        public string PartnerName;
        public string Coconut;
        public UserInfo UserLpam ;
        public UserInfo UserRA;
        public UserInfo UserRM;
        public string RatingModel ;
        public string Rating ; //Rating STP logu
        public bool DrawingPartner; 
    }

    public class UserInfo
    {
        /// <summary>
        /// An id that is null or DBNull leaves Exist false and the other fields at their defaults,
        /// 0 and null. With an id present, name and cza must be non-null, since ToString is called
        /// on them; a DBNull name becomes an empty string.
        /// </summary>
        public UserInfo(Object userId, Object name, Object cza)
        {
            if (userId != null && userId != DBNull.Value)
            {
                Exist = true;
                UserId = Convert.ToInt64(userId);
                Name = name.ToString();
                Cza = cza.ToString();
            }
            else
            {
                Exist = false;
            }
        }

        public bool Exist;
        public long UserId;
        public string Name;
        public string Cza;
    }

    public class EssLimitTimeTestInfo
    {
        public bool ExistTask;
        public DateTime? MaturityDate;
    }


    public class EssFolderTimeTestInfo
    {
        public bool Inprocess;
        public DateTime? LastApproveDate;
        /// <summary>
        /// Not nullable, unlike LastApproveDate, so it holds DateTime.MinValue when never assigned.
        /// </summary>
        public DateTime LastStartDate;
    }

    public class EssStandpoint
    {
        public long EdlLimitVersionId;
        public long EssFolderId;
        public long EssProcedureId;
        public long StandpointIdDocumentItem;
        public long IdUserRespondent;
        public DateTime RequestCreatedAt;
        public DateTime? ResponsedAt;
        public string ResponseText;
    }
}
