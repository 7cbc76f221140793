// Stand-in for the APS library: the transaction object and its list.
using APS.Objects.ParadoxTables;
using System;
using System.Collections.Generic;

namespace APS.Objects.Tables
{
    public class Transaction
    {
        public Transaction(TransactionData data)
        {
            InvoiceNumber = data.InvoiceNumber;
            PatientId = data.PatientId;
            OriginalTransactionDate = data.OriginalTransactionDate;
        }

        public string InvoiceNumber { get; }

        public int PatientId { get; }

        public DateTime OriginalTransactionDate { get; }
    }

    public static class TransactionList
    {
        public static IEnumerable<TransactionData> LoadAllPrivateData()
        {
            var rows = new List<TransactionData>();
            using (var table = new TransactionTable())
            {
                TransactionData row = new TransactionData();
                while (table.ReadNextRow(ref row))
                {
                    rows.Add(row);
                }
            }

            return rows;
        }
    }
}
