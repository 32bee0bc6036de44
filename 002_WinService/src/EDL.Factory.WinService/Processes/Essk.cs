/*
 * Loads one MNOZINOVY_SUBJEKT row by SUBJEKT_ID and maps it into an EsskGccInfo, including three
 * users (LPAM, RM, RA). Each user gets an id, a full name from a database function, and an
 * AUTHNAME from ED_EMPLOYEE. The AUTHNAME is reached through the user's RM_USERWSID mapping that
 * is valid at SYSDATE.
 */
using cz.belletix.db;
using System;
using System.Data;

namespace EDL.Factory.WinService
{
	public class Essk
	{
		public static EsskGccInfo GetGccInfo(DBLib db, long gccId)
		{
			// The joins are LEFT JOINs, so a user without a currently valid WSID mapping leaves
			// its *_CZA column null instead of dropping the row. If several mappings are valid,
			// the row repeats, and only the first row is read below.
			string sql = @"SELECT GCC.SUBJEKT_ID, GCC.CODE, GCC.NAZEV, GCC.COCONUT_CODE, GCC.RATINGMODEL, GCC.APPROVEDRATING, GCC.STATUS,
							   GCC.PRIMARYCARE_LPAM LPAM_ID, ESSRCB.RM_User_pkg.GetUserFullName(GCC.PRIMARYCARE_LPAM) LPAM, LPAME.AUTHNAME LPAM_CZA, 
							   GCC.PRIMARYCARE_RM RM_ID, ESSRCB.RM_User_pkg.GetUserFullName(GCC.PRIMARYCARE_RM) RM, RME.AUTHNAME RM_CZA, 
							   GCC.PRIMARYCARE_RA RA_ID, ESSRCB.RM_User_pkg.GetUserFullName(GCC.PRIMARYCARE_RA) RA, AE.AUTHNAME RA_CZA
						FROM MNOZINOVY_SUBJEKT GCC
						LEFT JOIN ESSRCB.RM_USERWSID LPAMW ON LPAMW.IDUSER = GCC.PRIMARYCARE_LPAM AND SYSDATE BETWEEN LPAMW.VALIDFROM AND LPAMW.VALIDTO
						LEFT JOIN EMPLOYEEDIRECTORY_APU.ED_EMPLOYEE LPAME ON LPAME.EMPLOYEE_ID = LPAMW.WSID    
						LEFT JOIN ESSRCB.RM_USERWSID RMW ON RMW.IDUSER = GCC.PRIMARYCARE_RM AND SYSDATE BETWEEN RMW.VALIDFROM AND RMW.VALIDTO
						LEFT JOIN EMPLOYEEDIRECTORY_APU.ED_EMPLOYEE RME ON RME.EMPLOYEE_ID = RMW.WSID    
						LEFT JOIN ESSRCB.RM_USERWSID AW ON AW.IDUSER = GCC.PRIMARYCARE_RA AND SYSDATE BETWEEN AW.VALIDFROM AND AW.VALIDTO
						LEFT JOIN EMPLOYEEDIRECTORY_APU.ED_EMPLOYEE AE ON AE.EMPLOYEE_ID = AW.WSID    
						LEFT JOIN ESSRCB.RM_USER RM ON RM.IDUSER = GCC.PRIMARYCARE_RM
						LEFT JOIN ESSRCB.RM_USER RA ON RA.IDUSER = GCC.PRIMARYCARE_RA
						WHERE GCC.SUBJEKT_ID = @GCCID";
			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("GCCID", gccId);
			DataTable dt = db.GetDataTable(sql, pc);
			// An unknown id throws with the id in the message, so callers never receive null.
			if (dt.Rows.Count == 0)
				throw new Exception(string.Format("GCC Id={0} not found in LM!", gccId));
			DataRow dr = dt.Rows[0];
			EsskGccInfo info = new EsskGccInfo();
			info.GccId = gccId;
			// STATUS must read exactly "1"; a null STATUS gives an empty string and so false.
			info.Exist = dr["STATUS"].ToString() == "1";
			info.GccCode = dr["CODE"].ToString();
			info.GccName = dr["NAZEV"].ToString();
			info.GccCoconut = dr["COCONUT_CODE"].ToString();
			// Raw column objects are passed on unconverted; they hold DBNull wherever a user's
			// join found nothing.
			info.GccUserLpam = new UserInfo(dr["LPAM_ID"], dr["LPAM"], dr["LPAM_CZA"]);
			info.GccUserRM = new UserInfo(dr["RM_ID"], dr["RM"], dr["RM_CZA"]);
			info.GccUserRA = new UserInfo(dr["RA_ID"], dr["RA"], dr["RA_CZA"]);
			info.GccRatingModel = dr["RATINGMODEL"].ToString();
			info.GccRating = dr["APPROVEDRATING"].ToString();
			return info;
		}
	}
}
