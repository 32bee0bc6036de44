// Stand-in for the company's Isor common library (NORSATIX.Isor.Common): the currency rates list and the mail service.
// Both work through the DBLib they are handed: the rates and the outbox are tables of the stand-in database (stubs/ess.sql).
using System;
using System.Data;
using cz.belletix.db;

namespace NORSATIX.Isor.Common.Lists
{
    public static class CurrencyRate
    {
        /// <summary>The EUR amount in CZK, at the EUR rate valid on the date.</summary>
        public static decimal GetEURInCZK(DBLib db, decimal amountEUR, DateTime date)
        {
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddDateTime("D", date);
            DataTable dt = db.GetDataTable("SELECT RATE FROM RM_CURRENCYRATE WHERE CURRENCY = 'EUR' AND @D BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC", pc);
            if (dt.Rows.Count == 0)
                throw new InvalidOperationException(string.Format("No EUR rate valid on {0:d}.", date));
            return Math.Round(amountEUR * Convert.ToDecimal(dt.Rows[0]["RATE"]), 2);
        }
    }
}

namespace NORSATIX.Isor.Common.Services
{
    public static class Mail
    {
        /// <summary>Puts the message into the outbox of the mail service; what failed is handed back in error.</summary>
        public static bool SendEmail(DBLib db, string subject, string body, string to, out Exception error)
        {
            error = null;
            try
            {
                if (string.IsNullOrEmpty(to))
                    throw new ArgumentException("The message has no recipient.", "to");
                ParameterCollection pc = new ParameterCollection(db);
                pc.AddString("S", subject);
                pc.AddString("B", body);
                pc.AddString("T", to);
                db.ExecuteNonQuery("INSERT INTO MAIL_OUTBOX (SUBJECT, BODY, RECIPIENTS, CREATED) VALUES (@S, @B, @T, SYSDATE)", pc);
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }
    }
}
