/*
 * Reads approval folders, limits, approval procedures and standpoints through SQL run on DBLib
 * connections, and maps each result row into info objects for the caller. GetEdSubjectsProcedures
 * works in layers: it lists the partners of a GCC and, for each partner that has a procedure,
 * resolves that procedure's documents. It reads RBI values from the limit document and calls
 * GetPartnerProcedureLimits, which calls GetLimitDrawingPartners once per limit. Semaphore updates
 * tag a stored procedure call with a fresh GUID, and SendSemaphores then reads the EDL_SHOW_STATE
 * rows tagged with that GUID, sends one HTTP request per row and deletes them. The stored
 * procedure call therefore has to come before SendSemaphores. The only state the members share is
 * the static logger.
 */
using cz.belletix.db;
using cz.belletix.isor.Utils;
using cz.belletix.ISRCorporateBase;
using NORSATIX.Isor.Common.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;

namespace EDL.Factory.WinService
{
    /// <summary>
    /// Every member is static, and no instance data is kept between calls.
    /// </summary>
    public class EssFolders
    {
        /// <summary>
        /// Receives the errors that are caught and swallowed below (subject-group lookup, HTTP
        /// sends, the daily check) and the summary of each semaphore send.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("EDLWinService");
        /// <summary>
        /// Returns one entry per result row for the GCC group id. Each row is a limit of product
        /// C_TC_P_LC46 in a non-cancelled document of a folder listed by V_ESSFOLDER_ACTUALPROC for
        /// that group. Each row also carries the folder's NRD (C_NRD/001) and approval-attribute
        /// (C_APPATR/001) documents. Rows whose document, item or folder is in an excluded state
        /// (4, or 4/12 for folders) are filtered out. Each row costs two further database reads: a
        /// rating query and the loading of an approval-attribute document.
        /// </summary>
        internal static List<EssEdlLimitInfo> GetExistEdlLimits(DBLib db, long gccId)
        {
            // Each booking amount is the ID_VALUE row valid at SYSDATE for the given property
            // code, and NVL turns a missing value into 0. ARL takes the manual value, falls back
            // to the calculated one, then to 0. The RBI_ columns use the sibling item named
            // 'RBIGroup Internal limit' through a LEFT JOIN, so a folder without that item yields
            // 0 rather than losing the row. CREDITPOLICY and NEWARL are truncated, not rounded, to
            // two decimals: 1234.567 becomes 1234.56.
            string elConn = @"SELECT L.LIMIT_UID, L.IDDOCUMENTITEM, L.LIMITNAME, L.AVAILABILITY,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_EXISTINGEUR')),0) EXISTING_EUR,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_CHANGEEUR')),0) CHANGE_EUR,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_NEWEUR')),0) NEW_EUR,
							   NVL(NVL(L.ARLMANUAL, L.ARLCALCULATED), 0) ARL,       
							   F.IDFOLDER, F.CODE FOLDER_CODE, AP.IDAPPROVALPROCEDURE,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = RBI.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_EXISTINGEUR')),0) RBI_EXISTING_EUR,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = RBI.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_CHANGEEUR')),0) RBI_CHANGE_EUR,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = RBI.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_NEWEUR')),0) RBI_NEW_EUR,
							   NRD.IDDOCUMENT IDDOCUMENT_NRD,
							   AAD.IDDOCUMENT IDDOCUMENT_AA,
							   D.IDDOCUMENT IDDOCUMENT_OLI,
							   AP.DATEAPPROVAL,
							   L.EXPORTNOTES,
							   TRUNC(NVL(ARL.CREDITPOLICY, 0), 2) CREDITPOLICY,
							   TRUNC(NVL(NVL(ARL.NEWARL_MAN, ARL.NEWARL_AUT), 0), 2) NEWARL
						FROM ID_LMGROUP GCC
						JOIN V_ESSFOLDER_ACTUALPROC AAP ON AAP.IDLMGROUP = GCC.IDLMGROUP
						JOIN RM_APPROVALPROCEDURE AP ON AP.IDAPPROVALPROCEDURE = AAP.IDAPPROVALPROCEDURE
						JOIN RM_FOLDER F ON F.IDFOLDER = AAP.IDFOLDER
						JOIN RM_DOCINFOLDER DIF ON DIF.IDFOLDER = F.IDFOLDER
						JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DIF.IDDOCUMENT
						JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENT = D.IDDOCUMENT
						JOIN ID_CORPLIMITPROPERTY L ON L.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
						JOIN RM_LIST PR ON PR.IDLIST = L.IDPRODUCT
						LEFT JOIN RM_DOCUMENTITEM RBI ON RBI.IDDOCUMENT = D.IDDOCUMENT AND TO_CHAR(RBI.NAME) = 'RBIGroup Internal limit'
						JOIN RM_DOCINFOLDER NRDIF ON NRDIF.IDFOLDER = F.IDFOLDER
						JOIN RM_DOCUMENT NRD ON NRD.IDDOCUMENT = NRDIF.IDDOCUMENT
						JOIN RM_DOCUMENTTYPE NRDT ON NRDT.IDDOCUMENTTYPE = NRD.IDDOCUMENTTYPE
						JOIN RM_DOCINFOLDER AADIF ON AADIF.IDFOLDER = F.IDFOLDER
						JOIN RM_DOCUMENT AAD ON AAD.IDDOCUMENT = AADIF.IDDOCUMENT
						JOIN RM_DOCUMENTTYPE AADT ON AADT.IDDOCUMENTTYPE = AAD.IDDOCUMENTTYPE
						LEFT JOIN ID_ARL ARL ON ARL.IDDOCUMENT = D.IDDOCUMENT AND ARL.SECTION = 'RZBgroup'
						WHERE GCC.GROUPID = @GCCID AND D.IDDOCUMENTSTATETYPE <> 4 AND DI.IDDOCUMENTITEMSTATETYPE <> 4
						AND PR.CODE = 'C_TC_P_LC46' AND NRDT.CODE = 'C_NRD/001' AND NRD.IDDOCUMENTSTATETYPE <> 4
						AND AADT.CODE = 'C_APPATR/001' AND AAD.IDDOCUMENTSTATETYPE <> 4 AND F.IDFOLDERSTATETYPE NOT IN (4,12)";

            // The group id is bound as a named long parameter; the DOCID, ID and G queries below
            // bind their values the same way.
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("GCCID", gccId);
            DataTable elData = db.GetDataTable(elConn, vParameterCollection);

            List<EssEdlLimitInfo> ret = new List<EssEdlLimitInfo>();
            foreach (DataRow rd in elData.Rows)
            {
                // These ids come from inner joins, so they are present on every row.
                // Convert.ToInt64 would throw on DBNull if the joins were loosened.
                long docIdAA = Convert.ToInt64(rd["IDDOCUMENT_AA"]);
                long docIdNRD = Convert.ToInt64(rd["IDDOCUMENT_NRD"]);
                long docIdOLI = Convert.ToInt64(rd["IDDOCUMENT_OLI"]);

                EssEdlLimitInfo eeli = new EssEdlLimitInfo();
                eeli.EssLimitUid = Convert.ToInt64(rd["LIMIT_UID"]);
                eeli.LimitName = rd["LIMITNAME"].ToString();
                eeli.EssLimitVersionId = Convert.ToInt64(rd["IDDOCUMENTITEM"]);
                // AVAILABILITY can be null, so it goes through GetNullableDate. The amount columns
                // below are NVL'd in SQL and can be converted directly.
                eeli.AvailabilityDate = Util.GetNullableDate(rd["AVAILABILITY"]);
                eeli.EdlLimitExistingEUR = Convert.ToDecimal(rd["EXISTING_EUR"]);
                eeli.EdlLimitChangeEUR = Convert.ToDecimal(rd["CHANGE_EUR"]);
                eeli.EdlLimitNewEUR = Convert.ToDecimal(rd["NEW_EUR"]);
                eeli.EdlArlEUR = Convert.ToDecimal(rd["ARL"]);
                eeli.Restrictions = rd["EXPORTNOTES"].ToString();
                eeli.EssFolderId = Convert.ToInt64(rd["IDFOLDER"]);
                eeli.EssFolderCode = rd["FOLDER_CODE"].ToString();
                eeli.ApprovalDate = Util.GetNullableDate(rd["DATEAPPROVAL"]);
                eeli.EssProcedureId = Convert.ToInt64(rd["IDAPPROVALPROCEDURE"]);
                // One extra query per row, run against this row's NRD document.
                eeli.RatingARL = GetWorstGccRating(db, docIdNRD);

                // The heat-map code is translated through list C_AA_HEATMAP with language "CZ"
                // only when it is set; otherwise InhiLomo keeps its default.
                isrApprovalAttributeDoc docAA = new isrApprovalAttributeDoc(db, docIdAA);
                if (docAA.IndustryHeatMap != null)
                {
                    eeli.InhiLomo = Lib.GetListItemName(db, "C_AA_HEATMAP", docAA.IndustryHeatMap, "CZ");
                }
                eeli.NextReviewDate = Util.GetNullableDate(docAA.NextReviewDate);
                eeli.RbiLimitExistingEUR = Convert.ToDecimal(rd["RBI_EXISTING_EUR"]);
                eeli.RbiLimitChangeEUR = Convert.ToDecimal(rd["RBI_CHANGE_EUR"]);
                eeli.RbiLimitNewEUR = Convert.ToDecimal(rd["RBI_NEW_EUR"]);
                eeli.CreditPolicyEUR = Convert.ToDecimal(rd["CREDITPOLICY"]);
                eeli.RbiArlEUR = Convert.ToDecimal(rd["NEWARL"]);

                ret.Add(eeli);
            }

            return ret;
        }

        /// <summary>
        /// Collects fictional ratings (items of type D_FIC) and GCC ratings (C_NRDI items that have
        /// an IDGCC), and resolves each to its RM_RATINGWORLD row. The ordering is by TYP
        /// ascending, so 'FIC' rows come before 'GCC' rows, and then by rating NAME descending. The
        /// first row is returned. A fictional rating therefore wins whenever one exists; otherwise
        /// the alphabetically last GCC rating name wins. For example, GCC ratings "4a" and "6" with
        /// no fictional rating give "6". An empty string is returned when nothing matches.
        /// </summary>
        private static string GetWorstGccRating(DBLib db, long vIdNextRevw)
        {
            string elConn =
@"SELECT RAT.IDRATINGCUST, RAT.TYP, RW.CODE, RW.NAME
FROM
(SELECT DIEX.IDRATINGCUSTFICTIONAL as IDRATINGCUST, 'FIC' as TYP
FROM RM_DOCUMENTITEM DI
JOIN RM_DOCUMENTITEMEX DIEX ON DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
WHERE DI.IDDOCUMENT = @ID AND DIEX.IDRATINGCUSTFICTIONAL IS NOT NULL
AND DI.IDDOCUMENTITEMTYPE = (SELECT DIT.IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE DIT WHERE DIT.CODE = 'D_FIC')
UNION
SELECT DIEX.IDRATINGCUST, 'GCC' as TYP
FROM RM_DOCUMENTITEM DI
JOIN RM_DOCUMENTITEMEX DIEX ON DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
WHERE DI.IDDOCUMENT = @ID AND DIEX.IDRATINGCUST IS NOT NULL AND DIEX.IDGCC IS NOT NULL
AND DI.IDDOCUMENTITEMTYPE = (SELECT DIT.IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE DIT WHERE DIT.CODE = 'C_NRDI')) RAT
JOIN RM_RATINGWORLD RW ON RAT.IDRATINGCUST = RW.IDRATINGWORLD
ORDER BY RAT.TYP, RW.NAME DESC";
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("ID", vIdNextRevw);
            DataTable dt = db.GetDataTable(elConn, vParameterCollection);
            if (dt.Rows.Count > 0) return dt.Rows[0]["NAME"].ToString();
            return string.Empty;
        }

        /// <summary>
        /// Returns one EssStandpoint for each document item whose RM_DOCUMENTITEMEX.EDLID is in the
        /// given list. The folder comes from the item's approval procedure. The list values are
        /// written into the SQL text rather than bound, and the query runs without parameters.
        /// </summary>
        internal static List<EssStandpoint> GetEdStandpoints(DBLib db, List<long> edlLimitId)
        {
            List<EssStandpoint> ret = new List<EssStandpoint>();
            string elCommand = @"SELECT DI.IDDOCUMENTITEM, DIX.EDLID, DIX.IDAPPROVALPROCEDURE, AP.IDFOLDER,
(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND sysdate BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERRESPONDENT')) AS IDUSERRESPONDENT,
(SELECT DATEVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND sysdate BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'REQUESTDATE')) AS REQUESTDATE,
(SELECT DATEVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND sysdate BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'RESPONSEDATE')) AS RESPONSEDATE,   
(SELECT TEXTVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND sysdate BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'RESPONSETEXT')) AS RESPONSETEXT
FROM RM_DOCUMENTITEM DI 
JOIN RM_DOCUMENTITEMEX DIX ON DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
JOIN RM_APPROVALPROCEDURE AP ON AP.IDAPPROVALPROCEDURE = DIX.IDAPPROVALPROCEDURE
WHERE DIX.EDLID IN ({0})";

            // Returning here keeps an empty "IN ()" list, which Oracle rejects, from reaching the
            // database.
            if (edlLimitId.Count == 0)
                return ret;

            string inClause = string.Join(",", edlLimitId.Select(i => i.ToString()).ToArray());
            if (string.IsNullOrEmpty(inClause.Trim()))
                return ret;

            // The ids are longs formatted with ToString, so the IN list holds comma-separated
            // integers such as "10,25,31".
            elCommand = string.Format(elCommand, inClause);

            DataTable elData = db.GetDataTable(elCommand, null);
            foreach (DataRow rd in elData.Rows)
            {
                EssStandpoint esp = new EssStandpoint();
                esp.EdlLimitVersionId = Convert.ToInt64(rd["EDLID"]);
                esp.EssFolderId = Convert.ToInt64(rd["IDFOLDER"]);
                esp.EssProcedureId = Convert.ToInt64(rd["IDAPPROVALPROCEDURE"]);
                esp.StandpointIdDocumentItem = Convert.ToInt64(rd["IDDOCUMENTITEM"]);
                // REQUESTDATE and IDUSERRESPONDENT are converted without a null check. Each
                // standpoint item must have both values valid at SYSDATE, or Convert throws on
                // DBNull. RESPONSEDATE may be missing.
                esp.RequestCreatedAt = Convert.ToDateTime(rd["REQUESTDATE"]);
                esp.ResponsedAt = Util.GetNullableDate(rd["RESPONSEDATE"]);
                esp.IdUserRespondent = Convert.ToInt64(rd["IDUSERRESPONDENT"]);
                esp.ResponseText = rd["RESPONSETEXT"].ToString();
                ret.Add(esp);
            }
            return ret;
        }

        /// <summary>
        /// Returns one entry per member partner of the GCC, ordered by approval date, creation date
        /// and partner id. For a partner with a procedure, it resolves that procedure's
        /// approval-attribute, NRD and limit (C_OLI/001) documents, then reads RBI values and
        /// limits from them. For a partner without a procedure, it only tries to find the subject's
        /// main group through SubjebelleTix. In both cases GCC details are read from dbLM when a
        /// group id is known. Queries go to db, except the GCC info query, which goes to dbLM.
        /// </summary>
        internal static List<EssProceduresInfo> GetEdSubjectsProcedures(DBLib db, DBLib dbLM, long gccId)
        {
            // The inner query takes members linked to the set subject with reason 4 and status 1,
            // and maps each to an RM_PARTNER through the subject directory. Per partner it takes
            // the highest procedure id among financed group memberships. A qualifying membership
            // needs a limit related to the partner (type 1, no sublimit, valid now) whose product
            // has no GCC category; the NULL check on the LEFT JOIN keeps only those products. The
            // outer LEFT JOINs keep partners without such a procedure, with null procedure
            // columns. IDAPPRPROCPREV is the highest other procedure of types 11101/11201 in the
            // same folder.
            string procConn = @"SELECT X.IDPARTNER, X.IDSD, RM_Partner_pkg.GetDisplayName(X.IDPARTNER, 'N') PARTNER, X.COCONUT, X.JOINTIME,
				APP.IDAPPROVALPROCEDURE, APP.CREATEDAT, APP.DATEAPPROVAL,
				APP.IDFOLDER, F.CODE FOLDER_CODE,
				G.GROUPID, APPR.IDAPPROVALPROCEDURE as IDAPPRPROCPREV
			FROM (SELECT P.IDPARTNER, P.COCONUT, P.CODE IDSD, MAX(ESS.IDAPPROVALPROCEDURE) IDAPPROVALPROCEDURE, V.CREATED_AT JOINTIME
			  FROM LM.MNOZINOVY_SUBJEKT_VAZBA V
			  JOIN SUBJECTDIRECTORY_APU.EXT_ESSKSUBJECT ES ON ES.LOCALCODE = TO_CHAR(V.ZAKLADNI_SUBJEKT_ID)
			  JOIN RM_PARTNER P ON P.CODE = TO_CHAR(ES.SUBJECT_ID)
			  LEFT JOIN (SELECT M.IDPARTNER, AP.IDAPPROVALPROCEDURE
					FROM ID_LMGROUPMEMBER M 
					JOIN ID_LMGROUP G ON G.IDLMGROUP = M.IDLMGROUP
					JOIN RM_FOLDER AF ON AF.IDFOLDER = G.IDFOLDER
					JOIN RM_APPROVALPROCEDURE AP ON AP.IDAPPROVALPROCEDURE = (SELECT MAX(IDAPPROVALPROCEDURE) FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = AF.IDFOLDER AND IDAPPROVALPROCEDURETYPE in (11101, 11201))
					JOIN RM_DOCINFOLDER DIF ON DIF.IDFOLDER = AF.IDFOLDER
					JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DIF.IDDOCUMENT
					JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENT = D.IDDOCUMENT
					JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
					JOIN ID_CORPLIMITPARTNERREL LR ON LR.IDDOCUMENTITEM = CP.IDDOCUMENTITEM
					LEFT JOIN ID_PRODUCTCATEGORY C ON C.IDPRODUCT = CP.IDPRODUCT AND SYSDATE BETWEEN C.VALIDFROM AND C.VALIDTO
					  AND C.IDPRODUCTCATEGORYTYPE IN (SELECT T.IDPRODUCTCATEGORYTYPE FROM ID_PRODUCTCATEGORYTYPE T WHERE T.CODE = 'GCC')
					WHERE M.FINANCED = 'Y' AND AF.IDFOLDERSTATETYPE NOT IN (4,12)
					AND D.IDDOCUMENTSTATETYPE <> 4 AND DI.IDDOCUMENTITEMSTATETYPE <> 4
					AND SYSDATE BETWEEN LR.VALIDFROM AND LR.VALIDTO AND LR.IDPARTNER = M.IDPARTNER
					AND LR.IDCORPLIMITPARTNERRELTYPE = 1 AND LR.IDCORPSUBLIMIT IS NULL
					AND C.IDPRODUCTCATEGORY IS NULL) ESS ON ESS.IDPARTNER = P.IDPARTNER
			WHERE V.VAZBA_DUVOD_ID = 4 AND V.STATUS = 1 AND V.MNOZINOVY_SUBJEKT_ID = @GCCID
			GROUP BY P.IDPARTNER, P.COCONUT, P.CODE, V.CREATED_AT) X
			LEFT JOIN RM_APPROVALPROCEDURE APP ON APP.IDAPPROVALPROCEDURE = X.IDAPPROVALPROCEDURE
			LEFT JOIN RM_FOLDER F ON F.IDFOLDER = APP.IDFOLDER
			LEFT JOIN ID_LMGROUP G ON G.IDAPPROVALPROCEDURE = APP.IDAPPROVALPROCEDURE
			LEFT JOIN RM_APPROVALPROCEDURE APPR ON APPR.IDAPPROVALPROCEDURE = (SELECT MAX(IDAPPROVALPROCEDURE) FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = F.IDFOLDER AND IDAPPROVALPROCEDURETYPE in (11101, 11201) AND IDAPPROVALPROCEDURE <> APP.IDAPPROVALPROCEDURE)
			ORDER BY APP.DATEAPPROVAL, APP.CREATEDAT, X.IDPARTNER";

            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("GCCID", gccId);
            DataTable elProcedures = db.GetDataTable(procConn, vParameterCollection);

            List<EssProceduresInfo> ret = new List<EssProceduresInfo>();

            #region RBI VB, Credit Policy, New IHmO
            // Reused for every partner with a procedure, and run against that partner's limit
            // document. The LEFT JOINs return a row even when the RBI item or the ARL section is
            // absent, and the NVLs then give 0.
            string elConn = @"SELECT 
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = RBI.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_EXISTINGEUR')),0) RBI_EXISTING_EUR,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = RBI.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_CHANGEEUR')),0) RBI_CHANGE_EUR,
							   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = RBI.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_NEWEUR')),0) RBI_NEW_EUR,
							   TRUNC(NVL(ARL.CREDITPOLICY, 0), 2) CREDITPOLICY,
							   TRUNC(NVL(NVL(ARL.NEWARL_MAN, ARL.NEWARL_AUT), 0), 2) NEWARL
						FROM RM_DOCUMENT D 
						LEFT JOIN RM_DOCUMENTITEM RBI ON RBI.IDDOCUMENT = D.IDDOCUMENT AND TO_CHAR(RBI.NAME) = 'RBIGroup Internal limit'
						LEFT JOIN ID_ARL ARL ON ARL.IDDOCUMENT = D.IDDOCUMENT AND ARL.SECTION = 'RZBgroup'
						WHERE D.IDDOCUMENT = @DOCID";
            #endregion

            foreach (DataRow pr in elProcedures.Rows)
            {
                EssProceduresInfo epi = new EssProceduresInfo();
                epi.IdPartner = Convert.ToInt64(pr["IDPARTNER"]);
                epi.PartnerName = pr["PARTNER"].ToString();
                epi.PartnerCoconut = pr["COCONUT"].ToString();
                epi.PartnerJoinTime = Convert.ToDateTime(pr["JOINTIME"]);
                // This id comes through the procedure join, so it is null when the partner has no
                // procedure. The else branch below may then replace it.
                long? groupId = Util.GetNullableLong(pr["GROUPID"]);

                // The DataRow indexer yields DBNull for a SQL null, so the DBNull test is what
                // separates partners with and without a procedure.
                if (pr["IDAPPROVALPROCEDURE"]!=null && !(pr["IDAPPROVALPROCEDURE"] ==DBNull.Value))
                {
                    // IDFOLDER comes from the procedure row and is converted without a null check,
                    // so a procedure is expected to belong to a folder.
                    epi.EssFolderId = Convert.ToInt64(pr["IDFOLDER"]);
                    epi.EssFolderCode = pr["FOLDER_CODE"].ToString();
                    epi.StartDate = Util.GetNullableDate(pr["CREATEDAT"]);
                    epi.ApprovalDate = Util.GetNullableDate(pr["DATEAPPROVAL"]);
                    epi.EssProcedureId = Convert.ToInt64(pr["IDAPPROVALPROCEDURE"]);
                    if (pr["IDAPPRPROCPREV"]!= DBNull.Value)
                        epi.EssPrevProcedureId = Convert.ToInt64(pr["IDAPPRPROCPREV"]);

                    // An approved procedure uses the document version recorded for that approval;
                    // an unapproved one uses the folder's current document. The same choice is
                    // repeated for the NRD and limit documents below.
                    long idAAD = (epi.ApprovalDate != null) ? isrFolder.GetApprovedDocumentId(db, epi.EssFolderId.Value, epi.EssProcedureId.Value, "C_APPATR/001") : isrFolder.GetFolderDocumentId(db, epi.EssFolderId.Value, false, "C_APPATR/001");
                    isrApprovalAttributeDoc docAA = new isrApprovalAttributeDoc(db, idAAD);

                    if (docAA.IndustryHeatMap != null)
                    {
                        epi.InhiLomo = Lib.GetListItemName(db, "C_AA_HEATMAP", docAA.IndustryHeatMap, "CZ");
                    }
                    epi.NextReviewDate = Util.GetNullableDate(docAA.NextReviewDate);

                    long idNRD = (epi.ApprovalDate != null) ? isrFolder.GetApprovedDocumentId(db, epi.EssFolderId.Value, epi.EssProcedureId.Value, "C_NRD/001") : isrFolder.GetFolderDocumentId(db, epi.EssFolderId.Value, false, "C_NRD/001");
                    long idOLI = (epi.ApprovalDate != null) ? isrFolder.GetApprovedDocumentId(db, epi.EssFolderId.Value, epi.EssProcedureId.Value, "C_OLI/001") : isrFolder.GetFolderDocumentId(db, epi.EssFolderId.Value, false, "C_OLI/001");

                    // A new collection is bound because this query takes DOCID, not the GCCID
                    // bound earlier.
                    vParameterCollection = new ParameterCollection(db);
                    vParameterCollection.AddLong("DOCID", idOLI);
                    DataTable elOli = db.GetDataTable(elConn, vParameterCollection);
                    // When no row is returned, the RBI and credit-policy fields keep their
                    // defaults. Only the first row is read.
                    if (elOli.Rows.Count > 0)
                    {
                        DataRow od = elOli.Rows[0];
                        epi.RbiLimitExistingEUR = Convert.ToDecimal(od["RBI_EXISTING_EUR"]);
                        epi.RbiLimitChangeEUR = Convert.ToDecimal(od["RBI_CHANGE_EUR"]);
                        epi.RbiLimitNewEUR = Convert.ToDecimal(od["RBI_NEW_EUR"]);
                        epi.CreditPolicyEUR = Convert.ToDecimal(od["CREDITPOLICY"]);
                        epi.RbiArlEUR = Convert.ToDecimal(od["NEWARL"]);
                    }

                    // Limits are read from the limit document, and the drawing partners' ratings
                    // from the NRD document.
                    epi.Limits = GetPartnerProcedureLimits(db, epi.IdPartner, idOLI, idNRD);
                }
                else
                {
                    // A failed lookup is logged and swallowed, and the partner is still added. Its
                    // group id then stays null, so no GCC info is attached.
                    try
                    {
                        SubjebelleTixService.Group sg = SubjebelleTix.GetSubjectMainGroup(pr["IDSD"].ToString(), null);
                        // Only a returned group with a positive Id replaces the group id; zero or
                        // negative ids are ignored.
                        if (sg != null && sg.Id > 0)
                            groupId = (long)sg.Id;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }


                    // An empty list, not null, so callers can enumerate Limits for every partner.
                    epi.Limits = new List<EssLimitInfo>();

                }

                //Add GCC Info
                if (groupId.HasValue)
                {
                    // GCC info comes from the dbLM connection, not from db.
                    epi.Gcc = Essk.GetGccInfo(dbLM, groupId.Value);
                }             

                ret.Add(epi);
            }

            return ret;
        }

        /// <summary>
        /// Describes a folder's procedure timing, considering only procedures of types 11101/11201.
        /// Inprocess is true when an unapproved procedure exists. LastApproveDate comes from the
        /// newest approved procedure. LastStartDate is the insert date of the unapproved procedure
        /// if there is one, otherwise that of the newest approved procedure. Rows[0] throws if the
        /// folder id is unknown. Convert.ToDateTime throws if the folder has neither kind of
        /// procedure.
        /// </summary>
        internal static EssFolderTimeTestInfo GetEssFolderTimeTestInfo(DBLib db, long essFolderId)
        {
            string elConn = @"SELECT NVL(LAP.IDAPPROVALPROCEDURE, 0) INPROCESS, AAP.DATEAPPROVAL LASTAPPROVEDATE, NVL(LAP.DATEINSERT, AAP.DATEINSERT) LASTSTARTDATE
FROM RM_FOLDER F
LEFT JOIN RM_APPROVALPROCEDURE LAP ON LAP.IDFOLDER = F.IDFOLDER AND LAP.IDAPPROVALPROCEDURETYPE in (11101, 11201) AND LAP.DATEAPPROVAL IS NULL
LEFT JOIN RM_APPROVALPROCEDURE AAP ON AAP.IDFOLDER = F.IDFOLDER AND AAP.IDAPPROVALPROCEDURETYPE in (11101, 11201)
AND AAP.IDAPPROVALPROCEDURE = (SELECT MAX(IDAPPROVALPROCEDURE) FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = F.IDFOLDER AND IDAPPROVALPROCEDURETYPE in (11101, 11201) AND DATEAPPROVAL IS NOT NULL)
WHERE F.IDFOLDER = @ID";

            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("ID", essFolderId);
            DataTable elData = db.GetDataTable(elConn, vParameterCollection);

            EssFolderTimeTestInfo efi = new EssFolderTimeTestInfo();
            // NVL maps "no unapproved procedure" to 0, so any positive procedure id means in
            // process.
            efi.Inprocess = Convert.ToInt64(elData.Rows[0]["INPROCESS"])>0 ;
            efi.LastApproveDate = Util.GetNullableDate(elData.Rows[0]["LASTAPPROVEDATE"]);
            efi.LastStartDate = Convert.ToDateTime(elData.Rows[0]["LASTSTARTDATE"]);

            return efi;
        }

        /// <summary>
        /// Reads the newest version of the limit, meaning the highest IDDOCUMENTITEM for the UID,
        /// and takes its MATURITY. TASKS counts tasks attached to any version of the same UID whose
        /// task type code starts with DRAW or equals BUSSCOLL. Rows[0] throws if the UID has no
        /// version.
        /// </summary>
        internal static EssLimitTimeTestInfo GetEssLimitTimeTestInfo(DBLib db, long essLimitUid)
        {
            string elComm = @"SELECT LL.MATURITY, (SELECT COUNT(1) FROM ID_CORPLIMITPROPERTY CP
JOIN RM_TASK T ON T.IDLIMIT = CP.IDDOCUMENTITEM
JOIN RM_TASKTYPE TT ON T.IDTASKTYPE = TT.IDTASKTYPE
WHERE CP.LIMIT_UID = LL.LIMIT_UID AND (TT.CODE LIKE 'DRAW%' OR TT.CODE = 'BUSSCOLL')) TASKS
FROM ID_CORPLIMITPROPERTY LL
WHERE LL.IDDOCUMENTITEM = (SELECT MAX(L.IDDOCUMENTITEM) FROM ID_CORPLIMITPROPERTY L WHERE L.LIMIT_UID = @ID)";

            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("ID", essLimitUid);
            DataTable elData = db.GetDataTable(elComm, vParameterCollection);
            EssLimitTimeTestInfo eltInfo = new EssLimitTimeTestInfo();
            eltInfo.ExistTask = Convert.ToInt64(elData.Rows[0]["TASKS"]) > 0;           
            eltInfo.MaturityDate = Util.GetNullableDate(elData.Rows[0]["MATURITY"]);
            return eltInfo;
        }



        /// <summary>
        /// A new GUID per call keeps this run's EDL_SHOW_STATE rows apart from those of other runs.
        /// Null GCC or folder ids are passed to the procedure as nullable longs.
        /// </summary>
        internal static void SetDependSemaphores(DBLib db, long? gccId, long? essFolderId, string reason)
        {
            string semaforGuid = System.Guid.NewGuid().ToString();
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("aIdGCC", gccId);
            vParameterCollection.AddLong("aIdFolder", essFolderId);
            vParameterCollection.AddString("aReason", reason);
            vParameterCollection.AddString("aGuid", semaforGuid);
            // This must complete before SendSemaphores, which reads and then deletes the rows
            // tagged with this GUID.
            db.ExecuteProcedure("EDL_Dispatching_pkg.SetDependAuditStateGCC", vParameterCollection);
            SendSemaphores(db, gccId.ToString(), semaforGuid);
        }

        /// <summary>
        /// Same GUID-tagged pattern as SetDependSemaphores, but the procedure receives only the
        /// GUID.
        /// </summary>
        internal static void SetFrozenSemaphores(DBLib db)
        {
            string semaforGuid = System.Guid.NewGuid().ToString();
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddString("aGuid", semaforGuid);
            db.ExecuteProcedure("EDL_Dispatching_pkg.SetFrozenAuditState", vParameterCollection);
            SendSemaphores(db, "Frozen", semaforGuid);
        }

        /// <summary>
        /// Expects "TYPE id" separated by a single space. For example, "FOLDER 123" becomes the
        /// folder description read for id "123", and "LIMIT 5" becomes "Limit 5" without a query.
        /// Null, empty or unrecognised input is returned unchanged. A recognised TYPE must be
        /// followed by an id, or _src[1] throws IndexOutOfRangeException.
        /// </summary>
        internal static string GetChangeSource(DBLib db, string src)
        {
            if (string.IsNullOrEmpty(src)) return src;

            string[] _src = src.Split(' ');
            if (_src[0] == "LIMIT") return "Limit " + _src[1];
            if (_src[0] == "PROCEDURE") return GetProcedureDescription(db, _src[1]);
            if (_src[0] == "FOLDER") return GetFolderDescription(db, _src[1]);
            if (_src[0] == "GCC") return GetGccDescription(db, _src[1]);

            return src;
        }

        /// <summary>
        /// Returns the text from GetResult for the set subject's code, prefixed with 'GCC '.
        /// </summary>
        private static string GetGccDescription(DBLib db, string id)
        {
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            string getProcSql = @"SELECT 'GCC ' || CODE FROM LM.MNOZINOVY_SUBJEKT WHERE SUBJEKT_ID = @ID";

            vParameterCollection.AddLong("ID", id);
            return db.GetResult(getProcSql, vParameterCollection);
        }

        /// <summary>
        /// Returns the folder code with a Czech label prefixed in SQL.
        /// </summary>
        private static string GetFolderDescription(DBLib db, string id)
        {
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            string getProcSql = @"SELECT 'Složka ' || CODE FROM RM_FOLDER WHERE IDFOLDER = @ID";

            vParameterCollection.AddLong("ID", id);
            return db.GetResult(getProcSql, vParameterCollection);
        }
        
        /// <summary>
        /// CREATEDAT is concatenated as a date, so Oracle converts it with the session's default
        /// date format. The wording of the text therefore depends on session settings.
        /// </summary>
        private static string GetProcedureDescription(DBLib db, string id)
        {
            ParameterCollection vParameterCollection = new ParameterCollection(db);
            string getProcSql = @"SELECT 'Procedura z ' || AP.CREATEDAT || ' složky ' || F.CODE 
						FROM RM_APPROVALPROCEDURE AP
						JOIN RM_FOLDER F ON F.IDFOLDER = AP.IDFOLDER
						WHERE AP.IDAPPROVALPROCEDURE = @ID";

            vParameterCollection.AddLong("ID", id);
            return db.GetResult(getProcSql, vParameterCollection);
        }

        /// <summary>
        /// Reads the distinct action, object and state rows tagged with the GUID; a missing audit
        /// state is sent as 'NONE'. For each row it issues a GET to the EDLSemaphorStateUrl app
        /// setting, and disposes the response without reading it. A WebException is logged and the
        /// loop goes on. Any other exception propagates and skips the delete below.
        /// </summary>
        private static void SendSemaphores(DBLib db, string gccId, string semaforGuid)
        {

            StringBuilder logText = new StringBuilder();

            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddString("G", semaforGuid);
            string elSql = @"SELECT DISTINCT S.ACTION_CODE, S.ID_OBJECT, NVL(T.CODE, 'NONE') STATE_CODE 
						FROM EDL_SHOW_STATE S
						LEFT JOIN EDL_APU.AUDIT_STATE T ON T.AUDIT_STATE_ID = S.AUDIT_STATE_ID
						WHERE S.OP_GUID = @G";
            DataTable elData = db.GetDataTable(elSql, vParameterCollection);
            string semaforUrl = System.Configuration.ConfigurationManager.AppSettings["EDLSemaphorStateUrl"];

            foreach (DataRow rd in elData.Rows)
            {
                // Collects one line per request for the final log entry, for example "\n
                // ?actionCode=A&semaphorState=NONE&objectId=5". The GUID is written once in the
                // log entry, not on each line.
                logText.AppendFormat("\n ?actionCode={1}&semaphorState={2}&objectId={3}", semaforGuid, rd["ACTION_CODE"], rd["STATE_CODE"], rd["ID_OBJECT"]);
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(string.Format("{0}?actionCode={1}&semaphorState={2}&objectId={3}", semaforUrl, rd["ACTION_CODE"], rd["STATE_CODE"], rd["ID_OBJECT"]));
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                    }
                }
                catch (WebException ex)
                {
                    log.Error(ex);
                }
            }

            vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddString("G", semaforGuid);
            // Runs after the loop, so the tagged rows are removed whether or not the individual
            // requests succeeded.
            db.ExecuteNonQuery("DELETE FROM EDL_SHOW_STATE WHERE OP_GUID = @G", vParameterCollection);
            log.InfoFormat("CallSemafors semaforGuid({0}){1}", semaforGuid,logText.ToString());
        }

        /// <summary>
        /// Returns the partner's limits from the limit document: relation type 1, no sublimit,
        /// valid at SYSDATE, items not in state 4, and product C_TC_P_LC46 excluded. Amounts are
        /// truncated to two decimals. The inner join on LIMITSECTION drops limits with no section
        /// value valid now. NWU takes the code of the list item referenced by IDNWU when the
        /// section is 'NWU', and the section text itself otherwise. Drawing partners are queried
        /// once per limit.
        /// </summary>
        private static List<EssLimitInfo> GetPartnerProcedureLimits(DBLib db, long idPartner, long vIdLimitDoc, long vIdRatingDoc)
        {
            string elConn =
@"SELECT I.IDDOCUMENTITEM, L.LIMIT_UID, L.LIMITNAME, P.NAME PRODUCT, L.AVAILABILITY,
								TRUNC(NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_EXISTINGEUR')),0), 2) EXISTING_EUR,
								TRUNC(NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_CHANGEEUR')),0), 2) CHANGE_EUR,
								TRUNC(NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'BOOKING_NEWEUR')),0), 2) NEW_EUR,
								TRUNC(NVL(NVL(L.ARLMANUAL, L.ARLCALCULATED), 0), 2) ARL,
								DECODE(S.STRINGVALUE, 'NWU', N.CODE, S.STRINGVALUE) AS NWU
							FROM RM_DOCUMENTITEM I
							JOIN ID_CORPLIMITPROPERTY L ON L.IDDOCUMENTITEM = I.IDDOCUMENTITEM
							JOIN ID_CORPLIMITPARTNERREL R ON R.IDDOCUMENTITEM = I.IDDOCUMENTITEM
							JOIN RM_LIST P ON P.IDLIST = L.IDPRODUCT
							JOIN ID_VALUE S ON S.IDDOCUMENTITEM = L.IDDOCUMENTITEM
							LEFT JOIN ID_VALUE IDN ON IDN.IDDOCUMENTITEM = L.IDDOCUMENTITEM AND SYSDATE BETWEEN IDN.VALIDFROM AND IDN.VALIDTO AND IDN.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')
							LEFT JOIN RM_LIST N ON N.IDLIST = IDN.NUMERICVALUE
							WHERE I.IDDOCUMENT = @IDDOC AND R.IDPARTNER = @IDP AND R.IDCORPLIMITPARTNERRELTYPE = 1 AND R.IDCORPSUBLIMIT IS NULL
							AND SYSDATE BETWEEN R.VALIDFROM AND R.VALIDTO AND I.IDDOCUMENTITEMSTATETYPE <> 4 AND P.CODE NOT IN ('C_TC_P_LC46')
			  AND SYSDATE BETWEEN S.VALIDFROM AND S.VALIDTO AND S.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')";

            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("IDP", idPartner);
            vParameterCollection.AddLong("IDDOC", vIdLimitDoc);
            DataTable elData = db.GetDataTable(elConn, vParameterCollection);

            List<EssLimitInfo> ret = new List<EssLimitInfo>();
            foreach (DataRow rd in elData.Rows)
            {
                EssLimitInfo eli = new EssLimitInfo();
                eli.Nwu = rd["NWU"].ToString();
                eli.EssLimitUid = Convert.ToInt64(rd["LIMIT_UID"]);
                eli.LimitName = rd["LIMITNAME"].ToString();
                eli.ProductName = rd["PRODUCT"].ToString();
                eli.EssLimitVersionId = Convert.ToInt64(rd["IDDOCUMENTITEM"]);
                eli.AvailabilityDate = Util.GetNullableDate(rd["AVAILABILITY"]);
                eli.LimitExistingEUR = Convert.ToDecimal(rd["EXISTING_EUR"]);
                eli.LimitChangeEUR = Convert.ToDecimal(rd["CHANGE_EUR"]);
                eli.LimitNewEUR = Convert.ToDecimal(rd["NEW_EUR"]);
                eli.ArlEUR = Convert.ToDecimal(rd["ARL"]);
                // Ratings come from the NRD document, not from the limit document.
                eli.DrawingPartners = GetLimitDrawingPartners(db, eli.EssLimitVersionId, idPartner, vIdRatingDoc);
                ret.Add(eli);
            }
            return ret;
        }

        /// <summary>
        /// Lists every partner with a current type-1 relation (no sublimit) to this limit version
        /// that also has a C_NRDI item in the rating document. A partner with more than one such
        /// item appears once per item. RATING comes through a LEFT JOIN, so a missing rating
        /// becomes an empty string. DrawingPartner marks the partner the limits were requested for.
        /// </summary>
        private static List<EssDrawingPartner> GetLimitDrawingPartners(DBLib db, long essLimitVersionId, long idPartner, long vIdRatingDoc)
        {
            string elConn =
@"SELECT P.IDPARTNER, RM_Partner_pkg.GetDisplayName(P.IDPARTNER, 'N') PARTNER, P.COCONUT, RCUS.NAME RATING
							FROM ID_CORPLIMITPARTNERREL R
							JOIN RM_PARTNER P ON P.IDPARTNER = R.IDPARTNER
							JOIN RM_DOCUMENTITEMEX DIEX ON DIEX.IDPARTNER = P.IDPARTNER
							JOIN RM_DOCUMENTITEM DI ON DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							LEFT OUTER JOIN RM_RATINGSEGMENT RS ON DIEX.IDRATINGSEGMENT = RS.IDRATINGSEGMENT
							LEFT OUTER JOIN RM_RATINGWORLD RCUS ON RCUS.IDRATINGWORLD = DIEX.IDRATINGCUST
							WHERE R.IDDOCUMENTITEM = @ID AND R.IDCORPLIMITPARTNERRELTYPE = 1 AND R.IDCORPSUBLIMIT IS NULL
							AND SYSDATE BETWEEN R.VALIDFROM AND R.VALIDTO AND DI.IDDOCUMENT = @IDDOC
							AND DI.IDDOCUMENTITEMTYPE = (SELECT DIT.IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE DIT WHERE DIT.CODE = 'C_NRDI')";

            ParameterCollection vParameterCollection = new ParameterCollection(db);
            vParameterCollection.AddLong("ID", essLimitVersionId);
            vParameterCollection.AddLong("IDDOC", vIdRatingDoc);
            DataTable elData = db.GetDataTable(elConn, vParameterCollection);

            List<EssDrawingPartner> ret = new List<EssDrawingPartner>();
            foreach (DataRow rd in elData.Rows)
            {
                EssDrawingPartner edp = new EssDrawingPartner();
                edp.IdPartner = Convert.ToInt64(rd["IDPARTNER"]);
                edp.DrawingPartner = (edp.IdPartner == idPartner);
                edp.PartnerName = rd["PARTNER"].ToString();
                edp.Coconut = rd["COCONUT"].ToString();
                edp.Rating = rd["RATING"].ToString();
                ret.Add(edp);
            }
            return ret;
        }

        #region job 
        /// <summary>
        /// Errors from the stored procedure are logged and swallowed, so a failure does not
        /// propagate to the caller.
        /// </summary>
        internal static void CheckFrozenSemaphoresDaily(DBLib dbESSRCB)
        {
            try
            {
                dbESSRCB.ExecuteProcedure("EDL_Dispatching_pkg.CheckFrozenAuditStates", null);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion
    }
}
