// Stand-in for ESS's libraries (cz.belletix.isor.Utils, cz.belletix.ISRCorporateBase) and for the client of the
// Subject Directory web service: the lookups EssFolders calls, done on the ESS tables of the stand-in database (stubs/ess.sql).
using System;
using System.Configuration;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.isor.Utils
{
    public static class Util
    {
        public static DateTime? GetNullableDate(object value)
        {
            return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
        }

        public static long? GetNullableLong(object value)
        {
            return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
        }
    }
}

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>The approval attribute document (C_APPATR/001).</summary>
    public class isrApprovalAttributeDoc
    {
        public object IndustryHeatMap;
        public object NextReviewDate;

        public isrApprovalAttributeDoc(DBLib db, long idDocument)
        {
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("ID", idDocument);
            DataTable dt = db.GetDataTable("SELECT INDUSTRYHEATMAP, NEXTREVIEWDATE FROM ID_APPROVALATTRIBUTE WHERE IDDOCUMENT = @ID", pc);
            if (dt.Rows.Count == 0)
                return;
            IndustryHeatMap = dt.Rows[0]["INDUSTRYHEATMAP"] == DBNull.Value ? null : dt.Rows[0]["INDUSTRYHEATMAP"];
            NextReviewDate = dt.Rows[0]["NEXTREVIEWDATE"];
        }
    }

    public static class isrFolder
    {
        /// <summary>The folder's current document of the type (0 when there is none).</summary>
        public static long GetFolderDocumentId(DBLib db, long idFolder, bool includeDeleted, string documentTypeCode)
        {
            return GetDocumentId(db, idFolder, null, documentTypeCode, includeDeleted);
        }

        /// <summary>The folder's document of the type approved with the procedure (0 when there is none).</summary>
        public static long GetApprovedDocumentId(DBLib db, long idFolder, long idApprovalProcedure, string documentTypeCode)
        {
            return GetDocumentId(db, idFolder, idApprovalProcedure, documentTypeCode, true);
        }

        private static long GetDocumentId(DBLib db, long idFolder, long? idApprovalProcedure, string documentTypeCode, bool includeDeleted)
        {
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("F", idFolder);
            pc.AddLong("P", idApprovalProcedure);
            pc.AddString("C", documentTypeCode);
            pc.AddInt("DEL", includeDeleted ? 1 : 0);
            long id = db.GetLongResult(@"SELECT MAX(D.IDDOCUMENT) FROM RM_DOCINFOLDER DIF
                JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DIF.IDDOCUMENT
                JOIN RM_DOCUMENTTYPE T ON T.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE
                WHERE DIF.IDFOLDER = @F AND T.CODE = @C AND (@DEL = 1 OR D.IDDOCUMENTSTATETYPE <> 4)
                AND (@P IS NULL OR D.IDAPPROVALPROCEDURE = @P)", pc);
            return id == long.MinValue ? 0 : id;
        }
    }

    public static class Lib
    {
        /// <summary>The name of the item of the list (ESS keeps the Czech names in RM_LIST.NAME).</summary>
        public static string GetListItemName(DBLib db, string listCode, object idListItem, string language)
        {
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddString("L", listCode);
            pc.AddLong("ID", idListItem);
            return db.GetResult("SELECT NAME FROM RM_LIST WHERE LISTTYPE = @L AND IDLIST = @ID", pc);
        }
    }

    /// <summary>Client of the Subject Directory web service: its data stand in a table of the stand-in database.</summary>
    public static class SubjebelleTix
    {
        public static SubjebelleTixService.Group GetSubjectMainGroup(string subjectId, string connectionString)
        {
            DBLib db = DBLib.CreateDBLib("Npgsql", string.Empty, connectionString ?? ConfigurationManager.ConnectionStrings["ESSRCB"].ConnectionString);
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddString("S", subjectId);
            DataTable dt = db.GetDataTable("SELECT GROUP_ID, NAME FROM SUBJECTDIRECTORY_APU.SUBJECT_MAIN_GROUP WHERE SUBJECT_ID = @S", pc);
            if (dt.Rows.Count == 0)
                return null;
            return new SubjebelleTixService.Group { Id = Convert.ToInt32(dt.Rows[0]["GROUP_ID"]), Name = dt.Rows[0]["NAME"].ToString() };
        }
    }

    public static class SubjebelleTixService
    {
        public class Group
        {
            public int Id;
            public string Name;
        }
    }
}
