/*
 * Runs a Windows service that reads four integer settings at start, then, on a worker thread,
 * repeatedly waits a configured number of seconds and runs a time test and the next-request step
 * through a fresh EDLFactory built on the shared Db. The worker and OnStop share a manual-reset
 * event, and setting it ends both the wait and the loop. Failures at start or in any pass are
 * logged and also mailed to the configured recipient through the same Db.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using EDL.DbModel;
using EDL.Dispatching;
using log4net;
using NORSATIX.Isor.Common.Lists;
using NORSATIX.Isor.Common.Services;

namespace EDL.Factory.WinService
{
    public class EDLFactoryWinService : ServiceBase
    {
        #region variables
        private static readonly ILog log = LogManager.GetLogger("EDLWinService");
        #endregion

        #region class members
        protected System.Threading.Thread mThread;
        /// <summary>
        /// Unsignalled until OnStop sets it. ServiceMain waits on it between passes, so setting it
        /// both cuts the delay short and ends the loop.
        /// </summary>
        protected System.Threading.ManualResetEvent mShutDownEvent;

        /// <summary>
        /// Interval between passes, built from mWinServiceDelay as whole seconds.
        /// </summary>
        protected System.TimeSpan mDelay;
        protected int mWinServiceDelay;
        /// <summary>
        /// The three month counts are passed unchanged to ExecuteTimeTest on every pass.
        /// </summary>
        protected int mMonthsFromApprove;
        protected int mMonthsFromMaturity;
        protected int mMonthsFromCreate;

        /// <summary>
        /// Created once in OnStart and shared by every EDLFactory the loop creates and by the error
        /// mail.
        /// </summary>
        protected Db mDb;

        private System.ComponentModel.IContainer components = null;
        #endregion

        public EDLFactoryWinService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] aArgs)
        {
            log.Info("*** Start of Service ***");

            // Any exception below jumps to the catch before the worker thread is started, so no
            // pass runs; the error is logged and mailed instead.
            try
            {
                //load connections
                mDb = new Db();

                //mWinServiceDelay
                string lWinServiceDelay = ConfigurationManager.AppSettings["WinServiceDelay"];
                // Missing and empty keys are rejected here; other non-numeric text, including
                // whitespace, fails in Convert.ToInt32 and is reported as not an integer.
                if ((lWinServiceDelay == string.Empty) || (lWinServiceDelay == null))
                    throw new Exception("WinService Delay must be specified in configuration file.");
                try
                {
                    mWinServiceDelay = Convert.ToInt32(lWinServiceDelay);
                }
                catch (Exception)
                {
                    throw new Exception("WinService Delay must be integer number value.");
                }
                // For example, WinServiceDelay = 30 gives 30 seconds between the end of one pass
                // and the start of the next.
                mDelay = new System.TimeSpan(0, 0, 0, mWinServiceDelay);

                //mMonthsFromApprove
                string lMonthsFromApprove = ConfigurationManager.AppSettings["TimeTest_MonthsFromApprove"];
                if ((lMonthsFromApprove == string.Empty) || (lMonthsFromApprove == null))
                    throw new Exception("TimeTest_MonthsFromApprove must be specified in configuration file.");
                try
                {
                    mMonthsFromApprove = Convert.ToInt32(lMonthsFromApprove);
                }
                catch (Exception)
                {
                    throw new Exception("TimeTest_MonthsFromApprove must be integer number value.");
                }

                //mMonthsFromMaturity
                string lMonthsFromMaturity = ConfigurationManager.AppSettings["TimeTest_MonthsFromMaturity"];
                if ((lMonthsFromMaturity == string.Empty) || (lMonthsFromMaturity == null))
                    throw new Exception("TimeTest_MonthsFromMaturity must be specified in configuration file.");
                try
                {
                    mMonthsFromMaturity = Convert.ToInt32(lMonthsFromMaturity);
                }
                catch (Exception)
                {
                    throw new Exception("TimeTest_MonthsFromMaturity must be integer number value.");
                }

                //mMonthsFromCreate
                string lMonthsFromCreate = ConfigurationManager.AppSettings["TimeTest_MonthsFromCreate"];
                if ((lMonthsFromCreate == string.Empty) || (lMonthsFromCreate == null))
                    throw new Exception("TimeTest_MonthsFromCreate must be specified in configuration file.");
                try
                {
                    mMonthsFromCreate = Convert.ToInt32(lMonthsFromCreate);
                }
                catch (Exception)
                {
                    throw new Exception("TimeTest_MonthsFromCreate must be integer number value.");
                }

                //threads
                mShutDownEvent = new System.Threading.ManualResetEvent(false);
                // The event is created first because ServiceMain reads it on its very first
                // iteration.
                ThreadStart lThreadDelegate = new ThreadStart(ServiceMain);
                mThread = new Thread(lThreadDelegate);
                mThread.Start();
                log.Info("--- Thread for ServiceMain started ---");

                base.OnStart(aArgs);
            }
            catch (Exception e)
            {
                log.Error("ERROR ", e);
                // Mailing has its own try, so a failure there, such as mDb being null because Db
                // construction threw, is only logged and does not escape OnStart.
                try
                {
                    log.InfoFormat("Mail: Došlo k chybě {0} ve službě {1}, MailTo: {2}", e.Message, ConfigurationManager.AppSettings.Get("ServiceInstanceName"), ConfigurationManager.AppSettings.Get("ErrorSendTo"));
                    Exception lErrorMsg;
                    Mail.SendEmail(mDb.dbESSRCB, "Chyba EDL.Factory.WinService!", "Došlo k chybě " + e.Message + " ve službě " + ConfigurationManager.AppSettings.Get("ServiceInstanceName") + " \n" + e.ToString(), ConfigurationManager.AppSettings.Get("ErrorSendTo"), out lErrorMsg);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
        }

        protected override void OnStop()
        {
            // Both null checks cover a start that failed before the event or the thread was
            // created.
            if (mShutDownEvent != null)
                mShutDownEvent.Set();
            // Waits at most 10000 ms; if the current pass is still running after that, OnStop goes
            // on without it.
            if (mThread != null)
                mThread.Join(10000);

            log.Info("--- Stop of Sevice ---");

            base.OnStop();
        }

        protected void ServiceMain()
        {
            bool lExit = false;
            log.Info("--- SeviceMain started ---");

            // Declared outside the loop so the value ExecuteNextRequest writes back through ref
            // carries into the next pass; it starts at 0 each time the service starts.
            int lLastGccId = 0;

            while (true)
            {
                EDLFactory lEssFactory = null;
                try
                {
                    // Returns true as soon as OnStop sets the event, otherwise false after mDelay,
                    // so the delay also comes before the first pass.
                    lExit = mShutDownEvent.WaitOne(mDelay, true);
                    if (lExit) return;
                    // A new factory for each pass; only mDb and lLastGccId carry over between
                    // passes.
                    lEssFactory = new EDLFactory(mDb);
                    lEssFactory.ExecuteTimeTest(mMonthsFromApprove, mMonthsFromMaturity, mMonthsFromCreate);

                    // Runs only after ExecuteTimeTest has returned without throwing.
                    lEssFactory.ExecuteNextRequest(ref lLastGccId);
                }
                catch (Exception ex)
                {
                    // A failed pass does not end the loop; the next pass starts after the usual
                    // wait.
                    log.Error("ServiceMain - ", ex);
                    try
                    {
                        log.InfoFormat("Mail: Došlo k chybě {0} ve službě {1}, MailTo: {2}", ex.Message, ConfigurationManager.AppSettings.Get("ServiceInstanceName"), ConfigurationManager.AppSettings.Get("ErrorSendTo"));
                        Exception lErrorMsg;
                        Mail.SendEmail(mDb.dbESSRCB, "Chyba EDL.Factory.WinService!", "Došlo k chybě " + ex.Message + " ve službě " + ConfigurationManager.AppSettings.Get("ServiceInstanceName") + " \n" + ex.ToString(), ConfigurationManager.AppSettings.Get("ErrorSendTo"), out lErrorMsg);
                    }
                    catch (Exception lEx)
                    {
                        log.Error(lEx);
                    }
                }
            }
        }

        /// <summary>
        /// Cleaning
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Sets the service name from ServiceInstanceName, the same key named in the error mails.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = System.Configuration.ConfigurationManager.AppSettings.Get("ServiceInstanceName");
        }
        #endregion
    }
}
