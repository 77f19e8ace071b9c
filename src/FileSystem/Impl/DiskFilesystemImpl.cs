/*
 * Maps interface paths onto real files under a base folder and forwards each call to System.IO.
 * The constructor normalises the folder once. Every member then resolves its argument through
 * RealPath, so callers may use either slash style and a leading slash. The write methods also
 * create any missing parent directory before writing.
 */
using System;
using System.IO;
using UnityEngine;
using FileSystem;

namespace FileSystem.Impl
{
    /// <summary>
    /// Implementation on disk.
    /// </summary>
    public class DiskFilesystemImpl : IFilesystem
    {
        /// <summary>
        /// Either empty or ending in a forward slash, so RealPath can simply append a relative
        /// path; when empty, paths stay relative and resolve against the process working directory.
        /// </summary>
        string baseFolder;

        public DiskFilesystemImpl(string folder)
        {
            baseFolder = folder ?? string.Empty;
            baseFolder = baseFolder.Replace('\\', '/');

            // Example: "C:\Saves" becomes "C:/Saves/", a folder already ending in '/' is left
            // alone, and an empty folder stays empty rather than becoming "/".
            if (!string.IsNullOrEmpty(baseFolder) && baseFolder[baseFolder.Length - 1] != '/')
            {
                baseFolder = baseFolder + "/";
            }
        }

        /// <summary>
        /// Map a fs path to an actual real path.
        /// </summary>
        /// <param name="path">Path in filesystem.</param>
        string RealPath(string path)
        {
            // Example with baseFolder "data/": "/a\b.txt" becomes "data/a/b.txt" and "" yields
            // "data/" itself; only one leading slash is stripped, and a null path throws here.
            if (path.Length > 0)
            {
                path = path.Replace('\\', '/');
                if (path[0] == '/')
                {
                    return this.baseFolder + path.Substring(1);
                }
                return this.baseFolder + path;
            }
            return this.baseFolder;
        }

        public bool Exists(string path)
        {
            path = RealPath(path);
            // True for either a file or a directory at the resolved path.
            return System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
        }

        public string[] GetFilesInFolder(string folder)
        {
            // Directory.GetFiles returns paths built on the resolved real path, so results include
            // the base folder rather than being relative to this filesystem's root.
            return System.IO.Directory.GetFiles(RealPath(folder));
        }

        public DateTime GetCreationTime(string path)
        {
            return System.IO.File.GetCreationTime(RealPath(path));
        }

        public byte[] ReadFileBytes(string path)
        {
            return System.IO.File.ReadAllBytes(RealPath(path));
        }

        public string ReadFileText(string path)
        {
            return System.IO.File.ReadAllText(RealPath(path));
        }

        public Stream OpenReadFileBytes(string path)
        {
            return System.IO.File.OpenRead(RealPath(path));
        }

        void EnsureDirectory(string path)
        {
            // Expects an already resolved path: "data/a/b.txt" gives "data/a", which is created
            // along with any missing parents, while a bare file name gives an empty directory and
            // nothing is created.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public void WriteFileBytes(string path, byte[] data)
        {
            path = RealPath(path);
            // Must follow RealPath so the directory is created under the base folder.
            EnsureDirectory(path);
            System.IO.File.WriteAllBytes(path, data);
        }

        public void WriteFileText(string path, string data)
        {
            path = RealPath(path);
            EnsureDirectory(path);
            System.IO.File.WriteAllText(path, data);
        }

        /// <summary>
        /// Delete the specified file.
        /// </summary>
        /// <param name="path">File to delete.</param>
        public void Delete(string path)
        {
            System.IO.File.Delete(RealPath(path));
        }
    }
}
