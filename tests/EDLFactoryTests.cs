/*
 * xUnit tests that run EDLFactory.ExecuteNextRequest one queue loop at a time against a test
 * database, which is reset before each test. Each test queues requests, either through
 * EdlDispatcher.SetRequest or by a direct insert for GCC 100, and then may change ESS or LM rows
 * between loops. It then checks the current and snapshot limit_version rows, the drawings, the
 * change-state log, the queue states, the mail outbox and the recorded semaphore calls.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EDL.Dispatching;
using EDL.Factory.WinService;
using Xunit;

namespace EDL.Tests
{
    public class EDLFactoryTests
    {
        private readonly Db db;
        /// <summary>
        /// Passed by ref to every loop of one test, the way the service keeps it between loops; the
        /// missing-GCC test expects it to be 0 after a loop over an empty queue.
        /// </summary>
        private int cnt;

        public EDLFactoryTests()
        {
            // xUnit builds a new instance for each test, so every test starts from the same seed
            // data, and the reset runs before Db is created.
            TestDb.Reset();
            db = new Db();
        }

        /// <summary>One loop of the service: the next queued request, with the count the service keeps.</summary>
        private void Process()
        {
            new EDLFactory(db).ExecuteNextRequest(ref cnt);
        }

        private static DataRow CurrentLimit()
        {
            // Assert.Single fails the test unless GCC 100 has exactly one version whose
            // snapshot_date is null.
            var t = TestDb.Table("SELECT * FROM edl_apu.limit_version WHERE gcc_id = 100 AND snapshot_date IS NULL");
            Assert.Single(t.Rows);
            return t.Rows[0];
        }

        [Fact]
        public void ExecuteNextRequest_BuildsTheGccsEdlFromEssAndLm_AndCallsItsSemaphores()
        {
            EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100 }, null, 500, 50, null, EdlRequestReason.ESS_APPROVE, "tester");
            using (var semaphores = new SemaphoreCalls())
            {
                Process();

                var limit = CurrentLimit();
                Assert.Equal(7000L, limit["limit_uid"]);
                Assert.Equal("Skupina Alfa", limit["gcc_name"]);
                Assert.Equal("Jan Lpam", limit["lpam"]);
                Assert.Equal(1500m, limit["new_eur"]);
                Assert.Equal(37500m, limit["new_czk"]);
                Assert.Equal(30m, limit["rbigroup_limit_new_eur"]);
                Assert.Equal("Nízké riziko", limit["inhi_lomo"]);
                Assert.Equal(1500m, limit["actual_approved_edl_eur"]);
                Assert.Equal(300m, limit["depend_limits_sum_eur"]);
                // 700 is the sum of the new amounts of the two drawings checked below, 300 + 400.
                Assert.Equal(700m, limit["depend_limit_new_sum_eur"]);
                Assert.Equal(1, limit["audit_state_id"]);
                Assert.Equal("F60 1 Úvěr P1 300.00 Partner Jedna; F70 2 Úvěr P2 400.00 Partner Dva", TestDb.Value(
                    @"SELECT string_agg(concat_ws(' ', f.code, r.partner_id, d.limit_name, d.new_eur, p.name), '; ' ORDER BY f.code)
                      FROM edl_apu.edl_limit_vdrawdown_vrel r JOIN essrcb.rm_folder f ON f.idfolder = r.ess_folder_id
                      JOIN edl_apu.drawdown_version d ON d.edl_limit_vdrawdown_vrel_id = r.edl_limit_vdrawdown_vrel_id
                      JOIN edl_apu.edl_partner p ON p.drawdown_version_id = d.drawdown_version_id AND p.economically_dependent"));
                // Every queued row has reached state 4, so none is left waiting or in process.
                Assert.Equal("4", TestDb.Value("SELECT string_agg(DISTINCT request_state_id::text, ',') FROM edl_apu.dispatching_queue"));
                // The calls are sorted before comparing, so the order in which the semaphores are
                // called does not matter.
                Assert.Equal(new[] { "FOLDER/OK/50", "GCC/OK/100" }, semaphores.Calls.OrderBy(c => c));
            }
        }

        [Fact]
        public void ExecuteNextRequest_AFailedSemaphoreCall_DoesNotStopTheOthers()
        {
            EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100 }, null, 500, 50, null, EdlRequestReason.ESS_APPROVE, "tester");
            using (var semaphores = new SemaphoreCalls(1))
            {
                Process();

                Assert.Equal(new[] { "FOLDER/OK/50", "GCC/OK/100" }, semaphores.Calls.OrderBy(c => c));
            }
        }

        private static void Queue(string reason)
        {
            // Inserts a new request (state 1) whose reason is stored as the enum member's name in
            // text.
            TestDb.Exec(@"INSERT INTO edl_apu.dispatching_queue (gcc_id, request_reason, request_type, request_date, change_source, request_state_id)
                VALUES (100, '" + reason + "', 'EDL', LOCALTIMESTAMP, 'GCC 100', 1)");
        }

        [Fact]
        public void ExecuteNextRequest_RecountsTheCalculatorOnlyForARecountReason()
        {
            Queue("ActualizePartnerInfo");
            Process();
            // A non-recount reason leaves the calculator columns null.
            Assert.Equal(System.DBNull.Value, CurrentLimit()["actual_approved_edl_eur"]);

            Queue("ESS_LIMIT_U");
            Process();
            Assert.Equal(1500m, CurrentLimit()["actual_approved_edl_eur"]);
            // Worked log: the first loop wrote (1, 43) for ActualizePartnerInfo, and the
            // ESS_LIMIT_U loop wrote (1, 10) and then (2, 10).
            Assert.Equal("1 43 GCC G100; 1 10 GCC G100; 2 10 GCC G100", TestDb.Value(
                "SELECT string_agg(concat_ws(' ', change_type_id, request_reason_id, change_source), '; ' ORDER BY limit_version_change_state_id) FROM edl_apu.limit_version_change_state"));
        }

        [Fact]
        public void ExecuteNextRequest_SnapshotReason_StoresASnapshotBesideTheCurrentVersion()
        {
            Queue("ESS_APPROVE");
            Process();
            Queue("RecountEdl");
            Process();

            var current = CurrentLimit();
            var snapshot = TestDb.Table("SELECT * FROM edl_apu.limit_version WHERE snapshot_date IS NOT NULL").Rows.Cast<DataRow>().Single();
            Assert.Equal(current["version_id"], snapshot["version_id"]);
            Assert.NotEqual(current["limit_version_id"], snapshot["limit_version_id"]);
            // 27 is RecountEdl, the reason of the second loop; the first loop built the EDL.
            Assert.Equal(27, snapshot["snapshot_reason_id"]);
            Assert.Equal("GCC G100", snapshot["snapshot_source"]);
            Assert.Equal(1500m, snapshot["new_eur"]);
            // The drawings are copied with the snapshot, so the snapshot and the current version
            // each keep two.
            Assert.Equal("2", TestDb.Value("SELECT COUNT(1) FROM edl_apu.edl_limit_vdrawdown_vrel WHERE limit_version_id = " + snapshot["limit_version_id"]));
            Assert.Equal("2", TestDb.Value("SELECT COUNT(1) FROM edl_apu.edl_limit_vdrawdown_vrel WHERE limit_version_id = " + current["limit_version_id"]));
        }

        [Fact]
        public void ExecuteNextRequest_DrawingsWithoutAnEssEdlLimit_MakeAFictionalLimitThatTheNextEssLimitTakesOver()
        {
            // Setting state 4 on item 2000 removes the ESS EDL limit, so the drawings are left
            // with no limit.
            TestDb.Exec("UPDATE essrcb.rm_documentitem SET iddocumentitemstatetype = 4 WHERE iddocumentitem = 2000");
            Queue("ESS_DEL");
            Process();
            var fictional = CurrentLimit();
            Assert.Equal("Fiktivní EDL limit", fictional["limit_name"]);
            Assert.Equal(System.DBNull.Value, fictional["limit_uid"]);

            TestDb.Exec("UPDATE essrcb.rm_documentitem SET iddocumentitemstatetype = 1 WHERE iddocumentitem = 2000");
            Queue("ESS_APPROVE");
            Process();
            var limit = CurrentLimit();
            // The same limit_version_id shows that the ESS limit took over the fictional row
            // instead of adding a new one.
            Assert.Equal(fictional["limit_version_id"], limit["limit_version_id"]);
            Assert.Equal(7000L, limit["limit_uid"]);
        }

        [Fact]
        public void ExecuteNextRequest_SeveralNewEssLimits_OnlyOneTakesOverTheFictionalLimit()
        {
            TestDb.Exec("UPDATE essrcb.rm_documentitem SET iddocumentitemstatetype = 4 WHERE iddocumentitem = 2000");
            Queue("ESS_DEL");
            Process();

            TestDb.Exec(@"UPDATE essrcb.rm_documentitem SET iddocumentitemstatetype = 1 WHERE iddocumentitem = 2000;
                INSERT INTO essrcb.rm_documentitem VALUES (2002, 1000, 1, 1, 'EDL Beta');
                INSERT INTO essrcb.id_corplimitproperty VALUES (2002, 7001, 'EDL Beta', 1, LOCALTIMESTAMP + interval '1 year', NULL, NULL, 100, NULL)");
            Queue("ESS_APPROVE");
            Process();

            // Only one of the two new limits takes over the fictional row; the other gets its own
            // current row, so two current versions remain.
            Assert.Equal("7000,7001", TestDb.Value("SELECT string_agg(limit_uid::text, ',' ORDER BY limit_uid) FROM edl_apu.limit_version WHERE snapshot_date IS NULL"));
        }

        [Fact]
        public void ExecuteNextRequest_EndsTheEdlOfADeletedEssLimit()
        {
            Queue("ESS_APPROVE");
            Process();
            var limit = CurrentLimit();
            TestDb.Exec("UPDATE essrcb.rm_documentitem SET iddocumentitemstatetype = 4 WHERE iddocumentitem = 2000");
            Queue("ESS_DEL");
            Process();

            // The old version ends as a snapshot with reason 6 (ESS_DEL), and a fictional version
            // with a null limit_uid becomes current.
            Assert.Equal("6", TestDb.Value("SELECT snapshot_reason_id FROM edl_apu.limit_version WHERE snapshot_date IS NOT NULL AND limit_version_id = " + limit["limit_version_id"]));
            Assert.Equal(System.DBNull.Value, CurrentLimit()["limit_uid"]);
        }

        [Fact]
        public void ExecuteNextRequest_GccNoLongerActiveInLm_EndsAllItsEdls()
        {
            Queue("ESS_APPROVE");
            Process();
            // Status 2 makes GCC 100 inactive in LM; the SUBJECT request then ends its only
            // version, with reason 21.
            TestDb.Exec("UPDATE lm.mnozinovy_subjekt SET status = 2 WHERE subjekt_id = 100");
            Queue("SUBJECT");
            Process();

            Assert.Equal("0", TestDb.Value("SELECT COUNT(1) FROM edl_apu.limit_version WHERE snapshot_date IS NULL"));
            Assert.Equal("21", TestDb.Value("SELECT string_agg(snapshot_reason_id::text, ',') FROM edl_apu.limit_version"));
            Assert.Equal("4", TestDb.Value("SELECT string_agg(DISTINCT request_state_id::text, ',') FROM edl_apu.dispatching_queue"));
        }

        [Fact]
        public void ExecuteNextRequest_GccMissingInLm_EndsInErrorWithAMail_ThenTheEmptyQueueFreezesItsEdl()
        {
            Queue("ESS_APPROVE");
            Process();
            TestDb.Exec("DELETE FROM lm.mnozinovy_subjekt WHERE subjekt_id = 100");
            Queue("ESS_NEXT");
            using (var semaphores = new SemaphoreCalls())
            {
                Process();
                // The request that fails stays in the queue with state 3 and its message, and a
                // mail carrying the same text goes to the admin address.
                Assert.Equal("GCC Id=100 not found in LM!", TestDb.Value("SELECT error_msg FROM edl_apu.dispatching_queue WHERE request_state_id = 3"));
                Assert.Equal("edl-admin@localhost", TestDb.Value("SELECT recipients FROM essrcb.mail_outbox WHERE body LIKE '%GCC Id=100 not found in LM!%'"));

                // This loop finds the queue empty: the count drops to 0, the current EDL gets
                // audit state 4 and a FROZEN semaphore call is made.
                Process();
                Assert.Equal(0, cnt);
                Assert.Equal(4, CurrentLimit()["audit_state_id"]);
                Assert.Contains("GCC/FROZEN/100", semaphores.Calls);
            }
        }

        /// <summary>
        /// Raising a value of item 2200 to 2000 gives audit state 3; moving item 2000's
        /// availability to yesterday gives 2.
        /// </summary>
        [Theory]
        [InlineData("UPDATE essrcb.id_value SET numericvalue = 2000 WHERE iddocumentitem = 2200 AND idproperty = 2", 3)]
        [InlineData("UPDATE essrcb.id_corplimitproperty SET availability = LOCALTIMESTAMP - interval '1 day' WHERE iddocumentitem = 2000", 2)]
        public void ExecuteNextRequest_AuditState_MissingLimitsBeforeOutOfDate(string essChange, int auditState)
        {
            TestDb.Exec(essChange);
            Queue("ESS_APPROVE");
            Process();

            Assert.Equal(auditState, CurrentLimit()["audit_state_id"]);
        }
    }
}
