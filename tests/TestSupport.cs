/*
 * Shared support for the tests. TestDb gives every test one database connection, and its Reset
 * truncates the application schemas and reloads fixture.sql. SemaphoreCalls runs a local HTTP
 * listener that records the semaphore calls it receives. Test parallelization is turned off for
 * the whole assembly, because all tests share this database and the listener's fixed port.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Threading;
using cz.belletix.db;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EDL.Tests
{
    /// <summary>The stand-in database, emptied and filled with fixture.sql before each test.</summary>
    public static class TestDb
    {
        /// <summary>
        /// Built once, from the ESSRCB connection string with the Npgsql provider, and shared by
        /// every test.
        /// </summary>
        public static readonly DBLib Db = DBLib.CreateDBLib("Npgsql", string.Empty, ConfigurationManager.ConnectionStrings["ESSRCB"].ConnectionString);

        static TestDb()
        {
            // Forces TimeTest's static constructor to run as soon as TestDb is first used.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(EDL.Factory.WinService.TimeTest).TypeHandle);
        }

        public static void Reset()
        {
            // Truncates every table of the five schemas except audit_state in one statement,
            // restarting identity sequences and cascading across foreign keys.
            Exec(@"DO $$ DECLARE t text; BEGIN
                SELECT string_agg(format('%I.%I', schemaname, tablename), ', ') INTO t FROM pg_tables
                WHERE schemaname IN ('essrcb', 'lm', 'edl_apu', 'subjectdirectory_apu', 'employeedirectory_apu') AND tablename <> 'audit_state';
                EXECUTE 'TRUNCATE ' || t || ' RESTART IDENTITY CASCADE'; END $$");
            Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixture.sql")));
            // The cache is process-wide, so a TimeTestDate left by an earlier test would otherwise
            // carry into the next.
            System.Web.HttpRuntime.Cache.Remove("TimeTestDate");
        }

        public static void Exec(string sql)
        {
            Db.ExecuteNonQuery(sql, null);
        }

        public static string Value(string sql)
        {
            return Db.GetResult(sql, null);
        }

        public static DataTable Table(string sql)
        {
            return Db.GetDataTable(sql, null);
        }
    }

    /// <summary>Receives the semaphore calls at the tests' EDLSemaphorStateUrl, as "actionCode/semaphorState/objectId";
    /// the first failFirst of them are answered 500.</summary>
    public sealed class SemaphoreCalls : IDisposable
    {
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        private readonly HttpListener listener = new HttpListener();

        public SemaphoreCalls(int failFirst = 0)
        {
            listener.Prefixes.Add("http://127.0.0.1:8090/");
            listener.Start();
            // A background thread never keeps the test process alive; it serves one request at a
            // time, in arrival order.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        var q = ctx.Request.QueryString;
                        Calls.Enqueue(q["actionCode"] + "/" + q["semaphorState"] + "/" + q["objectId"]);
                        // The count is read after the enqueue, so with failFirst 1 the first call
                        // gets 500 (count 1 is not above 1) and every later call gets 200.
                        ctx.Response.StatusCode = Calls.Count > failFirst ? 200 : 500;
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends the thread
            // through the empty catch.
            listener.Close();
        }
    }
}
