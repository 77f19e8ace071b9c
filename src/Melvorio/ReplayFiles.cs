/*
 * Keeps replays as *.replay files in a /replays folder on the current Filesystem and lists, loads,
 * saves and deletes them. Listing opens each file, reads only its header through
 * ReplayData.GetReplayHeader, and closes the stream. Loading picks a file by its index in the same
 * folder listing and passes the stream to ReplayData.LoadReplay. Both paths dispose the stream and
 * log, rather than throw, any exception from disposing it.
 */
using System;
using System.Collections.Generic;
using FileSystem;

namespace Melvorio{
	public class ReplayFiles
	{
		private static string ReplayFolderPath{get{ return "/replays"; }}

		private static string[] ReplayFolderFileList()
		{
			IFilesystem fs = Filesystem.Current;
			// A missing folder gives an empty list instead of an error.
			if(!fs.Exists(ReplayFolderPath))
				return new string[0];
			return Filesystem.FilterFilenames(fs.GetFilesInFolder(ReplayFolderPath), "*.replay");
		}

		public static bool CanSaveReplay()
		{
			return true;
		}

		public static void SaveCurrentReplay(string filename, int frames, ReplayData replay)
		{
			byte[] fileBytes = replay.GetReplayFile(frames);
			FileSystem.Filesystem.Current.WriteFileBytes(ReplayFolderPath + "/" + filename, fileBytes);
		}

		public static void DeleteReplay(string filename)
		{
			FileSystem.Filesystem.Current.Delete(ReplayFolderPath + "/" + filename);
		}

		public static int GetReplayList(List<string> replayNames, List<ReplayData.ReplaySaveHeader> replayHeaders)
		{
			IFilesystem fs = FileSystem.Filesystem.Current;
			string[] rfiles = ReplayFolderFileList();
			for (int i = 0; i < rfiles.Length; i++) 
			{
				// Cuts the entry down to its bare file name, whichever separator it uses, then
				// rebuilds the path under the replay folder.
				string[] stemp = rfiles[i].Split(new char[]{'/', '\\'});
				string s = stemp[stemp.Length-1];
				System.IO.Stream str = fs.OpenReadFileBytes(ReplayFolderPath + "/" + s);
				if(str != null) AddReplayToList(s, str, replayNames, replayHeaders);
			}
			// Returns the number of files found, which is larger than the number of entries added
			// when a stream fails to open.
			return rfiles.Length;
		}

		public static void AddReplayToList(string replayName, System.IO.Stream str, List<string> replayNames, List<ReplayData.ReplaySaveHeader> replayHeaders)
		{
			ReplayData.ReplaySaveHeader h;
			if(ReplayData.GetReplayHeader(str, out h))
			{
				replayNames.Add(replayName);
				replayHeaders.Add(h);
			}else{
				// An unreadable header still adds an entry, with an ERROR prefix and a default
				// header, so names and headers stay aligned by index.
				replayNames.Add("ERROR "+replayName);
				replayHeaders.Add(default(ReplayData.ReplaySaveHeader));
			}
			try{
				str.Dispose();
			}catch(System.Exception e)
			{
				UnityEngine.Debug.LogException(e);
			}
		}

		public static bool LoadReplay(int index, ReplayData intoreplay)
		{
			IFilesystem fs = FileSystem.Filesystem.Current;
			string[] rfiles = ReplayFolderFileList();
			// index refers to the order of a fresh folder listing, the same order GetReplayList
			// uses.
			if(index > -1 && index < rfiles.Length)
			{
				string[] stemp = rfiles[index].Split(new char[]{'/', '\\'});
				string s = stemp[stemp.Length-1];
				System.IO.Stream str = fs.OpenReadFileBytes(ReplayFolderPath + "/" + s);
				if(str == null) return false;
				return LoadReplayData(str, intoreplay);
			}
			return false;
		}

		public static bool LoadReplayData(System.IO.Stream str, ReplayData intoreplay)
		{
			bool success = intoreplay.LoadReplay(str);
			try{
				str.Dispose();
			}catch(System.Exception e)
			{
				UnityEngine.Debug.LogException(e);
			}
			return success;
		}
	}
}
