/*
 * Exercises the asynchronous directory helpers on throwaway trees under a random temp folder:
 * copying into an existing directory, moving or copying with the target cleared first, and
 * deleting. Both tests use the tree MakeTree builds, so the assertions can check one file at the
 * top level and one in a subfolder.
 */
using System.IO;
using System.Threading.Tasks;
using Util.Shared.Async;
using Xunit;

namespace Util.Shared.Tests
{
    public class DirectoryAsyncTests
    {
        /// <summary>
        /// Builds root/source holding a.txt ("a") and sub/b.txt ("b"), then returns the source
        /// path. CreateDirectory on the nested path also creates root and source.
        /// </summary>
        static string MakeTree(string root)
        {
            var source = Path.Combine(root, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            return source;
        }

        [Fact]
        public async Task CopiesMovesAndDeletesTrees()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var source = MakeTree(root);

            var copy = Path.Combine(root, "copy");
            Directory.CreateDirectory(copy);
            // The target already holds a file of the same name with other content, which shows
            // that CopyAsync overwrites it.
            File.WriteAllText(Path.Combine(copy, "a.txt"), "old");
            await DirectoryAsync.CopyAsync(source, copy);
            Assert.Equal("a", File.ReadAllText(Path.Combine(copy, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(copy, "sub", "b.txt")));

            // The parent folder "new" does not exist yet, so the move has to create missing
            // parents.
            var moved = Path.Combine(root, "new", "moved");
            await DirectoryAsync.MoveDeleteExistingAsync(copy, moved);
            Assert.False(Directory.Exists(copy));
            Assert.Equal("b", File.ReadAllText(Path.Combine(moved, "sub", "b.txt")));

            await DirectoryAsync.DeleteAsync(moved);
            Assert.False(Directory.Exists(moved));
            // The directory is already gone here. The synchronous Delete must not throw on it,
            // because the test goes on afterwards.
            DirectoryAsync.Delete(moved);
            DirectoryAsync.Delete(root);
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public async Task DeleteExistingReplacesTheTarget()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var source = MakeTree(root);
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "stale.txt"), "x");

            // Unlike CopyAsync, this variant empties the target first, so stale.txt must be gone.
            await DirectoryAsync.CopyDeleteExistingAsync(source, target);
            Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));

            await DirectoryAsync.MoveDeleteExistingAsync(source, target);
            Assert.False(Directory.Exists(source));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            DirectoryAsync.Delete(root);
        }
    }
}
