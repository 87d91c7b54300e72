/*
 * Checks the FileAsync helpers and their FileInfo extension twins. Each test writes, reads,
 * copies, moves and deletes files in a fresh temp folder, then checks the results with the
 * synchronous File API. The last test fixes which exception each form raises on null input.
 */
using System;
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
            // ReadAllLinesAsync splits the text on the newline, giving two lines.
            Assert.Equal(new[] { "one", "two" }, await FileAsync.ReadAllLinesAsync(path));
            Assert.Equal("one\ntwo", await new FileInfo(path).ReadAllTextAsync());

            await FileAsync.CopyAsync(path, Path.Combine(dir, "b.txt"));
            // After the copy to b.txt, the move leaves only b.txt and c.txt. Both are deleted
            // later, so the folder ends empty.
            await new FileInfo(path).MoveToAsync(Path.Combine(dir, "c.txt"));
            Assert.False(File.Exists(path));
            Assert.Equal("one\ntwo", File.ReadAllText(Path.Combine(dir, "b.txt")));

            await FileAsync.DeleteAsync(Path.Combine(dir, "b.txt"));
            await new FileInfo(Path.Combine(dir, "c.txt")).DeleteAsync();
            Assert.Empty(Directory.GetFiles(dir));
            Directory.Delete(dir);
        }

        [Fact]
        public async Task WorksOnFileInfoAndBytes()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var file = new FileInfo(Path.Combine(dir, "a.bin"));
            var copy = Path.Combine(dir, "b.bin");

            await file.WriteAllTextAsync("text");
            await file.CopyAsync(copy);
            Assert.Equal("text", await FileAsync.ReadAllTextAsync(copy));
            // Exactly four bytes are expected, so WriteAllTextAsync writes no byte-order mark.
            Assert.Equal(new byte[] { 0x74, 0x65, 0x78, 0x74 }, await file.ReadAllBytesAsync());

            await file.WriteAllBytesAsync(new byte[] { 1, 2 });
            await FileAsync.WriteAllBytesAsync(copy, new byte[] { 3 });
            Assert.Equal(new byte[] { 1, 2 }, await FileAsync.ReadAllBytesAsync(file.FullName));
            // b.bin already exists, so copying with overwrite set to false must fail with
            // IOException.
            await Assert.ThrowsAsync<IOException>(() => FileAsync.CopyAsync(file.FullName, copy, overwrite: false));
            await FileAsync.MoveAsync(copy, Path.Combine(dir, "c.bin"));
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(dir, "c.bin")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task RefusesNullArguments()
        {
            await Assert.ThrowsAsync<ArgumentNullException>(() => FileAsync.ReadAllTextAsync((string)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => FileAsync.CopyAsync("a", null));
            // Calling the extension on a null FileInfo gives NullReferenceException rather than
            // ArgumentNullException, unlike the string and argument checks around it.
            await Assert.ThrowsAsync<NullReferenceException>(() => ((FileInfo)null).DeleteAsync());
            await Assert.ThrowsAsync<ArgumentNullException>(() => new FileInfo("a").MoveToAsync(null));
        }
    }
}
