// Stand-in for the APS library: its Paradox tables, each a CSV file in the data folder of DatabaseConnection.
using APS.Objects.Misc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace APS.Objects.ParadoxTables
{
    public class CsvTable<T> : IDisposable where T : struct
    {
        private const string DateFormat = "yyyy-MM-dd";

        private readonly string path;
        private readonly string[] columns;
        private readonly List<T> rows = new List<T>();
        private int currentIndex = -1;
        private bool changed;

        protected CsvTable(string name)
        {
            path = Path.Combine(DatabaseConnection.DataFolder, name + ".csv");
            string[] lines = File.ReadAllLines(path);
            columns = lines[0].Split(',');
            foreach (string line in lines.Skip(1))
            {
                object row = new T();
                string[] values = line.Split(',');
                for (int i = 0; i < columns.Length; i++)
                {
                    PropertyInfo property = typeof(T).GetProperty(columns[i]);
                    property.SetValue(
                        row,
                        property.PropertyType == typeof(DateTime)
                            ? DateTime.ParseExact(values[i], DateFormat, CultureInfo.InvariantCulture)
                            : Convert.ChangeType(values[i], property.PropertyType, CultureInfo.InvariantCulture));
                }
                rows.Add((T)row);
            }
        }

        public bool ReadNextRow(ref T row)
        {
            if (currentIndex + 1 >= rows.Count) { return false; }
            currentIndex++;
            row = rows[currentIndex];
            return true;
        }

        public bool UpdateCurrentRow(T row)
        {
            rows[currentIndex] = row;
            changed = true;
            return true;
        }

        public bool DeleteCurrentRow()
        {
            rows.RemoveAt(currentIndex);
            currentIndex--;
            changed = true;
            return true;
        }

        public bool AppendRow(T row)
        {
            rows.Add(row);
            changed = true;
            return true;
        }

        private string FormatRow(T row)
        {
            return string.Join(
                ",",
                columns.Select(column => typeof(T).GetProperty(column).GetValue(row))
                    .Select(value => value is DateTime date
                        ? date.ToString(DateFormat, CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        public void Dispose()
        {
            if (changed)
            {
                File.WriteAllLines(
                    path,
                    new[] { string.Join(",", columns) }.Concat(rows.Select(FormatRow)));
            }
        }
    }

    public struct TransactionData
    {
        public int Id { get; set; }
        public int PatientId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime OriginalTransactionDate { get; set; }
    }

    public struct BankingData
    {
        public int IdField { get; set; }
        public string ReceiptNumber { get; set; }
        public DateTime TransactionDate { get; set; }
    }

    public struct IMCInvoiceData
    {
        public string InvoiceNumber { get; set; }
        public DateTime Date { get; set; }
    }

    public struct IMCProcessingReportClaimData
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime Date { get; set; }
    }

    public struct IMCProcessingReportServiceData
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime Date { get; set; }
    }

    public struct NextInvoiceNumberData
    {
        public string Type { get; set; }
        public long Number { get; set; }
    }

    public class TransactionTable : CsvTable<TransactionData>
    {
        public TransactionTable() : base("Transaction") { }
    }

    public class BankingTable : CsvTable<BankingData>
    {
        public BankingTable() : base("Banking") { }
    }

    public class IMCInvoiceTable : CsvTable<IMCInvoiceData>
    {
        public IMCInvoiceTable() : base("IMCInvoice") { }
    }

    public class IMCProcessingReportClaimTable : CsvTable<IMCProcessingReportClaimData>
    {
        public IMCProcessingReportClaimTable() : base("IMCProcessingReportClaim") { }
    }

    public class IMCProcessingReportServiceTable : CsvTable<IMCProcessingReportServiceData>
    {
        public IMCProcessingReportServiceTable() : base("IMCProcessingReportService") { }
    }

    public class NextInvoiceNumberTable : CsvTable<NextInvoiceNumberData>
    {
        public NextInvoiceNumberTable() : base("NextInvoiceNumber") { }
    }
}
