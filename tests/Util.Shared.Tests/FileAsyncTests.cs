using System.IO;
using System.Threading.Tasks;
using Util.Shared.Async;
using Xunit;

namespace Util.Shared.Tests
{
    public class FileAsyncTests
    {
        [Fact]
        public async Task WritesReadsCopiesMovesAndDeletes()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(dir, "a.txt");

            await FileAsync.WriteAllTextAsync(path, "one\ntwo");
            Assert.Equal("one\ntwo", await FileAsync.ReadAllTextAsync(path));
            Assert.Equal(new[] { "one", "two" }, await FileAsync.ReadAllLinesAsync(path));
            Assert.Equal("one\ntwo", await new FileInfo(path).ReadAllTextAsync());

            await FileAsync.CopyAsync(path, Path.Combine(dir, "b.txt"));
            await new FileInfo(path).MoveToAsync(Path.Combine(dir, "c.txt"));
            Assert.False(File.Exists(path));
            Assert.Equal("one\ntwo", File.ReadAllText(Path.Combine(dir, "b.txt")));

            await FileAsync.DeleteAsync(Path.Combine(dir, "b.txt"));
            await new FileInfo(Path.Combine(dir, "c.txt")).DeleteAsync();
            Assert.Empty(Directory.GetFiles(dir));
            Directory.Delete(dir);
        }
    }
}
