/*
 * Runs Program.Main against a private temp copy of the sample CSV tables and checks which invoice
 * numbers it rewrites. CopySampleData builds the copy. Run points APS_DATA at it, feeds console
 * input, captures the output and asserts exit code 0. Column then reads fields back for the
 * assertions, and each test deletes its folder last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SeperateReusedInvoiceNumbers.Tests
{
    // APS_DATA and Console belong to the whole process, so every test stays in this one class.
    public class ProgramTests
    {
        private static string CopySampleData()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a fresh folder
            // and a test's edits never reach the sample files or another test.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            return folder;
        }

        private static string Run(string folder, params string[] args)
        {
            TextReader oldIn = System.Console.In;
            TextWriter oldOut = System.Console.Out;
            // DatabaseConnection reads APS_DATA in its constructor, so the variable has to be set
            // before Main runs.
            Environment.SetEnvironmentVariable("APS_DATA", folder);
            try
            {
                using (var output = new StringWriter())
                {
                    // Two empty lines give Main input to read at its prompts instead of blocking
                    // on a real console.
                    System.Console.SetIn(new StringReader("\n\n"));
                    System.Console.SetOut(output);
                    Assert.Equal(0, Program.Main(args));
                    // Requiring the closing prompt as the very last output also covers the
                    // message-only runs in the last test.
                    Assert.EndsWith("PRESS ENTER TO CLOSE." + Environment.NewLine, output.ToString());
                    return output.ToString();
                }
            }
            finally
            {
                // Restored in finally so the real console comes back even when an assertion
                // throws.
                System.Console.SetIn(oldIn);
                System.Console.SetOut(oldOut);
            }
        }

        /// <summary>
        /// Skip(1) drops the header, and the split is on bare commas, matching how the tables are
        /// written. The column is zero-based, so 2 in Transaction.csv is InvoiceNumber.
        /// </summary>
        private static string[] Column(string folder, string table, int column)
        {
            return File.ReadAllLines(Path.Combine(folder, table + ".csv"))
                .Skip(1)
                .Select(line => line.Split(',')[column])
                .ToArray();
        }

        [Fact]
        public void LaterTransactionsOfAnotherPatientAndTheirRowsGetOneNewNumber()
        {
            string folder = CopySampleData();

            Run(folder);

            // The next invoice number starts at 990, below 1002, so it is fixed to 1003 and the new number is 1004.
            Assert.Equal(
                new[] { "1000", "1000", "1001", "1000", "1004", "1004", "1002" },
                Column(folder, "Transaction", 2));
            Assert.Equal(new[] { "1000", "1001", "1004" }, Column(folder, "Banking", 1));
            Assert.Equal(new[] { "2020-01-12", "2020-03-02", "2021-06-16", "2021-07-02" }, Column(folder, "IMCInvoice", 1));
            Assert.Equal(new[] { "1000", "1001", "1004", "1004" }, Column(folder, "IMCInvoice", 0));
            Assert.Equal(new[] { "1000", "1004", "1001" }, Column(folder, "IMCProcessingReportClaim", 1));
            Assert.Equal(new[] { "1000", "1004", "1001" }, Column(folder, "IMCProcessingReportService", 1));
            // The counter ends one past the number just handed out: 1004 + 1 = 1005.
            Assert.Equal(new[] { "1005" }, Column(folder, "NextInvoiceNumber", 1));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DaysArgumentSetsTheVariance()
        {
            // Each invoice number is used again by another patient 1, 2, 50 and 400 days after its first use.
            var expected = new Dictionary<string, string[]>
            {
                { "0", new[] { "10", "10", "20", "2004", "30", "2005", "40", "2006" } },
                { "30", new[] { "10", "10", "20", "20", "30", "2004", "40", "2005" } },
                { "abc", new[] { "10", "10", "20", "20", "30", "30", "40", "2004" } },
            };
            // The expected values show that 0 keeps only the 1-day reuse, 30 keeps the 1- and
            // 2-day ones, and the non-numeric "abc" also keeps the 50-day one. Each renumbered row
            // takes the next number in table order, from 2004.
            foreach (var argument in expected)
            {
                string folder = CopySampleData();
                File.WriteAllLines(
                    Path.Combine(folder, "Transaction.csv"),
                    new[]
                    {
                        "Id,PatientId,InvoiceNumber,OriginalTransactionDate",
                        "1,1,10,2024-01-01", "2,2,10,2024-01-02",
                        "3,1,20,2024-01-01", "4,2,20,2024-01-03",
                        "5,1,30,2024-01-01", "6,2,30,2024-02-20",
                        "7,1,40,2024-01-01", "8,2,40,2025-02-04",
                    });
                // A counter of 2003, above every invoice number in this table, makes the first new
                // number 2004.
                File.WriteAllLines(Path.Combine(folder, "NextInvoiceNumber.csv"), new[] { "Type,Number", "Invoice,2003" });

                Run(folder, argument.Key);

                Assert.Equal(argument.Value, Column(folder, "Transaction", 2));
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void NothingToDoChangesNoTable()
        {
            string folder = CopySampleData();
            File.WriteAllLines(
                Path.Combine(folder, "Transaction.csv"),
                new[] { "Id,PatientId,InvoiceNumber,OriginalTransactionDate", "1,1,10,2020-01-01", "2,2,10,2020-06-01" });
            // Snapshots each file's text by path, so the loop below can show the run rewrote
            // nothing.
            Dictionary<string, string> before = Directory.GetFiles(folder).ToDictionary(file => file, File.ReadAllText);

            // The two uses of 10 are 152 days apart, and without a days argument they are not
            // reported as reuse.
            Assert.Contains("NO REUSED INVOICE NUMBERS.", Run(folder));
            foreach (var table in before)
            {
                Assert.Equal(table.Value, File.ReadAllText(table.Key));
            }

            // A header-only Transaction table has no rows; the run reports that and still exits
            // with 0.
            File.WriteAllLines(Path.Combine(folder, "Transaction.csv"), new[] { "Id,PatientId,InvoiceNumber,OriginalTransactionDate" });
            Assert.Contains("COULD NOT READ TRANSACTIONS.", Run(folder));
            Directory.Delete(folder, true);
        }
    }
}
