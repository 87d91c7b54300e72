/*
 * Checks that MiniLog appends each line to a minilog_*.txt file on the desktop, prefixed by a
 * bracketed stamp. It also checks that a failed write is rethrown as an Exception titled "Minilog
 * failed" with the cause inside.
 */
using System;
using System.IO;
using System.Linq;
using Util.Shared.Core.Debugging;
using Xunit;

namespace Util.Shared.Tests
{
    public class MiniLogTests
    {
        [Fact]
        public void AppendsLinesToTheDesktopFileAndRethrowsFailures()
        {
            // MiniLog fixes its file in the desktop folder when first used; that folder must exist first.
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
            Directory.CreateDirectory(desktop);
            var text = Guid.NewGuid().ToString();

            MiniLog.WriteLine(text);
            MiniLog.WriteLine(text);

            // A fresh GUID makes the file holding this run's lines findable, and Single also
            // requires exactly one such file.
            var file = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "minilog_*.txt")
                .Single(x => File.ReadAllText(x).Contains(text));
            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, line => Assert.Matches(@"^\[ .+ \] " + text + "$", line));

            File.Delete(file);
            // A directory at the file's own path makes the next append fail.
            Directory.CreateDirectory(file);
            var exception = Assert.Throws<Exception>(() => MiniLog.WriteLine(text));
            Directory.Delete(file);
            Assert.Equal("Minilog failed", exception.Message);
            Assert.NotNull(exception.InnerException);
        }
    }
}
