/*
 * Reads semicolon-separated text into rows of exactly width fields, from a file, asynchronously
 * from a file, or from lines already in memory; every path ends in ParseLines.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Util.Shared.Async;

namespace Util.Shared
{
    public static class SimpleCSV
    {
        public static List<string[]> ReadFile(string file, bool ignoreFirstLine, int width)
        {
            var data = File.ReadAllLines(file, Encoding.UTF8);
            return ParseLines(data, ignoreFirstLine, width);
        }

        public static List<string[]> ReadFile(FileInfo file, bool ignoreFirstLine, int width)
        {
            return ReadFile(file.FullName, ignoreFirstLine, width);
        }

        public static async Task<List<string[]>> ReadFileAsync(string file, bool ignoreFirstLine, int width)
        {
            var lines = await FileAsync.ReadAllLinesAsync(file).ConfigureAwait(false);
            return ParseLines(lines, ignoreFirstLine, width);
        }

        public static Task<List<string[]>> ReadFileAsync(FileInfo file, bool ignoreFirstLine, int width)
        {
            return ReadFileAsync(file.FullName, ignoreFirstLine, width);
        }

        public static List<string[]> ParseLines(IList<string> lines, bool ignoreFirstLine, int width)
        {
            // After this decrement, width holds the number of separators to split on, and the last
            // field takes the rest of the line.
            width--;

            var table = new List<string[]>();

            foreach (var line in lines)
            {
                // Only the first line is dropped, whether or not it is a header; the flag is then
                // cleared for the remaining lines.
                if (ignoreFirstLine)
                {
                    ignoreFirstLine = false;
                    continue;
                }

                var lineData = new string[width + 1];
                var index = 0;
                // For width 3, "a;b;c;d" splits at the first two semicolons into "a", "b" and
                // "c;d". A line like "a;b" lacks a second semicolon, so the whole line is skipped.
                for (var s = 0; s < width; s++)
                {
                    var next = line.IndexOf(';', index);
                    if (next == -1)
                    {
                        Debug.WriteLine(string.Format("Skipping '{0}'", line));
                        index = -1;
                        break;
                    }
                    lineData[s] = line.Substring(index, next - index);

                    index = next + 1;
                }

                if (index == -1)
                {
                    continue;
                }

                lineData[width] = line.Substring(index);
                table.Add(lineData);
            }

            return table;
        }
    }
}
