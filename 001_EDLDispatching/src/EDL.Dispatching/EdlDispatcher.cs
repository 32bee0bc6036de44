/*
 * Queues EDL dispatch requests through stored procedures of EDL_Dispatching_pkg and then sends the
 * resulting semaphore states to an HTTP endpoint. Each public entry point logs its arguments,
 * creates one fresh GUID for the whole operation, passes that GUID to every queue procedure it
 * calls, and finishes with a single CallSemafors pass for it. CallSemafors reads the
 * EDL_SHOW_STATE rows tagged with the GUID, sends one GET per distinct row to the URL configured
 * under EDLSemaphorStateUrl, and then deletes those rows. All members are static and share only
 * the two loggers, so each call carries its own DBLib and GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using cz.belletix.db;

namespace EDL.Dispatching {
    public class EdlDispatcher {

        /// <summary>
        /// Logger named after the declaring type; CallSemafors uses it only for HTTP failures,
        /// which are also written to dispLog.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Logger named "EdlDispatcher" that traces dispatching: public entry points log at Info,
        /// and each queue call and semaphore pass logs at Debug.
        /// </summary>
        private static readonly log4net.ILog dispLog = log4net.LogManager.GetLogger("EdlDispatcher");

        /// <summary>
        /// Null lists are allowed and skipped, and ids of zero or less are ignored, so an operation
        /// can queue nothing and still run one semaphore pass.
        /// </summary>
        public static void SetRequest(
            DBLib db_ESSRCB,
            List<long> idGcc, List<long> idPartners, long? idApprovalProcedure, long? idFolder, long? limitUID,
            EdlRequestReason reason, String user) {

            dispLog.InfoFormat(
                "SetRequest idGcc({0}) idPartners({1}) idApprovalProcedure({2}) idFolder({3}) limitUID({4}) reason({5}) user({6})",
                idGcc != null ? String.Join(",", idGcc.ToArray()) : "",
                idPartners != null ? String.Join(",", idPartners.ToArray()) : "",
                idApprovalProcedure, idFolder, limitUID, reason, user);

            // One GUID ties together every row queued in this call, so the single CallSemafors at
            // the end covers all GCCs and partners at once.
            string semaforGuid = Guid.NewGuid().ToString();

            if (idGcc != null) {
                foreach (long id in idGcc)
                    if (id > 0)
                        SetRequestToQueueGCC(db_ESSRCB, id, idApprovalProcedure, idFolder, limitUID, reason, user, semaforGuid);

                // Collateral requests are added only for these three ESS collateral reasons, after
                // all GCC requests. With idGcc [5, 0, 7] and ESSK_NAME, the calls run in the order
                // GCC 5, GCC 7, CCGCC 5, CCGCC 7, and id 0 is skipped both times.
                if (reason == EdlRequestReason.ESSK_U
                    || reason == EdlRequestReason.ESSK_NAME
                    || reason == EdlRequestReason.ESSK_DEL) {

                    foreach (long id in idGcc)
                        if (id > 0)
                            SetRequestToQueueCCGCC(db_ESSRCB, id, reason, user, semaforGuid);
                }
            }
            // Partners are queued last and use the same procedure, folder, limit and reason values
            // as the GCC requests.
            if (idPartners != null)
                foreach (long id in idPartners)
                    if (id > 0)
                        SetRequestToQueuePartner(db_ESSRCB, id, idApprovalProcedure, idFolder, limitUID, reason, user, semaforGuid);

            // Must come after every queue call, because it reads and then deletes the rows for
            // this GUID; calling it earlier would leave out later requests.
            CallSemafors(db_ESSRCB, semaforGuid);
        }

        //collaterals for GCC
        private static void SetRequestToQueueCCGCC(DBLib db, long idGcc, EdlRequestReason reason, String user, string semaforGuid) {

            // Unlike the other queue helpers, this passes no procedure, folder or limit id, only
            // the GCC, reason, user and GUID.
            dispLog.DebugFormat(
                "SetRequestToQueueCCGCC idGcc({0}) reason({1}) user({2}) semaforGuid({3})",
                idGcc, reason, user, semaforGuid);

            ParameterCollection par = new ParameterCollection(db);
            par.AddLong("aIdGCC", idGcc);
            par.AddString("aReason", reason);
            par.AddString("aUser", user);
            par.AddString("aGuid", semaforGuid);
            db.ExecuteProcedure("EDL_Dispatching_pkg.SetRequestToQueueCCGCC", par);
        }

        /// <summary>
        /// Queues both the GCC and the subject with reason ESSK_ED and null procedure, folder and
        /// limit under one GUID, so one semaphore pass covers both. The ids are passed on without
        /// the positive check that SetRequest applies.
        /// </summary>
        public static void SetRequestEsskSubject(DBLib db_ESSRCB, long idGcc, long idSubject, string user) {
            dispLog.InfoFormat(
                "SetRequestEsskSubject idGcc({0}) idSubject({1}) user({2})",
                idGcc, idSubject, user);
            string semaforGuid = Guid.NewGuid().ToString();
            SetRequestToQueueGCC(db_ESSRCB, idGcc, null, null, null, EdlRequestReason.ESSK_ED, user, semaforGuid);
            SetRequestToQueueSubject(db_ESSRCB, idSubject, null, null, null, EdlRequestReason.ESSK_ED, user, semaforGuid);
            CallSemafors(db_ESSRCB, semaforGuid);
        }

        /// <summary>
        /// The credit-policy path queues one rating and signals its semaphores; the reason is fixed
        /// inside SetRequestToQueueCP.
        /// </summary>
        public static void SetRequestCreditPolicy(DBLib db_ESSRCB, long idRating, string user) {
            dispLog.InfoFormat("SetRequestCreditPolicy idRating({0}) user({1})", idRating, user);
            string semaforGuid = Guid.NewGuid().ToString();
            SetRequestToQueueCP(db_ESSRCB, idRating, user, semaforGuid);
            CallSemafors(db_ESSRCB, semaforGuid);
        }

        /// <summary>
        /// Null procedure, folder or limit ids are handed to AddLong as they are, so the procedure
        /// receives them as missing values.
        /// </summary>
        private static void SetRequestToQueueGCC(
            DBLib db, long idGcc, long? idProcedure, long? idFolder, long? limitUID,
            EdlRequestReason reason, String user, string semaforGuid) {

            dispLog.DebugFormat(
                "SetRequestToQueueGCC idGcc({0}) idProcedure({1}) idFolder({2}) limitUID({3}) reason({4}) user({5}) semaforGuid({6})",
                idGcc, idProcedure, idFolder, limitUID, reason, user, semaforGuid);

            ParameterCollection par = new ParameterCollection(db);
            par.AddLong("aIdGCC", idGcc);
            par.AddLong("aIdProcedure", idProcedure);
            par.AddLong("aIdFolder", idFolder);
            par.AddLong("aLimitUID", limitUID);
            par.AddString("aReason", reason);
            par.AddString("aUser", user);
            par.AddString("aGuid", semaforGuid);
            db.ExecuteProcedure("EDL_Dispatching_pkg.SetRequestToQueueGCC", par);
        }

        /// <summary>
        /// Same parameter set as the GCC queue call, with a partner id in place of the GCC id, sent
        /// to the partner procedure.
        /// </summary>
        private static void SetRequestToQueuePartner(
            DBLib db, long idPartner, long? idProcedure, long? idFolder, long? limitUID,
            EdlRequestReason reason, String user, string semaforGuid) {

            dispLog.DebugFormat(
                "SetRequestToQueuePartner idPartner({0}) idProcedure({1}) idFolder({2}) limitUID({3}) reason({4}) user({5}) semaforGuid({6})",
                idPartner, idProcedure, idFolder, limitUID, reason, user, semaforGuid);

            ParameterCollection par = new ParameterCollection(db);
            par.AddLong("aIdPartner", idPartner);
            par.AddLong("aIdProcedure", idProcedure);
            par.AddLong("aIdFolder", idFolder);
            par.AddLong("aLimitUID", limitUID);
            par.AddString("aReason", reason);
            par.AddString("aUser", user);
            par.AddString("aGuid", semaforGuid);

            db.ExecuteProcedure("EDL_Dispatching_pkg.SetRequestToQueuePartner", par);
        }

        /// <summary>
        /// Reached only from SetRequestEsskSubject, so in the code shown the procedure, folder and
        /// limit are always null and the reason is always ESSK_ED.
        /// </summary>
        private static void SetRequestToQueueSubject(
            DBLib db, long idSubject, long? idProcedure, long? idFolder, long? limitUID,
            EdlRequestReason reason, String user, string semaforGuid) {

            dispLog.DebugFormat(
                "SetRequestToQueueSubject idSubject({0}) idProcedure({1}) idFolder({2}) limitUID({3}) reason({4}) user({5}) semaforGuid({6})",
                idSubject, idProcedure, idFolder, limitUID, reason, user, semaforGuid);

            ParameterCollection par = new ParameterCollection(db);
            par.AddLong("aIdSubject", idSubject);
            par.AddLong("aIdProcedure", idProcedure);
            par.AddLong("aIdFolder", idFolder);
            par.AddLong("aLimitUID", limitUID);
            par.AddString("aReason", reason);
            par.AddString("aUser", user);
            par.AddString("aGuid", semaforGuid);

            db.ExecuteProcedure("EDL_Dispatching_pkg.SetRequestToQueueSubject", par);
        }

        private static void SetRequestToQueueCP(
            DBLib db, long idRating, String user, string semaforGuid) {

            dispLog.DebugFormat("SetRequestToQueueCP idRating({0}) user({1}) semaforGuid({2})",
                                idRating, user, semaforGuid);

            ParameterCollection par = new ParameterCollection(db);
            par.AddLong("aIdRating", idRating);
            // The reason is fixed here rather than passed in, so every rating request is queued as
            // CREDIT_POLICY.
            par.AddString("aReason", EdlRequestReason.CREDIT_POLICY);
            par.AddString("aUser", user);
            par.AddString("aGuid", semaforGuid);

            db.ExecuteProcedure("EDL_Dispatching_pkg.SetRequestToQueueCP", par);
        }

        /// <summary>
        /// Runs after the queue procedures for one GUID. A failed HTTP call is logged and the loop
        /// continues, and the rows are deleted either way, so a failed notification is not sent
        /// again by a later pass.
        /// </summary>
        private static void CallSemafors(DBLib db, string semaforGuid) {
            System.Text.StringBuilder logText = new System.Text.StringBuilder();
            ParameterCollection par = new ParameterCollection(db);
            par.AddString("G", semaforGuid);
            // DISTINCT sends one notification per unique action, object and state combination. The
            // left join with NVL turns a row without a matching audit state into STATE_CODE 'NONE'
            // instead of dropping it.
            string sqlselect = @"SELECT DISTINCT S.ACTION_CODE, S.ID_OBJECT, NVL(T.CODE, 'NONE') STATE_CODE 
							FROM EDL_SHOW_STATE S
							LEFT JOIN EDL_APU.AUDIT_STATE T ON T.AUDIT_STATE_ID = S.AUDIT_STATE_ID
							WHERE S.OP_GUID = @G";
            DataTable tSemafors = db.GetDataTable(sqlselect, par);
            // Read once per pass; this is the base address that each query string is appended to.
            string urls = System.Configuration.ConfigurationManager.AppSettings["EDLSemaphorStateUrl"];
            foreach (DataRow semafor in tSemafors.Rows) {

                // The format skips argument {0}, so the trace holds only the query strings; the
                // GUID is logged once at the end of the method.
                logText.AppendFormat("\n ?actionCode={1}&semaphorState={2}&objectId={3}",
                semaforGuid, semafor["ACTION_CODE"], semafor["STATE_CODE"], semafor["ID_OBJECT"]);

                try {
                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(
                        string.Format("{0}?actionCode={1}&semaphorState={2}&objectId={3}",
                            urls, semafor["ACTION_CODE"], semafor["STATE_CODE"], semafor["ID_OBJECT"]));
                    // Only the request and its status matter: the response body is never read, and
                    // the using block disposes the response to release the connection.
                    using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
                    }
                } catch (Exception ex) {
                    log.Error("Problem web service url " + urls, ex);
                    dispLog.Error("Problem web service url " + urls, ex);
                }
            }

            // A new collection is built for the delete, so the select's parameters are not reused.
            par = new ParameterCollection(db);
            par.AddString("G", semaforGuid);
            string del = @"DELETE FROM EDL_SHOW_STATE WHERE OP_GUID = @G";
            db.ExecuteNonQuery(del, par);
            dispLog.DebugFormat("CallSemafors semaforGuid({0}){1}",
                                semaforGuid, logText.ToString());
        }

        /// <summary>
        /// Returns the GCC of the current limit version, the row whose SNAPSHOT_DATE is null.
        /// </summary>
        public static long GetGccIdByEdlVersionId(DBLib dB, object edlVersion) {

            // A null version gives long.MinValue as the "no id" result, and the database is not
            // queried.
            if (edlVersion == null) return long.MinValue;
            ParameterCollection par = new ParameterCollection(dB);
            par.AddLong("V", edlVersion);
            long gccId = dB.GetLongResult(@"SELECT GCC_ID FROM EDL_APU.LIMIT_VERSION WHERE SNAPSHOT_DATE IS NULL AND VERSION_ID = @V", par);

            return gccId;
        }
    }


    /// <summary>
    /// Each value is set explicitly, so adding or moving a member does not renumber the others.
    /// Members from ActualizeFolder on are grouped as EDL's own requests; the rest are reasons that
    /// come from ESS and related events.
    /// </summary>
    public enum EdlRequestReason {
        CREDIT_POLICY = 1     //Zapsáno nastavení hodnoty úvěrové politiky
        , EDL_L = 2           //Odeslána první žádost z ESS do EDL (dočasně nepoužito)
        , EDL_U = 3           //EDL upozornilo, že došlo k nějaké modifikaci procedury v rámci schvalovacího procesu (dočasně nepoužito)
        , ESS_APPROVE = 4     //Zapsáno “probrání a schválení” na klíčové úvěrové žádosti v ESS
        , ESS_ARL_U = 5       //Aktualizace vztahu ESS-£S2EDL-Gcc dat zapsaného v ESS.
        , ESS_DEL = 6         //Zrušení class_record záznamu v ESS NEBO zrušení procedure_folder_record v ESS
        , ESS_LIMIT_CD = 7    //Zapsáno nové použití limitu v ESS, nová čerpání aj.
        , ESS_LIMIT_DRAW = 8  //Přidán nebo zrušen snapshot_do, snapshot_od v ESS, tedy výplata čerpání v ESS
        , ESS_LIMIT_MOVE = 9
        , ESS_LIMIT_U = 10
        , ESS_NEXT = 11       //Zapsáno postoupení žádosti v ESS (Válida / Nevalida)
        , ESS_PARTNER_U = 12  //Aktualizace č. i pracovníka nebo prac. změněn
        , ESS_START = 13      //Zapsáno zahájení schválení u klíčové úvěrové žádosti v ESS
        , ESSK_DEL = 14       //Zrušení data_attribute záznamu v ESS
        , ESSK_ED = 15        //Zapsaný end_date atributu pro ESS kol.
        , ESSK_NAME = 16      //Zapsán nebo smazán název atributu pro ESS kol.
        , ESSK_U = 17         //Aktualizace ESS kol.
        , FUSION = 18         //Sloučení – reakce na klíčové změny GrpID, DealersGrpID, SubjectID
        , REQ_REQ = 19        //Zápis žádosti do procedure_record v ESS
        , REQ_RESP = 20       //žadatel potvrdil/odmítl žádost
        , SUBJECT = 21        //změna stavu zdrojového subjektu
        , TIMETEST = 22       //Časový test. Zpráva se nezpracuje, jen se zavolá semafor.
        , INITIAL = 23        //INIT plnění
        , REQ_RESPONDENT_U = 24
        //EDL: požadavky samotného EDL
        , ActualizeFolder = 25
        , CloseEdl = 26
        , RecountEdl = 27
        , EdlWait = 28
        , ReonOff = 29
        , AddEditCondition = 30
        , Export2FinalizationToA7Error = 31
        , AddEditSource = 32
        , RequestCounted = 33
        , SnapshotNext = 34
        , SchValue = 35
        , CloseCcCase = 36
        , RecountCcCase = 37
        , SaveCcCase = 38
        , HistoryChange = 39
        , CancelCcCase = 40
        , StornoAccepted = 41
        , TestSnapshotNext = 42
        , ActualizePartnerInfo = 43
        , AdEnd = 44
        , SchUpdate = 45
        , ActualizeGccAttr = 46
        , ActualizeSubjectAttr = 47
        , CreateAction = 48
    }
}
