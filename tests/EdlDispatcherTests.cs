/*
 * Checks what EdlDispatcher writes to edl_apu.dispatching_queue and which semaphore calls it
 * makes, against a database reset from the fixture before each test. Each test calls one
 * dispatcher method, then compares the pending queue rows, flattened by Queue into one string,
 * with expected text. Where a SemaphoreCalls listener is open, the HTTP calls it recorded are
 * compared as action, state and object id. Calls for several GCCs are sorted before comparing,
 * since their order is not asserted.
 */
using System.Collections.Generic;
using System.Linq;
using EDL.Dispatching;
using log4net.Appender;
using Xunit;

namespace EDL.Tests
{
    public class EdlDispatcherTests
    {
        public EdlDispatcherTests()
        {
            TestDb.Reset();
        }

        private static string Queue()
        {
            // Flattens the queue rows whose request_state_id is 1 into "gcc type reason source"
            // entries in id_queue order, so a whole queue compares as one string; gives null when
            // no such row exists.
            return TestDb.Value("SELECT string_agg(gcc_id || ' ' || request_type || ' ' || request_reason || ' ' || change_source, '; ' ORDER BY id_queue) FROM edl_apu.dispatching_queue WHERE request_state_id = 1");
        }

        [Fact]
        public void SetRequest_QueuesGccCollateralAndPartnerRequests_ThenCallsEachGccSemaphoreOnce()
        {
            // Two versions of GCC 100, in audit states 1 and 2, set up the OUTOFDATE semaphore
            // call expected for 100, while 110, with no version, is expected to get NONE.
            TestDb.Exec(@"INSERT INTO edl_apu.limit_version (version_number, gcc_id, audit_state_id, availability_date_manual, amount_manual, edl_arl_manual)
                VALUES (1, 100, 1, false, false, false), (1, 100, 2, false, false, false)");
            using (var semaphores = new SemaphoreCalls())
            {
                // Procedure 500, folder 50 and limit 7000 are all given, and every expected row
                // carries LIMIT 7000 as its source; the GCC id 0 gets no row at all in the
                // expected queue.
                EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100, 0, 110 }, new List<long> { 1 }, 500, 50, 7000, EdlRequestReason.ESSK_U, "tester");

                // Expected order: EDL rows for 100 and 110, then a CC row for each GCC, then one
                // more EDL row for 100.
                Assert.Equal("100 EDL ESSK_U LIMIT 7000; 110 EDL ESSK_U LIMIT 7000; 100 CC ESSK_U GCC 100; 110 CC ESSK_U GCC 110; 100 EDL ESSK_U LIMIT 7000", Queue());
                Assert.Equal(new[] { "GCC/NONE/110", "GCC/OUTOFDATE/100" }, semaphores.Calls.OrderBy(c => c));
            }
            // The show state table must be empty once the call has returned.
            Assert.Equal("0", TestDb.Value("SELECT COUNT(1) FROM essrcb.edl_show_state"));
        }

        [Fact]
        public void SetRequest_ChangeSourceIsTheMostSpecificIdGiven()
        {
            // With no limit id, procedure 500 is taken as the source over folder 50; the next call
            // drops the procedure, so folder 50 becomes the source.
            EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100 }, null, 500, 50, null, EdlRequestReason.ESS_APPROVE, "tester");
            EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100 }, null, null, 50, null, EdlRequestReason.ESS_DEL, "tester");

            Assert.Equal("100 EDL ESS_APPROVE PROCEDURE 500; 100 EDL ESS_DEL FOLDER 50", Queue());
        }

        [Fact]
        public void SetRequest_TimeTestQueuesNothingButCallsTheSemaphore()
        {
            using (var semaphores = new SemaphoreCalls())
            {
                EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100 }, null, null, null, null, EdlRequestReason.TIMETEST, "TimeTest");

                // Null here means no pending row exists, because Queue's string_agg has nothing to
                // aggregate.
                Assert.Null(Queue());
                Assert.Equal(new[] { "GCC/NONE/100" }, semaphores.Calls);
            }
        }

        [Fact]
        public void SetRequest_AFailedSemaphoreCall_DoesNotStopTheOthers()
        {
            // The first call is answered 500, and the assertion still expects both GCCs to have
            // been called.
            using (var semaphores = new SemaphoreCalls(1))
            {
                EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100, 110 }, null, null, null, null, EdlRequestReason.TIMETEST, "TimeTest");

                Assert.Equal(new[] { "GCC/NONE/100", "GCC/NONE/110" }, semaphores.Calls.OrderBy(c => c));
            }
        }

        [Fact]
        public void SetRequest_WithoutTheReceiver_StillQueuesLogsTheProblemAndEmptiesTheSemaphores()
        {
            // No listener is opened in this test, so the semaphore URL cannot be reached; the
            // memory appender catches the problem that gets logged.
            var logged = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(logged);

            EdlDispatcher.SetRequest(TestDb.Db, new List<long> { 100 }, null, null, null, null, EdlRequestReason.ESS_START, "tester");

            Assert.Equal("100 EDL ESS_START GCC 100", Queue());
            Assert.Contains(logged.GetEvents(), e => e.RenderedMessage.StartsWith("Problem web service url"));
            Assert.Equal("0", TestDb.Value("SELECT COUNT(1) FROM essrcb.edl_show_state"));
            // Resets log4net so the memory appender does not stay attached for later tests.
            log4net.LogManager.ResetConfiguration();
        }

        [Fact]
        public void SetRequestEsskSubject_QueuesTheGccAndEachGccOfTheSubject()
        {
            using (var semaphores = new SemaphoreCalls())
            {
                // In the fixture, subject 201 yields GCC 100 besides the given 110, so both get
                // ESSK_ED rows and calls, with 110's row queued first.
                EdlDispatcher.SetRequestEsskSubject(TestDb.Db, 110, 201, "tester");

                Assert.Equal("110 EDL ESSK_ED GCC 110; 100 EDL ESSK_ED GCC 100", Queue());
                Assert.Equal(new[] { "GCC/NONE/100", "GCC/NONE/110" }, semaphores.Calls.OrderBy(c => c));
            }
        }

        [Fact]
        public void SetRequestCreditPolicy_QueuesTheGccOfTheRatingsFolder()
        {
            // Ratings folder 1 resolves to GCC 100 in the fixture.
            EdlDispatcher.SetRequestCreditPolicy(TestDb.Db, 1, "tester");

            Assert.Equal("100 EDL CREDIT_POLICY GCC 100", Queue());
        }

        [Fact]
        public void GetGccIdByEdlVersionId_GivesTheGccOfTheCurrentVersion()
        {
            // Both rows share version_id 77; the row with no snapshot_date, GCC 100, is the one
            // expected, not the snapshotted 110.
            TestDb.Exec(@"INSERT INTO edl_apu.limit_version (version_id, version_number, gcc_id, audit_state_id, availability_date_manual, amount_manual, edl_arl_manual, snapshot_date)
                VALUES (77, 1, 110, 1, false, false, false, LOCALTIMESTAMP), (77, 1, 100, 1, false, false, false, NULL)");

            Assert.Equal(100, EdlDispatcher.GetGccIdByEdlVersionId(TestDb.Db, 77L));
            // A null id gives long.MinValue rather than throwing.
            Assert.Equal(long.MinValue, EdlDispatcher.GetGccIdByEdlVersionId(TestDb.Db, null));
        }
    }
}
