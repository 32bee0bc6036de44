/*
 * Decides at most once per day that the time test should run. It checks a date cached for one
 * hour, then falls back to counting today's TIME_TEST rows. A run is recorded by inserting a row
 * and caching today's date.
 */
using System;
using System.Collections.Generic;
using cz.belletix.db;

namespace EDL.Factory.WinService
{
	public class TimeTest
	{
		/// <summary>
		/// Under Mono the first use of HttpRuntime switches ConfigurationManager to the configuration of System.Web,
		/// which does not read the service's config file: the service's configuration is put back.
		/// </summary>
		static TimeTest()
		{
			var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			object serviceConfig = configSystem == null ? null : configSystem.GetValue(null);
			// This read serves only to trigger the first HttpRuntime use before the saved
			// configuration is restored.
			System.Web.HttpRuntime.Cache.Get("TimeTestDate");
			if (serviceConfig != null)
				configSystem.SetValue(null, serviceConfig);
		}

		internal static bool RunTimeTestToday(DBLib db)
		{
			object timeTest = System.Web.HttpRuntime.Cache.Get("TimeTestDate");
			if (timeTest == null)
			{
				string sql = @"SELECT COUNT(1)               
								FROM EDL_APU.TIME_TEST 
								WHERE TRUNC(EXECUTE_DATE) = TRUNC(SYSDATE)";
				// With no row today, the run is recorded and true is returned. Otherwise, caching
				// today means the next hour's calls skip this query.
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
				// A date cached on an earlier day, such as 23:30 yesterday checked at 00:10,
				// starts today's run without querying. Removal is required because Cache.Add does
				// not replace an existing key.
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
			// The row stores SYSDATE, which is the date that the count query compares by day.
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
