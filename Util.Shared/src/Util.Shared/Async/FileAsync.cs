/*
 * Offers task-returning versions of common System.IO.File operations by running each synchronous
 * call on the thread pool through Task.Run. Path-based methods check their arguments with the Misc
 * helpers on the calling thread before any task is created. The FileInfo extension overloads check
 * the FileInfo and forward its FullName to the path-based versions. Text overloads given no
 * encoding use Misc.UTF8NoBOM.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Util.Shared.Async
{
	public static class FileAsync
	{
		public static Task DeleteAsync(string path) {
			path.NotNull();
			return Task.Run(() => File.Delete(path));
		}

		/// <summary>
		/// Unlike File.Copy's two-argument form, this overwrites an existing destination unless
		/// overwrite is false.
		/// </summary>
		public static Task CopyAsync(string sourceFileName, string destFileName, bool overwrite = true) {
			Misc.NotNull(sourceFileName, destFileName);
			return Task.Run(() => File.Copy(sourceFileName, destFileName, overwrite));
		}

		public static Task MoveAsync(string sourceFileName, string destFileName) {
			Misc.NotNull(sourceFileName, destFileName);
			return Task.Run(() => File.Move(sourceFileName, destFileName));
		}

		/// <summary>
		/// Arguments are checked here as well as in the overload it calls, so a null is reported
		/// before the encoding is chosen.
		/// </summary>
		public static Task WriteAllTextAsync(string path, string contents) {
			Misc.NotNull(path, contents);
			return WriteAllTextAsync(path, contents, Misc.UTF8NoBOM);
		}

		public static Task WriteAllTextAsync(string path, string contents, Encoding encoding) {
			Misc.NotNull(path, contents, encoding);
			return Task.Run(() => File.WriteAllText(path, contents, encoding));
		}

		public static Task<string> ReadAllTextAsync(string path) {
			path.NotNull();
			return ReadAllTextAsync(path, Misc.UTF8NoBOM);
		}

		public static Task<string> ReadAllTextAsync(string path, Encoding encoding) {
			Misc.NotNull(path, encoding);
			return Task.Run(() => File.ReadAllText(path, encoding));
		}

		public static Task<string[]> ReadAllLinesAsync(string path) {
			path.NotNull();
			return ReadAllLinesAsync(path, Misc.UTF8NoBOM);
		}

		public static Task<string[]> ReadAllLinesAsync(string path, Encoding encoding) {
			Misc.NotNull(path, encoding);
			return Task.Run(() => File.ReadAllLines(path, encoding));
		}

		public static Task WriteAllBytesAsync(string path, byte[] contents) {
			Misc.NotNull(path, contents);
			return Task.Run(() => File.WriteAllBytes(path, contents));
		}

		public static Task<byte[]> ReadAllBytesAsync(string path) {
			path.NotNull();
			return Task.Run(() => File.ReadAllBytes(path));
		}

		public static Task DeleteAsync(this FileInfo file) {
			file.NotNullRef();
			return Task.Run(() => file.Delete());
		}

		/// <summary>
		/// Copies with the default overwrite of true.
		/// </summary>
		public static Task CopyAsync(this FileInfo file, string destFileName) {
			file.NotNullRef();
			destFileName.NotNull();
			// Task.Run unwraps the inner task returned by CopyAsync, so the returned task
			// completes when the copy itself does.
			return Task.Run(() => CopyAsync(file.FullName, destFileName));
		}

		public static Task MoveToAsync(this FileInfo file, string destFileName) {
			file.NotNullRef();
			destFileName.NotNull();
			// FileInfo.MoveTo also updates this FileInfo to point at the new location.
			return Task.Run(() => file.MoveTo(destFileName));
		}

		public static Task WriteAllTextAsync(this FileInfo file, string contents) {
			file.NotNullRef();
			// Goes through the FileInfo overload with an encoding, which then forwards FullName to
			// the path-based method.
			return WriteAllTextAsync(file, contents, Misc.UTF8NoBOM);
		}

		public static Task WriteAllTextAsync(this FileInfo file, string contents, Encoding encoding) {
			file.NotNullRef();
			return WriteAllTextAsync(file.FullName, contents, encoding);
		}

		public static Task<string> ReadAllTextAsync(this FileInfo file) {
			file.NotNullRef();
			return ReadAllTextAsync(file, Misc.UTF8NoBOM);
		}

		public static Task<string> ReadAllTextAsync(this FileInfo file, Encoding encoding) {
			file.NotNullRef();
			return ReadAllTextAsync(file.FullName, encoding);
		}

		public static Task WriteAllBytesAsync(this FileInfo file, byte[] contents) {
			file.NotNullRef();
			return WriteAllBytesAsync(file.FullName, contents);
		}

		public static Task<byte[]> ReadAllBytesAsync(this FileInfo file) {
			file.NotNullRef();
			return ReadAllBytesAsync(file.FullName);
		}
	}
}
