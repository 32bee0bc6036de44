using System;
using System.Collections.Generic;
using cz.belletix.db;

namespace EDL.Factory.WinService
{
	public class TimeTest
	{
		internal static bool RunTimeTestToday(DBLib db)
		{
			object timeTest = System.Web.HttpRuntime.Cache.Get("TimeTestDate");
			if (timeTest == null)
			{
				string sql = @"SELECT COUNT(1)               
								FROM EDL_APU.TIME_TEST 
								WHERE TRUNC(EXECUTE_DATE) = TRUNC(SYSDATE)";
				if (db.GetLongResult(sql, (ParameterCollection)null) == 0)
				{
					SetTimeTest(db);
					return true;
				}
				else
				{
					System.Web.HttpRuntime.Cache.Add
						("TimeTestDate", DateTime.Today, 
						null, DateTime.Now.AddHours(1), 
						System.Web.Caching.Cache.NoSlidingExpiration, 
						System.Web.Caching.CacheItemPriority.Normal, 
						null);
				}
			}
			else
			{
				if ((DateTime)timeTest < DateTime.Today)
				{
					System.Web.HttpRuntime.Cache.Remove("TimeTestDate");
					SetTimeTest(db);
					return true;
				}
			}
			return false;
		}

		private static void SetTimeTest(DBLib db)
		{
			string sql = @"INSERT INTO EDL_APU.TIME_TEST VALUES (SYSDATE)";
			db.ExecuteNonQuery(sql, (ParameterCollection)null);
			System.Web.HttpRuntime.Cache.Add
				("TimeTestDate", DateTime.Today,
				null, DateTime.Now.AddHours(1),
				System.Web.Caching.Cache.NoSlidingExpiration,
				System.Web.Caching.CacheItemPriority.Normal,
				null);
		}
	}
}
