/*
 * Reads four named connection strings from the application configuration and creates DBLib
 * connections for two of them, ESSRCB and LM. All four settings are looked up before any
 * connection is created, so a missing or empty entry stops construction before any database work
 * starts.
 */
using System;
using System.Web;
using System.Configuration;
using cz.belletix.db;
using EdlModel;

namespace EDL.Factory.WinService
{
    public class Db
    {
        internal ConnectionStringSettings sESSRCB;
        internal ConnectionStringSettings sEDL;
        internal ConnectionStringSettings sDbEDL;
        internal ConnectionStringSettings sLM;


        public EdlEntities dbEDL;
        public DBLib dbESSRCB;
        public DBLib dbLM;

        /// <summary>
        /// A failure in DBLib.CreateDBLib is rethrown as a plain Exception whose message names the
        /// connection and repeats the inner message, with the original exception kept as
        /// InnerException.
        /// </summary>
        public Db()
        {
            sESSRCB = GetConnString("ESSRCB");
            sDbEDL = GetConnString("dbEDL");
            sEDL = GetConnString("EDL");
            sLM = GetConnString("LM");

            try
            {
                dbESSRCB = DBLib.CreateDBLib(sESSRCB.ProviderName, string.Empty, sESSRCB.ConnectionString);
            }
            catch (Exception dbEx)
            {
                throw new Exception("DB connection ESSRCB can not be created. " + dbEx.Message, dbEx);
            }

            try
            {
                dbLM = DBLib.CreateDBLib(sLM.ProviderName, string.Empty, sLM.ConnectionString);
            }
            catch (Exception dbEx)
            {
                throw new Exception("DB connection LM can not be created. " + dbEx.Message, dbEx);
            }
        }

        /// <summary>
        /// Throws when the name is absent from the connectionStrings section or its
        /// ConnectionString is null or empty, so an entry that has only a provider name is rejected
        /// too.
        /// </summary>
        protected ConnectionStringSettings GetConnString(string name)        {
            var setting = ConfigurationManager.ConnectionStrings[name];

            if (setting == null || string.IsNullOrEmpty(setting.ConnectionString))
                throw new Exception(string.Format("Connection string '{0}' must be specified in configuration file.", name));

            return setting;
        }
    }
}
