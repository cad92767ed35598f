using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorroRia.Sdk.Shared.Utils
{
    /// <summary>
    /// File and folder helpers
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Copies a folder's files and, with copySubDirs, its subfolders
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            var source = new DirectoryInfo(sourceDirName);
            Directory.CreateDirectory(destDirName);
            foreach (var file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(destDirName, file.Name), overwrite);
            }
            if (copySubDirs)
            {
                foreach (var subDir in source.GetDirectories())
                {
                    DirectoryCopy(subDir.FullName, Path.Combine(destDirName, subDir.Name), true, overwrite);
                }
            }
        }

        /// <summary>
        /// Empties the folder and keeps it
        /// </summary>
        public static void DeleteAll(DirectoryInfo directory)
        {
            foreach (var file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (var subDir in directory.GetDirectories())
            {
                subDir.Delete(true);
            }
        }

        /// <summary>
        /// True while another process holds the file open; false for a missing file
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Pushes the MD5 of each file's content
        /// </summary>
        public static void GetFileMd5(List<string> files, ConcurrentStack<string> md5s)
        {
            foreach (var file in files)
            {
                using (var stream = File.OpenRead(file))
                {
                    md5s.Push(Convert.ToHexStringLower(MD5.HashData(stream)));
                }
            }
        }

        /// <summary>
        /// The MD5 of the text's UTF-8 bytes
        /// </summary>
        public static string GetStringMd5(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
