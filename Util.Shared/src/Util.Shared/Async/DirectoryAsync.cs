/*
 * Deletes, moves and copies directory trees, with Task.Run wrappers that do the blocking file
 * system work on the thread pool. Delete removes subdirectories depth first and retries once after
 * a short pause. The move and copy helpers clear or prepare the destination before transferring.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Util.Shared.Async
{
    public static class DirectoryAsync
    {
        /// <summary>
        /// A missing path returns silently. After the children are removed, a failure with
        /// IOException or UnauthorizedAccessException is retried once after 1 ms, and a second
        /// failure propagates to the caller.
        /// </summary>
        public static void Delete(string path)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    Delete(dir);
                }
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }

            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch (IOException)
            {
                System.Threading.Thread.Sleep(1);
                Directory.Delete(path, recursive: true);
            }
            catch (UnauthorizedAccessException)
            {
                System.Threading.Thread.Sleep(1);
                Directory.Delete(path, recursive: true);
            }
        }

        public static Task MoveDeleteExistingAsync(string sourceDirName, string destDirName)
        {
            return Task.Run(() =>
            {
                // An existing destination is deleted first because Directory.Move fails when the
                // target exists; otherwise its parent is created so the move has a place to land.
                if (Directory.Exists(destDirName))
                {
                    Delete(destDirName);
                }
                else
                {
                    Directory.CreateDirectory(Directory.GetParent(destDirName).FullName);
                }

                Directory.Move(sourceDirName, destDirName);
            });
        }

        public static Task CopyDeleteExistingAsync(string sourceDirName, string destDirName)
        {
            return Task.Run(() =>
            {
                if (Directory.Exists(destDirName))
                {
                    Delete(destDirName);
                }
                else
                {
                    Directory.CreateDirectory(Directory.GetParent(destDirName).FullName);
                }

                // The destination was just deleted or never existed, and CopyReplace creates it,
                // so the result holds only what the source holds.
                DirectoryAsync.CopyReplace(sourceDirName, destDirName);
            });
        }

        public static Task CopyAsync(string sourceFolder, string destFolder)
        {
            return Task.Run(() => CopyReplace(sourceFolder, destFolder));
        }

        public static Task DeleteAsync(string path)
        {
            return Task.Run(() => Delete(path));
        }

        /// <summary>
        /// Merges into the destination: files with the same name are deleted and then copied over,
        /// while files present only in the destination are kept.
        /// </summary>
        public static void CopyReplace(string sourceFolder, string destFolder)
        {
            Directory.CreateDirectory(destFolder);
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string srcPath in files)
            {
                string fileName = Path.GetFileName(srcPath);
                string dstPath = Path.Combine(destFolder, fileName);
                if (File.Exists(dstPath))
                {
                    File.Delete(dstPath);
                }
                File.Copy(srcPath, dstPath);
            }

            string[] dirs = Directory.GetDirectories(sourceFolder);
            foreach (string srcPath in dirs)
            {
                string subFolder = Path.GetFileName(srcPath);
                string dstPath = Path.Combine(destFolder, subFolder);
                CopyReplace(srcPath, dstPath);
            }
        }
    }
}
