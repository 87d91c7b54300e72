/*
 * Checks that SimpleCSV splits semicolon-separated lines into a fixed number of fields. Input can
 * come from a path, a FileInfo or a line array, read synchronously or asynchronously.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Util.Shared.Tests
{
    public class SimpleCSVTests
    {
        [Fact]
        public async Task ReadsFilesByPathAndFileInfo()
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "name;age;note", "ann;31;likes; semicolons", "short;line", "bob;42;" });

            // With three fields, the last one keeps any further semicolons. "short;line" has only
            // two fields and is dropped, and a trailing separator gives an empty field. The header
            // line is skipped.
            var expected = new[] { new[] { "ann", "31", "likes; semicolons" }, new[] { "bob", "42", "" } };
            Assert.Equal(expected, SimpleCSV.ReadFile(path, true, 3));
            Assert.Equal(expected, SimpleCSV.ReadFile(new FileInfo(path), true, 3));
            Assert.Equal(expected, await SimpleCSV.ReadFileAsync(path, true, 3));
            Assert.Equal(expected, await SimpleCSV.ReadFileAsync(new FileInfo(path), true, 3));
            File.Delete(path);
        }

        [Fact]
        public void ParseLinesKeepsTheFirstLineUnlessAskedToSkip()
        {
            var lines = new[] { "a;b", "c;d;e" };

            Assert.Equal(new[] { new[] { "a", "b" }, new[] { "c", "d;e" } }, SimpleCSV.ParseLines(lines, false, 2));
            // With one field, every line stays whole.
            Assert.Equal(new[] { new[] { "a;b" }, new[] { "c;d;e" } }, SimpleCSV.ParseLines(lines, false, 1));
        }
    }
}
