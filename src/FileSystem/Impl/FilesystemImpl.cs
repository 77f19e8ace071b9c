using System;
using System.IO;
using UnityEngine;
using SevenZip.Compression.LZMA;
using FileSystem;

namespace FileSystem.Impl
{
    /// <summary>
    /// Reads are logged after the inner call returns so the logged value is the real result;
    /// deletes and writes are logged before they run. If an inner read throws, no log line is
    /// written for it.
    /// </summary>
    internal class LoggingFilesystem : IFilesystem
    {
        /// <summary>
        /// Receives every call after it has been logged; set once in the constructor.
        /// </summary>
        private IFilesystem realFS;

        public LoggingFilesystem(IFilesystem fs)
        {
            realFS = fs;
        }

        public void Delete(string path)
        {
            Debug.Log("FS.Delete " + path);
            realFS.Delete(path);
        }

        public bool Exists(string path)
        {
            bool exists = realFS.Exists(path);
            Debug.Log(string.Format("FS.Exist({0}) = {1}", path, exists));
            return exists;
        }

        public DateTime GetCreationTime(string path)
        {
            DateTime t = realFS.GetCreationTime(path);
            Debug.Log(string.Format("FS.GetCreationTime({0}) = {1}", path, t));
            return t;
        }

        public string[] GetFilesInFolder(string folder)
        {
            var files = realFS.GetFilesInFolder(folder);
            // Only the count of entries is logged, not the names, and a null result is shown as
            // "null".
            Debug.Log(string.Format("FS.GetFilesInFolder({0}) = {1}", folder,
                files == null ? "null" : files.Length.ToString()));
            return files;
        }

        public byte[] ReadFileBytes(string path)
        {
            var data = realFS.ReadFileBytes(path);
            Debug.Log(string.Format("FS.ReadFileBytes({0}) = {1}", path,
                data == null ? "null" : data.Length.ToString()));
            return data;
        }

        public string ReadFileText(string path)
        {
            var text = realFS.ReadFileText(path);
            Debug.Log(string.Format("FS.ReadFileText({0}) = {1}", path,
                text == null ? "null" : text.Length.ToString()));
            return text;
        }

        public Stream OpenReadFileBytes(string path)
        {
            var stream = realFS.OpenReadFileBytes(path);
            Debug.Log(string.Format("FS.OpenReadFileBytes({0}) = {1}", path, 
                stream == null ? "null" : stream.Length.ToString()));
            return stream;
        }

        public void WriteFileBytes(string path, byte[] data)
        {
            // The length is read before forwarding, so a null data argument throws here and never
            // reaches the inner filesystem.
            Debug.Log(string.Format("FS.WriteFileBytes {0}, {1}", path, data.Length));
            realFS.WriteFileBytes(path, data);
        }

        public void WriteFileText(string path, string data)
        {
            Debug.Log(string.Format("FS.WriteFileText {0}, {1}", path, data.Length));
            realFS.WriteFileText(path, data);
        }
    }

    /// <summary>
    /// Only the two write methods raise events; reads, Exists and Delete are forwarded unchanged.
    /// </summary>
    internal class EventRaisingFilesystem : IFilesystem
    {
        private IFilesystem realFS;
        /// <summary>
        /// Invoked synchronously on the calling thread, once before and once after each write.
        /// </summary>
        private Action<EventType> raiser;

        public EventRaisingFilesystem(IFilesystem realFS, Action<EventType> raiser)
        {
            this.realFS = realFS;
            this.raiser = raiser;
        }

        public void Delete(string path)
        {
            realFS.Delete(path);
        }

        public bool Exists(string path)
        {
            return realFS.Exists(path);
        }

        public DateTime GetCreationTime(string path)
        {
            return realFS.GetCreationTime(path);
        }

        public string[] GetFilesInFolder(string folder)
        {
            return realFS.GetFilesInFolder(folder);
        }

        public Stream OpenReadFileBytes(string path)
        {
            return realFS.OpenReadFileBytes(path);
        }

        public byte[] ReadFileBytes(string path)
        {
            return realFS.ReadFileBytes(path);
        }

        public string ReadFileText(string path)
        {
            return realFS.ReadFileText(path);
        }

        public void WriteFileBytes(string path, byte[] data)
        {
            // WriteEnd is raised only after the inner write returns; if that write throws, the
            // exception propagates and no WriteEnd follows the WriteStart.
            raiser(EventType.WriteStart);
            realFS.WriteFileBytes(path, data);
            raiser(EventType.WriteEnd);
        }

        public void WriteFileText(string path, string data)
        {
            raiser(EventType.WriteStart);
            realFS.WriteFileText(path, data);
            raiser(EventType.WriteEnd);
        }
    }

    /// <summary>
    /// A DUMMY filesystem that does NOT store anything (write methods do nothing, methods just return 'empty' values).
    /// </summary>
    internal class DummyFilesystem : IFilesystem
    {
        public void Delete(string path)
        {
        }

        /// <summary>
        /// Always false, even for a path that was just written, since writes are discarded.
        /// </summary>
        public bool Exists(string path)
        {
            return false;
        }

        public DateTime GetCreationTime(string path)
        {
            // Returns the current UTC time rather than a fixed value, so two calls for the same
            // path can differ.
            return DateTime.UtcNow;
        }

        public string[] GetFilesInFolder(string folder)
        {
            // A fresh empty array, never null, so callers can iterate the result without a null
            // check.
            return new string[0];
        }

        public Stream OpenReadFileBytes(string path)
        {
            return new MemoryStream(); // can be read normally and will give you an empty array of bytes.
        }

        public byte[] ReadFileBytes(string path)
        {
            return new byte[0]; // returning null might be confused with not found and therefore ignored, so we return an empty array here.
        }

        public string ReadFileText(string path)
        {
            // Empty rather than null, matching the non-null answers of the other read methods
            // here.
            return string.Empty;
        }

        /// <summary>
        /// Data is dropped; a later ReadFileBytes of the same path still yields an empty array.
        /// </summary>
        public void WriteFileBytes(string path, byte[] data)
        {
            
        }

        public void WriteFileText(string path, string data)
        {
            
        }
    }
}
