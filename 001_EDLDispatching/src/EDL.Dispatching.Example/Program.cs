/*
 * Reads the ESSRCB connection string, opens a DBLib on it and uses the first argument to choose
 * one EdlDispatcher call. It then prints a confirmation or result and returns 0, or prints usage
 * and returns 2.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using cz.belletix.db;
using EDL.Dispatching;

namespace EDL.Dispatching.Example
{
    /// <summary>
    /// Queues EDL update requests as the ESS applications do, on the database of the ESSRCB connection string.
    ///   request &lt;reason&gt; &lt;gccIds&gt; [&lt;partnerIds&gt;]   SetRequest, e.g. request ESSK_U 100,110,0 1
    ///   subject &lt;gccId&gt; &lt;subjectId&gt;              SetRequestEsskSubject
    ///   creditpolicy &lt;ratingId&gt;                   SetRequestCreditPolicy
    ///   gcc [&lt;edlVersionId&gt;]                      GetGccIdByEdlVersionId
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Reads the log4net section of the application configuration before any database call
            // is made.
            log4net.Config.XmlConfigurator.Configure();
            var setting = ConfigurationManager.ConnectionStrings["ESSRCB"];
            DBLib db = DBLib.CreateDBLib(setting.ProviderName, string.Empty, setting.ConnectionString);
            // With no arguments the empty string falls through to the usage branch.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "request":
                    // Enum.Parse is case-sensitive here, so an unknown or wrongly cased reason
                    // name throws, as does a missing argument.
                    var reason = (EdlRequestReason)Enum.Parse(typeof(EdlRequestReason), args[1]);
                    EdlDispatcher.SetRequest(db, Ids(args, 2), Ids(args, 3), null, null, null, reason, Environment.UserName);
                    Console.WriteLine("SetRequest {0} done", reason);
                    return 0;
                case "subject":
                    EdlDispatcher.SetRequestEsskSubject(db, long.Parse(args[1]), long.Parse(args[2]), Environment.UserName);
                    Console.WriteLine("SetRequestEsskSubject done");
                    return 0;
                case "creditpolicy":
                    EdlDispatcher.SetRequestCreditPolicy(db, long.Parse(args[1]), Environment.UserName);
                    Console.WriteLine("SetRequestCreditPolicy done");
                    return 0;
                case "gcc":
                    // The edlVersionId is boxed as object; without it, null is passed.
                    Console.WriteLine(EdlDispatcher.GetGccIdByEdlVersionId(db, args.Length > 1 ? (object)long.Parse(args[1]) : null));
                    return 0;
                default:
                    Console.Error.WriteLine("usage: request <reason> <gccIds> [<partnerIds>] | subject <gccId> <subjectId> | creditpolicy <ratingId> | gcc [<edlVersionId>]");
                    return 2;
            }
        }

        /// <summary>
        /// Turns the comma list at the given position into ids, e.g. "100,110,0" gives [100, 110,
        /// 0]; returns null when that argument is absent, and a non-numeric or empty item throws
        /// FormatException.
        /// </summary>
        static List<long> Ids(string[] args, int index)
        {
            return args.Length > index ? args[index].Split(',').Select(long.Parse).ToList() : null;
        }
    }
}
