using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using FileSystem.Impl;

namespace FileSystem
{
    /// <summary>
    /// The storage every save, replay and profile goes through.
    /// </summary>
    public interface IFilesystem
    {
        bool Exists(string path);
        string[] GetFilesInFolder(string folder);
        DateTime GetCreationTime(string path);
        byte[] ReadFileBytes(string path);
        string ReadFileText(string path);
        Stream OpenReadFileBytes(string path);
        void WriteFileBytes(string path, byte[] data);
        void WriteFileText(string path, string data);
        void Delete(string path);
    }

    public enum EventType
    {
        WriteStart,
        WriteBegin = WriteStart,
        WriteEnd
    }

    /// <summary>
    /// Entry point to the game's filesystem: builds the chain of implementations over
    /// Application.persistentDataPath on first use.
    /// </summary>
    public static class Filesystem
    {
        private static IFilesystem current;

        public static event Action<EventType> OnFilesystemEvent;

        public static IFilesystem Current
        {
            get
            {
                if (current == null)
                {
                    current = Open(Application.persistentDataPath, IsConsole(Application.platform));
                }
                return current;
            }
        }

        /// <summary>
        /// Disk under the folder, kept in one compressed container file where the platform has
        /// no plain file storage; every write raises OnFilesystemEvent.
        /// </summary>
        public static IFilesystem Open(string folder, bool virtualContainer)
        {
            IFilesystem fs = new DiskFilesystemImpl(folder);
            if (virtualContainer)
            {
                fs = new VirtualFilesystemImpl(fs, true);
            }
            return new EventRaisingFilesystem(fs, ev => OnFilesystemEvent?.Invoke(ev));
        }

        private static bool IsConsole(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.Switch:
                case RuntimePlatform.PS4:
                case RuntimePlatform.PS5:
                case RuntimePlatform.XboxOne:
                case RuntimePlatform.GameCoreXboxOne:
                case RuntimePlatform.GameCoreXboxSeries:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the names (full paths or bare names) whose last segment matches a glob such as "*.replay".
        /// </summary>
        public static string[] FilterFilenames(string[] names, string pattern)
        {
            var glob = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase);
            return names.Where(n => glob.IsMatch(n.Substring(n.Replace('\\', '/').LastIndexOf('/') + 1))).ToArray();
        }
    }
}
