/*
 * Keeps a whole set of files in memory and persists them as one blob file on a backend
 * IFilesystem. The constructor registers with FilesystemMessagePump and loads the blob. Reads and
 * writes then work on the in-memory FileEntry list under localLock, while writes and deletes only
 * set WantsUpdate. The pump calls Update on its next frame to serialise everything to the backend,
 * and Destroyed at application quit flushes any pending change. The blob is a flag byte, a varint
 * length and the entry list, LZMA-compressed when the flag says so.
 */
using System;
using System.IO;
using UnityEngine;
using SevenZip.Compression.LZMA;
using System.Collections.Generic;
using System.Text;
using FileSystem;

namespace FileSystem.Impl
{
	public class VirtualFilesystemImpl : IFilesystem, FilesystemMessagePump.IListener
	{
		/// <summary>
		/// One stored file; folder uses forward slashes with no trailing slash and is empty for the
		/// root, as SplitPath produces, and lookups compare folder and filename exactly and
		/// case-sensitively.
		/// </summary>
		private class FileEntry
		{
			public string filename;
			public string folder;
			public DateTime creationTime;
			public byte[] data;

			/// <summary>
			/// Example: folder "a/b" and filename "c.txt" give "a/b/c.txt"; used for the duplicate
			/// warning on load.
			/// </summary>
			public string Path
			{
				get{
					if (!string.IsNullOrEmpty (folder)) {
						return folder + "/" + filename;
					} else {
						return filename;
					}
				}
			}

			/// <summary>
			/// Used only by ReadEntry, which fills every field from the stream instead of stamping
			/// the current time.
			/// </summary>
			private FileEntry(){
			}
			public FileEntry(string filename, string folder, byte[] data) {
				this.filename = filename;
				this.folder = folder;
				this.data = data;
				this.creationTime = DateTime.UtcNow;
			}

			/// <summary>
			/// Strings are length-prefixed by BinaryWriter and the time is a 64-bit UTC file time;
			/// ReadEntry reads the fields back in exactly this order, so both must change together.
			/// </summary>
			public void WriteHeader(BinaryWriter writer)
			{
				writer.Write (folder);
				writer.Write (filename);
				writer.Write (creationTime.ToFileTimeUtc());
			}

			public void WriteData(BinaryWriter writer)
			{
				EncodeInt32(writer, data.Length);
				writer.Write (data);
			}

			public void Write(BinaryWriter writer)
			{
				WriteHeader (writer);
				WriteData (writer);
			}

			public static FileEntry ReadEntry(BinaryReader reader)
			{
				var entry = new FileEntry ();
				entry.folder = reader.ReadString ();
				entry.filename = reader.ReadString ();
				entry.creationTime = DateTime.FromFileTimeUtc (reader.ReadInt64 ());
				int count = DecodeInt32 (reader);
				// BinaryReader.ReadBytes returns a shorter array instead of throwing if the stream
				// ends early.
				entry.data = reader.ReadBytes (count);
				return entry;
			}
		}

		public bool WantsUpdate {get; private set;}

		/// <summary>
		/// Splits path between folder and filename
		/// </summary>
		/// <param name="path">File or folder path.</param>
		private static void SplitPath(string path, out string folder, out string file)
		{
			// Example: "saves\slot1.dat" gives folder "saves" and file "slot1.dat"; "/x" gives
			// folder "" and file "x"; "a/" gives folder "a" and an empty file name.
			path = path.Replace ('\\', '/');
			var lastIndex = path.LastIndexOf ('/');
			if (lastIndex != -1) {
				folder = path.Substring (0, lastIndex);
				file = path.Substring (lastIndex + 1);
			} else {
				folder = string.Empty;
				file = path;
			}
		}

		/// <summary>
		/// Cleans the folder path,
		/// i.e. removes trailing slashes and uses consistent ones
		/// </summary>
		private static string CanonizeFolder(string folder)
		{
			folder = folder.Replace ('\\', '/');
			// Only one trailing slash is removed, so "a//" becomes "a/" and then matches no entry
			// folder.
			if (folder.Length > 0 && folder [folder.Length - 1] == '/') {
				folder = folder.Substring (0, folder.Length - 1);
			}
			return folder;
		}

		/// <summary>
		/// Writes massive amounts of file data (all)
		/// </summary>
		/// <param name="writer">Target.</param>
		private static void WriteFilesystem(BinaryWriter writer, List<FileEntry> files)
		{
			// Layout: varint entry count, then each entry's header followed by its varint length
			// and raw bytes.
			EncodeInt32 (writer, files.Count);
			foreach (var file in files) {
				file.Write (writer);
			}
		}

		/// <summary>
		/// Convenience for writing file data to a new byte array, presumably to compress it subsequently.
		/// </summary>
		/// <param name="files">Files.</param>
		private static byte[] WriteFilesystem(List<FileEntry> files)
		{
			using(var realStream = new MemoryStream ()) {
				using(var writer = new BinaryWriter(realStream)) {
					WriteFilesystem (writer, files);
					return realStream.ToArray ();
				}
			}
		}

		/// <summary>
		/// Serialize the whole FS to a byte array.
		/// </summary>
		private byte[] Write()
		{
			// Bit 0 records whether the payload is compressed, so Load reads blobs written either
			// way whatever this instance's compress setting is.
			byte flags = (byte)(this.compress ? 1 : 0);

			using(var realStream = new MemoryStream ()) {
				using(var writer = new BinaryWriter(realStream)) {
					writer.Write ((byte)flags);

					var data = WriteFilesystem (this.allFiles);

					if (this.compress) {
						data = SevenZipHelper.Compress (data);
					}

					// Length of the payload as stored, i.e. the compressed size when compression
					// is on.
					EncodeInt32 (writer, data.Length);
					writer.Write (data);

					// Get actual bytes
					return realStream.ToArray ();
				}
			}
		}

		/// <summary>
		/// Replaces allFiles wholesale; any bytes after the payload are ignored.
		/// </summary>
		private void Load(byte[] data)
		{
			using(var realStream = new MemoryStream (data)) {
				using (var reader = new BinaryReader (realStream)) {
					byte flags = reader.ReadByte ();
					int count = DecodeInt32 (reader);
					byte[] compressedData = reader.ReadBytes (count);


					// Chooses by the stored flag, not by this.compress.
					if ((flags & 1) != 0) {
						// Decompress from compressedData to data
						compressedData = SevenZipHelper.Decompress (compressedData);
					}

					allFiles = ReadFilesystem (compressedData);
				}
			}
		}

		/// <summary>
		/// Linear scan, so loading n entries costs on the order of n squared name comparisons.
		/// </summary>
		private static bool HasEntry(FileEntry entry, List<FileEntry> entries)
		{
			foreach (var existing in entries)
			{
				if (existing.filename == entry.filename && existing.folder == entry.folder) {
					return true;
				}
			}

			return false;
		}

		private static List<FileEntry> ReadFilesystem(BinaryReader reader)
		{
			int count = DecodeInt32 (reader);

			var entries = new List<FileEntry> (count);
			while (count-- > 0) {
				var entry = FileEntry.ReadEntry (reader);
				// The first entry for a path wins; later ones with the same folder and filename
				// are dropped.
				if (HasEntry (entry, entries)) {
					Debug.LogWarning ("Duplicate file entry will be ignored: " + entry.Path);
				} else {
					entries.Add (entry);
				}
			}

			return entries;
		}

		private static List<FileEntry> ReadFilesystem(byte[] data)
		{
			using (var realStream = new MemoryStream (data)) {
				using (var reader = new BinaryReader (realStream)) {
					return ReadFilesystem (reader);
				}
			}
		}

		/// <summary>
		/// Little-endian base-128 varint: 300 is written as 0xAC (low seven bits 0x2C plus the
		/// continuation bit 0x80), then 0x02 (300 &gt;&gt; 7); 0 still emits one byte thanks to
		/// isFirst, and int.MaxValue takes five bytes.
		/// </summary>
		private static void EncodeInt32(BinaryWriter writer, int value)
		{
			if (writer == null) {
				throw new ArgumentNullException ("writer");
			}

			if (value < 0) {
				throw new ArgumentOutOfRangeException ("value", value, "value must be 0 or greater");
			}

			bool isFirst = true;
			while (isFirst || value > 0) {
				isFirst = false;
				byte ch = (byte)(value & 0x7F);
				value >>= 7;

				if (value > 0) {
					ch |= 0x80;
				}

				writer.Write (ch);
			}
		}

		/// <summary>
		/// Inverse of EncodeInt32: 0xAC, 0x02 gives 0x2C | (2 &lt;&lt; 7) = 44 + 256 = 300; a
		/// stream ending mid-number makes ReadByte throw EndOfStreamException.
		/// </summary>
		private static int DecodeInt32(BinaryReader reader)
		{
			if (reader == null) {
				throw new ArgumentNullException ("reader");
			}

			bool shouldRead = true;
			int result = 0;
			int shift = 0;

			while (shouldRead) {
				byte ch = reader.ReadByte ();
				shouldRead = ((ch & 0x80) != 0);
				result |= (ch & 0x7F) << shift;
				shift += 7;
			}

			return result;
		}

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="backend">Backend filesystem.</param>
		/// <param name="compress">If set to <c>true</c> compress.</param>
		public VirtualFilesystemImpl(IFilesystem backend, bool compress = false, string filename = "filesystem.dat")
		{
			this.backend = backend;
			this.filename = filename;
			this.compress = compress;
			// The first construction creates the pump GameObject, which Unity permits only on the
			// main thread; registration happens before loading.
			FilesystemMessagePump.Instance.AddListener (this);
			// Errors reading or decoding an existing blob propagate out of the constructor.
			Load ();
		}

		private void Load()
		{
			lock (localLock) {
				// Without a blob the filesystem starts empty, and nothing is written to the
				// backend until the first change.
				if (backend.Exists (filename)) {
					Load (backend.ReadFileBytes (filename));
				} else {
					allFiles = new List<FileEntry> ();
				}
			}
		}

		/// <summary>
		/// Re-serialises every file on each flush; WantsUpdate is cleared under the same lock as
		/// the writers, so a concurrent write either lands in this blob or sets the flag again
		/// afterwards.
		/// </summary>
		private void Flush()
		{
			lock (localLock) {
				backend.WriteFileBytes (filename, Write ());
				WantsUpdate = false;
			}
		}

		/// <summary>
		/// Linear scan; callers must hold localLock or accept an unguarded read of allFiles.
		/// </summary>
		private FileEntry DoGetEntry(string path)
		{
			string folder;
			string file;

			SplitPath (path, out folder, out file);

			foreach(var entry in allFiles) {
				if (entry.filename == file && entry.folder == folder) {
					return entry;
				}
			}

			return null;
		}

		/// <summary>
		/// A folder counts only if some file sits directly in it: with only "a/b/c.txt" stored,
		/// "a/b" is true but "a" is false, and "" is true whenever a root file exists.
		/// </summary>
		private bool HasDir(string path)
		{
			lock (localLock) {
				path = CanonizeFolder (path);
				foreach (var entry in allFiles) {
					if (entry.folder == path) {
						return true;
					}
				}

				return false;
			}
		}

		private FileEntry GetEntry(string path, bool exclusive)
		{
			// The unlocked variant is used only by WriteFileBytes and Delete, which already hold
			// localLock.
			if (exclusive) {
				lock (localLock) {
					return DoGetEntry(path);
				}
			} else {
				// DANGEROUS! NO EXCLUSIVITY!
				return DoGetEntry (path);
			}
		}

		public bool Exists(string path)
		{
			// The file check and the folder check take the lock separately.
			return GetEntry (path,true) != null || HasDir (path);
		}

		public string[] GetFilesInFolder(string folder)
		{
			folder = CanonizeFolder (folder);

			lock (localLock) {
				var items = new List<string> ();
				foreach (var entry in allFiles) {
					if (entry.folder == folder) {
						items.Add (entry.filename);
					}
				}
				// Returns bare file names, not folder-qualified paths.
				return items.ToArray ();
			}
		}

		public DateTime GetCreationTime(string path)
		{
			var entry = GetEntry (path, true);
			if (entry != null) {
				return entry.creationTime;
			} else {
				// A missing file reports file time 0, the epoch of the file-time scale.
				return DateTime.FromFileTimeUtc(0);
			}
		}

		public byte[] ReadFileBytes(string path)
		{
			var entry = GetEntry (path,true);
			if (entry != null) {
				// Returns the stored array itself, so changes to it alter the in-memory file
				// without setting WantsUpdate.
				return entry.data;
			}
			return null;
		}

		public string ReadFileText(string path)
		{
			var data = ReadFileBytes (path);

			if (data != null) {
				// Convert to string
				return System.Text.Encoding.UTF8.GetString (data);
			} else {
				return null;
			}
		}

		public Stream OpenReadFileBytes(string path)
		{
			var entry = GetEntry (path, true);
			if (entry != null) {
				return new MemoryStream (entry.data);
			}
			return null;
		}

		public void WriteFileBytes(string path, byte[] data)
		{
			lock (localLock) {
				var entry = GetEntry (path, false);
				if (entry != null) {
					// Replaces the contents but keeps the original creationTime.
					entry.data = data;
				} else {
					// Add new file
					string folder;
					string file;
					// The new entry's folder and filename come straight from SplitPath, with no
					// other canonising of the path.
					SplitPath (path, out folder, out file);
					entry = new FileEntry (file,folder, data);
					allFiles.Add (entry);
				}

				// Writing is deferred to the next message pump update so we don't write
				// an excessive amount to disk.
				WantsUpdate = true;
			}
		}

		public void WriteFileText(string path, string data)
		{
			// Stored as UTF-8 bytes, the same encoding ReadFileText decodes with.
			WriteFileBytes (path, Encoding.UTF8.GetBytes (data));
		}

		public void Delete(string path)
		{
			lock (localLock) {
				var entry = GetEntry (path, false);
				if (entry != null) {
					// Deleting a missing path changes nothing and schedules no flush.
					allFiles.Remove (entry); 
					WantsUpdate = true;
				}
			}
		}

		public void Update()
		{
			// The pump calls this only while WantsUpdate is true, so several writes in one frame
			// collapse into a single backend write.
			Flush ();
		}

		public void Destroyed()
		{
			// Called at application quit; writes pending changes that no frame's Update has
			// flushed yet.
			if (WantsUpdate) {
				Flush ();
			}
		}


		/// <summary>
		/// Shared by all members and guarded by localLock; Load replaces the list rather than
		/// filling it.
		/// </summary>
		private List<FileEntry> allFiles = new List<FileEntry>();

		private string filename;
		/// <summary>
		/// Only affects writing; Load follows the flag stored in the blob.
		/// </summary>
		private bool compress;
		private IFilesystem backend;
		private object localLock = new object();

	}
}
