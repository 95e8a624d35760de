// Stand-in for ConsoleTables (the served 2.7.0 is netstandard2.1 only): a small text-table writer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsoleTables
{
    public class ConsoleTableOptions
    {
        public IEnumerable<string> Columns { get; set; } = new List<string>();
        public bool EnableCount { get; set; } = true;
    }

    public class ConsoleTable
    {
        private readonly ConsoleTableOptions options;
        private readonly List<string[]> rows = new List<string[]>();

        public ConsoleTable(ConsoleTableOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Rows are not checked against the column count here, unlike ConsoleTables, which throws
        /// on a mismatch; a row shorter than the columns fails only later, inside ToString.
        /// </summary>
        public ConsoleTable AddRow(params object[] values)
        {
            rows.Add(values.Select(item => item?.ToString() ?? string.Empty).ToArray());
            return this;
        }

        public override string ToString()
        {
            var columns = options.Columns.ToArray();
            var widths = columns.Select((column, index) => rows.Select(row => row[index].Length).Prepend(column.Length).Max()).ToArray();
            string Line(string[] cells) => "| " + string.Join(" | ", cells.Select((cell, index) => cell.PadRight(widths[index]))) + " |";
            var divider = new string('-', widths.Sum() + 3 * widths.Length + 1);
            var lines = new List<string> { divider, Line(columns), divider };
            lines.AddRange(rows.Select(Line));
            lines.Add(divider);
            if (options.EnableCount)
            {
                lines.Add(string.Empty);
                lines.Add($"Count: {rows.Count}");
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
