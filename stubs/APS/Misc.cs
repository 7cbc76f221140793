// Stand-in for the APS library: the database connection and the next-invoice-number counter.
using APS.Objects.ParadoxTables;
using APS.Objects.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace APS.Objects.Misc
{
    public class DatabaseConnection : IDisposable
    {
        public static string DataFolder { get; private set; } = ".";

        public DatabaseConnection()
        {
            DataFolder = Environment.GetEnvironmentVariable("APS_DATA") ?? ".";
        }

        public void Dispose()
        {
        }
    }

    public static class NextInvoiceNumber
    {
        public enum InvoiceNumberType
        {
            Invoice
        }

        private static long StoredNumber(InvoiceNumberType type, long? newNumber = null)
        {
            using (var table = new NextInvoiceNumberTable())
            {
                NextInvoiceNumberData row = new NextInvoiceNumberData();
                while (table.ReadNextRow(ref row))
                {
                    if (row.Type == type.ToString())
                    {
                        if (newNumber.HasValue)
                        {
                            row.Number = newNumber.Value;
                            table.UpdateCurrentRow(row);
                        }

                        return row.Number;
                    }
                }
            }

            throw new KeyNotFoundException("NextInvoiceNumber has no row of type " + type);
        }

        public static string GetNextIncrementedInvoiceNumber(InvoiceNumberType type)
        {
            return (StoredNumber(type) + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static void SetNextInvoiceNumber(InvoiceNumberType type, string number)
        {
            StoredNumber(type, long.Parse(number, CultureInfo.InvariantCulture));
        }

        public static void CheckAndFixMaxInvoiceNumber(InvoiceNumberType type)
        {
            List<long> numbers = TransactionList.LoadAllPrivateData()
                .Select(tran => long.TryParse(
                    tran.InvoiceNumber, NumberStyles.None, CultureInfo.InvariantCulture, out long number)
                        ? number
                        : -1)
                .Where(number => number >= 0)
                .ToList();

            if (numbers.Any() && StoredNumber(type) <= numbers.Max())
            {
                StoredNumber(type, numbers.Max() + 1);
            }
        }
    }
}
