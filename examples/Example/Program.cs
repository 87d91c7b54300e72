using System;
using System.Threading.Tasks;
using Util.Shared;

namespace Example
{
    public static class Program
    {
        // Prints the rows of a file of semicolon-separated lines, its first line skipped as a header.
        public static async Task<int> Main(string[] args)
        {
            var columns = args.Length == 2 ? Misc.TryParse(args[1]) : 0;
            if (columns < 1)
            {
                Console.Error.WriteLine("usage: Example <file> <number of columns>");
                return 1;
            }

            foreach (var row in await SimpleCSV.ReadFileAsync(args[0], true, columns))
            {
                Console.WriteLine(string.Join(" | ", row));
            }

            return 0;
        }
    }
}
