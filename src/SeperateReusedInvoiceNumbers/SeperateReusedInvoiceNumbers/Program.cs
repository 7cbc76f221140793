/*
 * A console tool that finds invoice numbers shared by transactions lying too far apart in time,
 * then gives the later ones fresh numbers. It reads every transaction into memory, groups them by
 * invoice number and keeps the groups whose original dates span more than a day threshold taken
 * from the first argument. A second pass over the live transaction table renumbers the qualifying
 * rows and records each old-to-new mapping. That mapping then drives matching edits to banking
 * receipts and the three IMC tables, so those tables only change for numbers actually renumbered
 * in transactions.
 */
using APS.Objects.Misc;
using APS.Objects.ParadoxTables;
using APS.Objects.Tables;
using APS.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeperateReusedInvoiceNumbers
{
    /// <summary>
    /// Holds the whole run in Main, with two small helpers for timestamped console output and date
    /// spans.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Prefixes each message with the local time down to milliseconds; when waitForEnter is
        /// true it blocks until the user presses Enter.
        /// </summary>
        private static void WriteLine(string str, bool waitForEnter = false) 
        {
            System.Console.WriteLine(
                string.Format(
                    "{0} - {1}", 
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"),
                    str));

            if (waitForEnter) { System.Console.ReadLine(); }
        }

        /// <summary>
        /// Returns latest minus earliest original date in the group, enumerating it twice. A group
        /// of one transaction yields zero, which can never exceed the threshold because that is at
        /// least one day.
        /// </summary>
        private static TimeSpan OriginalTransactionDateRange(IEnumerable<Transaction> grp)
        {
            return 
                grp.Max(t => t.OriginalTransactionDate) 
                - grp.Min(t => t.OriginalTransactionDate);
        }

        /// <summary>
        /// Always returns 0, whether or not any rows were changed or updates failed.
        /// </summary>
        public static int Main(string[] args)
        {
            WriteLine(
                "THIS IS AN EXPERIMENTAL UTILITY FOR SEPERATING INVOICE NUMBERS THAT " +
                "HAVE BEEN RE-USED INADVERTANTLY. PRESS ENTER TO CONTINUE OR CTRL+C TO CLOSE.");
            // Pauses before any database work so the run can be abandoned with Ctrl+C.
            System.Console.ReadLine();

            // Threshold in days. A non-numeric first argument leaves 365, and a parsed value of
            // zero or less is raised to 1, so "-5" becomes 1 day.
            int daysPriorVariance = 365;
            if (args.Length > 0)
            {
                if (int.TryParse(args[0], out int parsedDays))
                {
                    daysPriorVariance = parsedDays;
                    if (daysPriorVariance < 1) { daysPriorVariance = 1; }
                }
            }

            // Declared outside the connection block so the loaded list is still available after
            // that connection is disposed.
            IEnumerable<Transaction> transactions;

            WriteLine("READING DATABASE.");
            using (new DatabaseConnection())
            {
                WriteLine("FIXING MAX INVOICE NUMBER.");
                // Runs before transactions are read, so the stored invoice counter is checked
                // before any new numbers are drawn from it later.
                NextInvoiceNumber.CheckAndFixMaxInvoiceNumber(
                    NextInvoiceNumber.InvoiceNumberType.Invoice);

                WriteLine("READING TRANSACTIONS.");
                // ToList forces the whole load while the connection is still open, wrapping each
                // raw row in a Transaction.
                transactions =
                    TransactionList.LoadAllPrivateData()
                    .Select(tDat => new Transaction(tDat))
                    .ToList();
            }

            if (transactions.Any())
            {
                TimeSpan minDateVariance = new TimeSpan(daysPriorVariance, 0, 0, 0);

                WriteLine(
                    string.Format(
                        "FINDING REUSED INVOICE NUMBERS WITH VARIANCE OF AT LEAST {0}.",
                        minDateVariance.ToHumanReadableString()));
                // Each group holds every transaction carrying one invoice number, in load order.
                var invNumGroups = transactions.GroupBy(t => t.InvoiceNumber).ToList();
                // The comparison is strict: with a 365-day threshold, dates spanning exactly 365
                // days are skipped and 366 days qualify.
                var invGroupsFilteredByDateVariance =
                    invNumGroups.Where(
                        grp => OriginalTransactionDateRange(grp) > minDateVariance)
                    .ToList();

                // For each flagged number, keeps the patient of the group's first loaded
                // transaction and the earliest original date. Every later comparison measures from
                // that earliest date.
                Dictionary<string, Tuple<int, DateTime>> invNumsWithFirstPatIdDate =
                    invGroupsFilteredByDateVariance.ToDictionary(
                        grp => grp.Key, 
                        grp => new Tuple<int, DateTime>(
                            grp.First().PatientId, 
                            grp.Min(t => t.OriginalTransactionDate)));

                if (invNumsWithFirstPatIdDate.Any())
                {
                    WriteLine("PROCESSING REUSED INVOICE NUMBERS.");

                    // A fresh connection for the write phase; all table edits below happen inside
                    // it.
                    using (new DatabaseConnection())
                    {
                        // Maps an old invoice number to the new number it was given and the
                        // earliest original date of its group. It is filled only after a
                        // transaction row is successfully updated.
                        var changedInvoiceNumbers = new Dictionary<string, Tuple<string, DateTime>>();

                        WriteLine("CHANGING TRANSACTIONS.");
                        // The NextInvoiceNumberTable is kept open for the whole transaction scan,
                        // during which new numbers are drawn and stored.
                        using (new NextInvoiceNumberTable())
                        {
                            using (var transactionTable = new TransactionTable())
                            {
                                // One buffer is reused for every row, filled in place by
                                // ReadNextRow through the ref parameter.
                                TransactionData tran = new TransactionData();

                                while (transactionTable.ReadNextRow(ref tran))
                                {
                                    string invNum = tran.InvoiceNumber;
                                    int thisPatId = tran.PatientId;
                                    DateTime thisDate = tran.OriginalTransactionDate;
                                    if (invNumsWithFirstPatIdDate.ContainsKey(invNum))
                                    {
                                        int firstPatId = invNumsWithFirstPatIdDate[invNum].Item1;
                                        DateTime firstTranDate = invNumsWithFirstPatIdDate[invNum].Item2;
                                        // A row is moved only when it is past the threshold from
                                        // the earliest date and belongs to a different patient.
                                        // Example with 365 days: earliest day 0, a row on day 400
                                        // for another patient is renumbered, while a row on day
                                        // 400 for the first patient keeps its number.
                                        if (
                                            thisDate - firstTranDate > minDateVariance
                                            && thisPatId != firstPatId)
                                        {
                                            string newInvNum = string.Empty;

                                            // Reuses the number already given to this old invoice,
                                            // so every qualifying row of one old number ends up
                                            // sharing a single new number.
                                            if (changedInvoiceNumbers.ContainsKey(invNum))
                                            {
                                                newInvNum = changedInvoiceNumbers[invNum].Item1;
                                            }

                                            if (string.IsNullOrEmpty(newInvNum))
                                            {
                                                // Draws the next number and stores it straight away
                                                // as the counter's new value, so the next draw gives
                                                // a different number.
                                                newInvNum = NextInvoiceNumber.GetNextIncrementedInvoiceNumber(
                                                    NextInvoiceNumber.InvoiceNumberType.Invoice);
                                                NextInvoiceNumber.SetNextInvoiceNumber(
                                                    NextInvoiceNumber.InvoiceNumberType.Invoice, 
                                                    newInvNum);
                                            }

                                            if (!string.IsNullOrEmpty(newInvNum))
                                            {
                                                tran.InvoiceNumber = newInvNum;

                                                // The mapping is written only on the first
                                                // successful update for an old number; a failed
                                                // update just logs the row id and the old number.
                                                if (transactionTable.UpdateCurrentRow(tran))
                                                {
                                                    if (!changedInvoiceNumbers.ContainsKey(invNum))
                                                    {
                                                        changedInvoiceNumbers.Add(
                                                            invNum,
                                                            new Tuple<string, DateTime>(
                                                                newInvNum, 
                                                                firstTranDate));
                                                    }
                                                }
                                                else
                                                {
                                                    WriteLine(
                                                        string.Format(
                                                            "FAILED TO UPDATE TRANID: {0} INVNUM: {1}",
                                                            tran.Id,
                                                            invNum));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // After the scan, draws and stores the incremented number once more.
                            // This runs even when no row was renumbered.
                            NextInvoiceNumber.SetNextInvoiceNumber(
                                NextInvoiceNumber.InvoiceNumberType.Invoice, 
                                NextInvoiceNumber.GetNextIncrementedInvoiceNumber(
                                    NextInvoiceNumber.InvoiceNumberType.Invoice));
                        }

                        WriteLine("CHANGING BANKING.");
                        using (var bankingTable = new BankingTable())
                        {
                            BankingData banking = new BankingData();
                            while (bankingTable.ReadNextRow(ref banking))
                            {
                                string recNum = banking.ReceiptNumber;
                                DateTime transDate = banking.TransactionDate;
                                // Receipt numbers are matched against the old invoice numbers that
                                // were actually renumbered in transactions.
                                if (changedInvoiceNumbers.ContainsKey(recNum))
                                {
                                    string newRecNum = changedInvoiceNumbers[recNum].Item1;
                                    DateTime originalRecDate = changedInvoiceNumbers[recNum].Item2;
                                    // Banking rows use the same strict day threshold from the
                                    // earliest transaction date, but with no patient test, so any
                                    // late receipt under an old number moves to the new one.
                                    if (transDate - originalRecDate > minDateVariance)
                                    {
                                        banking.ReceiptNumber = newRecNum;
                                    
                                        if (!bankingTable.UpdateCurrentRow(banking))
                                        {
                                            WriteLine(
                                                string.Format(
                                                    "FAILED TO UPDATE BANKID: {0} RECNUM: {1} NEWRECNUM: {2}",
                                                    banking.IdField,
                                                    recNum,
                                                    newRecNum));
                                        }
                                    }
                                }
                            }
                        }

                        WriteLine("CHANGING IMCs.");
                        using (var imcInvoiceTable = new IMCInvoiceTable())
                        {
                            IMCInvoiceData imc = new IMCInvoiceData();
                            // Matching IMC invoice rows are collected here and deleted from the
                            // table rather than updated in place.
                            var imcsToAdd = new List<IMCInvoiceData>();
                            while (imcInvoiceTable.ReadNextRow(ref imc))
                            {
                                string oldInvNum = imc.InvoiceNumber;
                                DateTime imcDate = imc.Date;
                                if (changedInvoiceNumbers.ContainsKey(oldInvNum))
                                {
                                    string newInvNum = changedInvoiceNumbers[oldInvNum].Item1;
                                    DateTime firstInvDate = changedInvoiceNumbers[oldInvNum].Item2;
                                    // Same strict threshold as banking, measured from the IMC
                                    // row's own date.
                                    if (imcDate - firstInvDate > minDateVariance)
                                    {
                                        imc.InvoiceNumber = newInvNum;
                                        imcsToAdd.Add(imc);

                                        // A failed delete is logged, yet the row stays in the list
                                        // to be appended.
                                        if (!imcInvoiceTable.DeleteCurrentRow())
                                        {
                                            WriteLine(
                                                string.Format(
                                                    "FAILED TO DELETE IMCINVNUM: {0} NEWINVNUM: {1}",
                                                    oldInvNum,
                                                    newInvNum));
                                        }
                                    }
                                }
                            }

                            // The changed rows are appended only after the scan over the table has
                            // finished.
                            foreach (var imcToAdd in imcsToAdd)
                            {
                                imcInvoiceTable.AppendRow(imcToAdd);
                            }
                        }

                        // Processing-report claims get the same date test as the IMC invoices but
                        // are updated in place.
                        using (var imcClaimTable = new IMCProcessingReportClaimTable())
                        {
                            IMCProcessingReportClaimData imcRepClaim = 
                                new IMCProcessingReportClaimData();
                            while (imcClaimTable.ReadNextRow(ref imcRepClaim))
                            {
                                string oldInvNum = imcRepClaim.InvoiceNumber;
                                DateTime imcRepClaimDate = imcRepClaim.Date;
                                if (changedInvoiceNumbers.ContainsKey(oldInvNum))
                                {
                                    string newInvNum = changedInvoiceNumbers[oldInvNum].Item1;
                                    DateTime firstInvDate = changedInvoiceNumbers[oldInvNum].Item2;
                                    if (imcRepClaimDate - firstInvDate > minDateVariance)
                                    {
                                        imcRepClaim.InvoiceNumber = newInvNum;

                                        if (!imcClaimTable.UpdateCurrentRow(imcRepClaim))
                                        {
                                            WriteLine(
                                                string.Format(
                                                    "FAILED TO UPDATE IMCREPCLAIMID: {0} INVNUM: {1} NEWINVNUM: {2}",
                                                    imcRepClaim.Id,
                                                    oldInvNum,
                                                    newInvNum));
                                        }
                                    }
                                }
                            }
                        }

                        // Processing-report services follow the same rule as the claims: matched
                        // on the old number, moved when past the threshold, updated in place.
                        using (var imcServiceTable = new IMCProcessingReportServiceTable())
                        {
                            IMCProcessingReportServiceData imcRepServ = 
                                new IMCProcessingReportServiceData();
                            while (imcServiceTable.ReadNextRow(ref imcRepServ))
                            {
                                string oldInvNum = imcRepServ.InvoiceNumber;
                                DateTime imcRepServDate = imcRepServ.Date;
                                if (changedInvoiceNumbers.ContainsKey(oldInvNum))
                                {
                                    string newInvNum = changedInvoiceNumbers[oldInvNum].Item1;
                                    DateTime firstInvDate = changedInvoiceNumbers[oldInvNum].Item2;
                                    if (imcRepServDate - firstInvDate > minDateVariance)
                                    {
                                        imcRepServ.InvoiceNumber = newInvNum;

                                        if (!imcServiceTable.UpdateCurrentRow(imcRepServ))
                                        {
                                            WriteLine(
                                                string.Format(
                                                    "FAILED TO UPDATE IMCREPSERVID: {0} INVNUM: {1} NEWINVNUM: {2}",
                                                    imcRepServ.Id,
                                                    oldInvNum,
                                                    newInvNum));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached when transactions loaded but no invoice number spans more than the
                    // threshold.
                    WriteLine("NO REUSED INVOICE NUMBERS.");
                }
            }
            else
            {
                // Reached when the load returned no transactions at all; nothing is written in
                // that case.
                WriteLine("COULD NOT READ TRANSACTIONS.");
            }

            // Waits for Enter so the log stays visible before the window closes.
            WriteLine("PRESS ENTER TO CLOSE.", waitForEnter: true);

            return 0;
        }
    }
}
