/*
 * Checks EDLFactory.ExecuteTimeTest against the fixture database. It checks which drawdown
 * versions are set to state 2 and which stay at 1, which GCCs get semaphore calls, and the
 * time_test row that is written. It also checks how limit versions are frozen for a GCC whose
 * queued request is in state 3. Edl builds one EDL chain per case, made of a limit version, its
 * link to an ESS folder and a drawdown version, and returns the drawdown id that State reads back.
 * Each test edits ESS data first, then runs the time test and compares states.
 */
using System.Collections.Generic;
using System.Linq;
using EDL.Factory.WinService;
using Xunit;

namespace EDL.Tests
{
    public class TimeTestTests
    {
        private readonly Db db;

        public TimeTestTests()
        {
            TestDb.Reset();
            db = new Db();
        }

        /// <summary>A current EDL of the GCC with one drawing of the ESS folder, whose drawdown version of the ESS limit is active.</summary>
        private static string Edl(long gccId, long essFolderId, long limitUid)
        {
            // Chained CTE inserts let one statement create the version, its folder link and its
            // drawdown, and return only the drawdown id as text.
            return TestDb.Value(string.Format(@"WITH l AS (INSERT INTO edl_apu.limit_version (version_number, gcc_id, audit_state_id, availability_date_manual, amount_manual, edl_arl_manual)
                    VALUES (1, {0}, 1, false, false, false) RETURNING limit_version_id),
                r AS (INSERT INTO edl_apu.edl_limit_vdrawdown_vrel (limit_version_id, ess_folder_id) SELECT limit_version_id, {1} FROM l RETURNING edl_limit_vdrawdown_vrel_id)
                INSERT INTO edl_apu.drawdown_version (edl_limit_vdrawdown_vrel_id, limit_uid) SELECT edl_limit_vdrawdown_vrel_id, {2} FROM r RETURNING drawdown_version_id",
                gccId, essFolderId, limitUid));
        }

        private static string State(string drawdownVersionId)
        {
            return TestDb.Value("SELECT drawdown_version_state_id FROM edl_apu.drawdown_version WHERE drawdown_version_id = " + drawdownVersionId);
        }

        private void ExecuteTimeTest()
        {
            new EDLFactory(db).ExecuteTimeTest(4, 1, 8);
        }

        [Fact]
        public void ExecuteTimeTest_OnceADay_DeactivatesOldApprovalsAndMaturedLimits_AndCallsTheirGccsSemaphores()
        {
            // Approval 600 dated six months back and limit 7000 matured three months ago set up
            // the two drawings expected to go to state 2.
            TestDb.Exec(@"UPDATE essrcb.rm_approvalprocedure SET dateapproval = LOCALTIMESTAMP - interval '6 months' WHERE idapprovalprocedure = 600;
                UPDATE essrcb.id_corplimitproperty SET maturity = LOCALTIMESTAMP - interval '3 months' WHERE limit_uid = 7000");
            // GCC 100 uses folder 60 and limit 7100, 110 uses folder 50 and the matured limit
            // 7000, and 120 uses folder 70 and limit 7200, with nothing changed.
            var oldApproval = Edl(100, 60, 7100);
            var matured = Edl(110, 50, 7000);
            var inBounds = Edl(120, 70, 7200);

            using (var semaphores = new SemaphoreCalls())
            {
                ExecuteTimeTest();

                Assert.Equal(new[] { "2", "2", "1" }, new[] { State(oldApproval), State(matured), State(inBounds) });
                Assert.Equal("1", TestDb.Value("SELECT COUNT(1) FROM edl_apu.time_test WHERE trunc(execute_date) = trunc(LOCALTIMESTAMP)"));
                // Only the GCCs whose drawing went to state 2, 100 and 110, get an OK call; 120
                // gets none, and nothing is queued.
                Assert.Equal(new[] { "GCC/OK/100", "GCC/OK/110" }, semaphores.Calls.OrderBy(c => c));
                Assert.Null(TestDb.Value("SELECT id_queue FROM edl_apu.dispatching_queue"));
            }

            // Re-activating every drawing and running again on the same day changes no state and
            // adds no time_test row, which is the once-a-day behaviour the test name refers to.
            TestDb.Exec("UPDATE edl_apu.drawdown_version SET drawdown_version_state_id = 1");
            ExecuteTimeTest();

            Assert.Equal("1", State(oldApproval));
            Assert.Equal("1", TestDb.Value("SELECT COUNT(1) FROM edl_apu.time_test"));
        }

        /// <summary>
        /// An insert date ten months back, on an existing or an added procedure, sets the drawing
        /// to 2. A DRAWDOWN task keeps it at 1, even against an old approval. A BUSSCOLL task does
        /// not keep it active once limit 7200 has matured.
        /// </summary>
        [Theory]
        [InlineData("UPDATE essrcb.rm_approvalprocedure SET dateinsert = LOCALTIMESTAMP - interval '10 months' WHERE idapprovalprocedure = 700", "2")]
        [InlineData("INSERT INTO essrcb.rm_approvalprocedure VALUES (690, 70, 11101, NULL, NULL, LOCALTIMESTAMP - interval '10 months')", "2")]
        [InlineData(@"INSERT INTO essrcb.rm_approvalprocedure VALUES (690, 70, 11101, NULL, NULL, LOCALTIMESTAMP - interval '10 months');
            INSERT INTO essrcb.rm_tasktype VALUES (1, 'DRAWDOWN'); INSERT INTO essrcb.rm_task VALUES (1, 2200, 1)", "1")]
        [InlineData(@"INSERT INTO essrcb.rm_approvalprocedure VALUES (690, 70, 11101, NULL, NULL, LOCALTIMESTAMP - interval '10 months');
            INSERT INTO essrcb.rm_tasktype VALUES (1, 'BUSSCOLL'); INSERT INTO essrcb.rm_task VALUES (1, 2200, 1);
            UPDATE essrcb.id_corplimitproperty SET maturity = LOCALTIMESTAMP - interval '3 months' WHERE limit_uid = 7200", "2")]
        [InlineData(@"UPDATE essrcb.rm_approvalprocedure SET dateapproval = LOCALTIMESTAMP - interval '6 months' WHERE idapprovalprocedure = 600;
            INSERT INTO essrcb.rm_tasktype VALUES (1, 'DRAWDOWN'); INSERT INTO essrcb.rm_task VALUES (1, 2100, 1)", "1")]
        public void ExecuteTimeTest_DeactivationRules(string essChange, string expectedState)
        {
            TestDb.Exec(essChange);
            // Only the last case mentions task 2100, so it checks the folder 60 and limit 7100
            // drawing; all other cases check folder 70 and limit 7200.
            var drawing = essChange.Contains("2100") ? Edl(100, 60, 7100) : Edl(100, 70, 7200);

            ExecuteTimeTest();

            Assert.Equal(expectedState, State(drawing));
        }

        [Fact]
        public void ExecuteTimeTest_FreezesTheEdlsOfAGccWithARequestInError()
        {
            // Both GCCs get an EDL, but only 100 gets a queued request, with request_state_id 3.
            Edl(100, 50, 7000);
            Edl(110, 50, 7000);
            TestDb.Exec("INSERT INTO edl_apu.dispatching_queue (gcc_id, request_reason, request_type, request_date, request_state_id) VALUES (100, 'ESS_NEXT', 'EDL', LOCALTIMESTAMP, 3)");

            ExecuteTimeTest();

            // Expects audit state 4 for GCC 100's limit version, while 110 keeps 1.
            Assert.Equal("100 4; 110 1", TestDb.Value("SELECT string_agg(gcc_id || ' ' || audit_state_id, '; ' ORDER BY gcc_id) FROM edl_apu.limit_version"));
        }
    }
}
