/*
 * Keeps controller profiles read from the JSON files of the controllerprofiles folder in static
 * lists, along with a whitelist of exact controller names and a blacklist of profile file names.
 * Both lists are stored in the inputwhitelist save. LoadProfiles must run first: it reloads both
 * lists from the save, then rebuilds the file list and marks each file active unless its name is
 * blacklisted. Lookups walk the files in load order and return the first profile whose
 * exactControllerName matches; GetActiveProfile skips inactive files. SetProfileActive and
 * SetWhitelist change the state in memory and write the affected list back to the save at once.
 */
using System;
using System.Collections.Generic;
using MiniJSON;
using UnityEngine;

namespace Melvorio
{
	public class GenericControllerProfilesLoader
	{
		/// <summary>
		/// Only LoadProfiles fills this, and it clears it first. Order follows the folder listing
		/// and decides which profile wins when several files name the same controller.
		/// </summary>
		private static List<GenericControllerProfilesLoader.ProfileFile> profilefiles = new List<ProfileFile>();

		/// <summary>
		/// Returns the field itself, so callers that change the list change the loader's state.
		/// </summary>
		public static List<GenericControllerProfilesLoader.ProfileFile> ProfileFiles
		{
			get
			{
				return GenericControllerProfilesLoader.profilefiles;
			}
		}

		/// <summary>
		/// Searches by exact file name and returns the first match, or null when no loaded file has
		/// that name.
		/// </summary>
		public static GenericControllerProfilesLoader.ProfileFile GetProfileFile(string filename)
		{
			GenericControllerProfilesLoader.ProfileFile result = null;
			int i = GenericControllerProfilesLoader.profilefiles.Count;
			for (int j = 0; j < i; j++)
			{
				if (GenericControllerProfilesLoader.profilefiles[j].filename == filename)
				{
					result = GenericControllerProfilesLoader.profilefiles[j];
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Exact controller names that are allowed. SaveWhitelist and LoadProfiles carry them
		/// between runs.
		/// </summary>
		private static List<string> whitelist = new List<string>();

		/// <summary>
		/// File names of profile files that are switched off; LoadProfiles uses it to set each
		/// file's active flag.
		/// </summary>
		private static List<string> profileblacklist = new List<string>();

		/// <summary>
		/// Reused scratch lists: the save methods copy the string entries into these
		/// List&lt;object&gt; instances before handing them to SaveFile.
		/// </summary>
		private static List<object> copytowhitelist = new List<object>();

		private static List<object> copytoprofileblacklist = new List<object>();

		/// <summary>
		/// Rewrites the whole whitelist under the whitelist key of the inputwhitelist save and
		/// commits it, so every call costs a full commit.
		/// </summary>
		public static void SaveWhitelist()
		{
			GenericControllerProfilesLoader.copytowhitelist.Clear();
			int i = GenericControllerProfilesLoader.whitelist.Count;
			for (int j = 0; j < i; j++)
			{
				GenericControllerProfilesLoader.copytowhitelist.Add(GenericControllerProfilesLoader.whitelist[j]);
			}
			SaveFile.Instance.WriteObject("inputwhitelist", "whitelist", GenericControllerProfilesLoader.copytowhitelist);
			SaveFile.Instance.CommitSave("inputwhitelist");
		}

		/// <summary>
		/// Works like SaveWhitelist but writes the profileblacklist key of the same inputwhitelist
		/// save.
		/// </summary>
		public static void SaveProfileBlacklist()
		{
			GenericControllerProfilesLoader.copytoprofileblacklist.Clear();
			int i = GenericControllerProfilesLoader.profileblacklist.Count;
			for (int j = 0; j < i; j++)
			{
				GenericControllerProfilesLoader.copytoprofileblacklist.Add(GenericControllerProfilesLoader.profileblacklist[j]);
			}
			SaveFile.Instance.WriteObject("inputwhitelist", "profileblacklist", GenericControllerProfilesLoader.copytoprofileblacklist);
			SaveFile.Instance.CommitSave("inputwhitelist");
		}

		/// <summary>
		/// Empties both lists and commits each one. Loaded files keep their current active flags
		/// until the next LoadProfiles.
		/// </summary>
		public static void ResetWhiteAndBlackList()
		{
			GenericControllerProfilesLoader.whitelist.Clear();
			GenericControllerProfilesLoader.profileblacklist.Clear();
			GenericControllerProfilesLoader.SaveWhitelist();
			GenericControllerProfilesLoader.SaveProfileBlacklist();
		}

		public static bool Whitelisted(string exactControllerName)
		{
			return GenericControllerProfilesLoader.whitelist.Contains(exactControllerName);
		}

		/// <summary>
		/// Adding saves only when the name was missing. Removing deletes every copy, walking
		/// backwards so RemoveAt does not shift entries not yet visited. When nothing changes,
		/// nothing is saved.
		/// </summary>
		public static void SetWhitelist(string exactControllerName, bool allow)
		{
			if (allow && !GenericControllerProfilesLoader.whitelist.Contains(exactControllerName))
			{
				GenericControllerProfilesLoader.whitelist.Add(exactControllerName);
				GenericControllerProfilesLoader.SaveWhitelist();
				return;
			}
			if (!allow && GenericControllerProfilesLoader.whitelist.Contains(exactControllerName))
			{
				for (int i = GenericControllerProfilesLoader.whitelist.Count - 1; i > -1; i--)
				{
					if (GenericControllerProfilesLoader.whitelist[i] == exactControllerName)
					{
						GenericControllerProfilesLoader.whitelist.RemoveAt(i);
					}
				}
				GenericControllerProfilesLoader.SaveWhitelist();
			}
		}

		/// <summary>
		/// Returns the name of the first file whose profile list contains this profile (per
		/// List.Contains), or an empty string when no loaded file holds it.
		/// </summary>
		public static string GetProfileFilename(GenericControllerProfile gcp)
		{
			GenericControllerProfilesLoader.ProfileFile profileFile = null;
			int i = GenericControllerProfilesLoader.profilefiles.Count;
			for (int j = 0; j < i; j++)
			{
				if (GenericControllerProfilesLoader.profilefiles[j].profiles.Contains(gcp))
				{
					profileFile = GenericControllerProfilesLoader.profilefiles[j];
					break;
				}
			}
			if (profileFile != null)
			{
				return profileFile.filename;
			}
			return string.Empty;
		}

		public static bool GetProfileActive(string filename)
		{
			GenericControllerProfilesLoader.ProfileFile profileFile = null;
			int i = GenericControllerProfilesLoader.profilefiles.Count;
			for (int j = 0; j < i; j++)
			{
				if (GenericControllerProfilesLoader.profilefiles[j].filename == filename)
				{
					profileFile = GenericControllerProfilesLoader.profilefiles[j];
					break;
				}
			}
			return profileFile != null && profileFile.active;
		}

		/// <summary>
		/// Collects every loaded file with this name first, then flips only those whose flag
		/// differs. Enabling removes all blacklist copies of the name and saves; disabling adds the
		/// name once and saves. If no loaded file has the name, neither the flags nor the blacklist
		/// change.
		/// </summary>
		public static void SetProfileActive(string filename, bool p_active)
		{
			List<GenericControllerProfilesLoader.ProfileFile> list = new List<ProfileFile>();
			int i = GenericControllerProfilesLoader.profilefiles.Count;
			for (int j = 0; j < i; j++)
			{
				if (GenericControllerProfilesLoader.profilefiles[j].filename == filename)
				{
					list.Add(GenericControllerProfilesLoader.profilefiles[j]);
				}
			}
			int k = list.Count;
			for (int j = 0; j < k; j++)
			{
				GenericControllerProfilesLoader.ProfileFile profileFile = list[j];
				if (profileFile != null && p_active != profileFile.active)
				{
					profileFile.active = p_active;
					if (p_active && GenericControllerProfilesLoader.profileblacklist.Contains(filename))
					{
						for (int l = GenericControllerProfilesLoader.profileblacklist.Count - 1; l > -1; l--)
						{
							if (GenericControllerProfilesLoader.profileblacklist[l] == filename)
							{
								GenericControllerProfilesLoader.profileblacklist.RemoveAt(l);
							}
						}
						GenericControllerProfilesLoader.SaveProfileBlacklist();
					}
					else if (!p_active && !GenericControllerProfilesLoader.profileblacklist.Contains(filename))
					{
						GenericControllerProfilesLoader.profileblacklist.Add(filename);
						GenericControllerProfilesLoader.SaveProfileBlacklist();
					}
				}
			}
		}

		/// <summary>
		/// Ignores the active flag and returns the first match across all files in load order. When
		/// nothing matches, profile is null and the result is false.
		/// </summary>
		public static bool GetProfile(string exactControllerName, out GenericControllerProfile profile)
		{
			int i = GenericControllerProfilesLoader.profilefiles.Count;
			for (int j = 0; j < i; j++)
			{
				GenericControllerProfilesLoader.ProfileFile profileFile = GenericControllerProfilesLoader.profilefiles[j];
				int k = profileFile.profiles.Count;
				for (int l = 0; l < k; l++)
				{
					if (profileFile.profiles[l].exactControllerName == exactControllerName)
					{
						profile = profileFile.profiles[l];
						return true;
					}
				}
			}
			profile = null;
			return false;
		}

		/// <summary>
		/// Same search as GetProfile, but switched-off files are skipped. If an inactive file and a
		/// later active file both name the controller, the active file's profile is returned.
		/// </summary>
		public static bool GetActiveProfile(string exactControllerName, out GenericControllerProfile profile)
		{
			int i = GenericControllerProfilesLoader.profilefiles.Count;
			for (int j = 0; j < i; j++)
			{
				GenericControllerProfilesLoader.ProfileFile profileFile = GenericControllerProfilesLoader.profilefiles[j];
				if (profileFile.active)
				{
					int k = profileFile.profiles.Count;
					for (int l = 0; l < k; l++)
					{
						if (profileFile.profiles[l].exactControllerName == exactControllerName)
						{
							profile = profileFile.profiles[l];
							return true;
						}
					}
				}
			}
			profile = null;
			return false;
		}

		public static string ProfileFolderPath
		{
			get
			{
				return "controllerprofiles";
			}
		}

		/// <summary>
		/// Returns the *.json entries of the profile folder, or an empty array when the folder does
		/// not exist.
		/// </summary>
		public static string[] ProfileFolderFileList
		{
			get
			{
				FileSystem.IFilesystem filesystem = FileSystem.Filesystem.Current;
				string path = GenericControllerProfilesLoader.ProfileFolderPath;
				if (filesystem.Exists(path))
				{
					return FileSystem.Filesystem.FilterFilenames(filesystem.GetFilesInFolder(path), "*.json");
				}
				return new string[0];
			}
		}

		public static void LoadProfiles()
		{
			// Whitelist entries that are not strings are dropped.
			GenericControllerProfilesLoader.whitelist.Clear();
			object storedWhitelist;
			bool hasWhitelist = false;
			if (SaveFile.Instance.TryReadObject("inputwhitelist", "whitelist", out storedWhitelist))
			{
				List<object> whitelistEntries = storedWhitelist as List<object>;
				if (whitelistEntries != null)
				{
					hasWhitelist = true;
					foreach (object entry in whitelistEntries)
					{
						if (entry is string)
						{
							GenericControllerProfilesLoader.whitelist.Add(entry as string);
						}
					}
				}
			}
			// A missing or non-list whitelist is replaced by saving the current, empty whitelist.
			// The blacklist has no such step.
			if (!hasWhitelist)
			{
				GenericControllerProfilesLoader.SaveWhitelist();
			}
			GenericControllerProfilesLoader.profileblacklist.Clear();
			object storedBlacklist;
			if (SaveFile.Instance.TryReadObject("inputwhitelist", "profileblacklist", out storedBlacklist))
			{
				List<object> blacklistEntries = storedBlacklist as List<object>;
				if (blacklistEntries != null)
				{
					foreach (object blacklisted in blacklistEntries)
					{
						if (blacklisted is string)
						{
							GenericControllerProfilesLoader.profileblacklist.Add(blacklisted as string);
						}
					}
				}
			}
			FileSystem.IFilesystem filesystem = FileSystem.Filesystem.Current;
			GenericControllerProfilesLoader.profilefiles.Clear();
			string[] profileFolderFileList = GenericControllerProfilesLoader.ProfileFolderFileList;
			for (int i = 0; i < profileFolderFileList.Length; i++)
			{
				string path = profileFolderFileList[i];
				// Only the last path segment is kept, and the file is read again as folder + "/" +
				// name, whatever path form the listing returned.
				string[] pathParts = path.Split(new char[]
				{
					'/',
					'\\'
				});
				string fileName = pathParts[pathParts.Length - 1];
				if (filesystem.Exists(GenericControllerProfilesLoader.ProfileFolderPath + "/" + fileName))
				{
					GenericControllerProfilesLoader.ProfileFile item = new GenericControllerProfilesLoader.ProfileFile();
					item.profiles = new List<GenericControllerProfile>();
					item.filename = fileName;
					object json = Json.Deserialize(filesystem.ReadFileText(GenericControllerProfilesLoader.ProfileFolderPath + "/" + item.filename), true);
					// Content that is not a JSON object is skipped without error.
					if (json is Dictionary<string, object>)
					{
						Dictionary<string, object> document = json as Dictionary<string, object>;
						List<object> controllers = null;
						if (document.ContainsKey("controllers") && document["controllers"] is List<object>)
						{
							controllers = (document["controllers"] as List<object>);
						}
						List<object> mappings = null;
						if (document.ContainsKey("mappings") && document["mappings"] is List<object>)
						{
							mappings = (document["mappings"] as List<object>);
						}
						// A file needs a mappings list to be used. Without a controllers list, a
						// top-level exactControllerName turns the whole document into one profile.
						// With a controllers list, each entry becomes a profile sharing the same
						// mappings, so 3 controllers yield 3 profiles. Any other file is not
						// added.
						if (mappings != null)
						{
							if (controllers == null && document.ContainsKey("exactControllerName"))
							{
								GenericControllerProfile documentProfile = new GenericControllerProfile(json);
								item.profiles.Add(documentProfile);
								item.active = !GenericControllerProfilesLoader.profileblacklist.Contains(item.filename);
								GenericControllerProfilesLoader.profilefiles.Add(item);
							}
							else if (controllers != null)
							{
								int count = controllers.Count;
								for (int j = 0; j < count; j++)
								{
									GenericControllerProfile controllerProfile = new GenericControllerProfile(controllers[j], mappings);
									item.profiles.Add(controllerProfile);
								}
								item.active = !GenericControllerProfilesLoader.profileblacklist.Contains(item.filename);
								GenericControllerProfilesLoader.profilefiles.Add(item);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// One loaded JSON file: its bare name, whether it is switched on, and the profiles built
		/// from it.
		/// </summary>
		public class ProfileFile
		{
			public string filename;

			public bool active;

			public List<GenericControllerProfile> profiles;
		}
	}
}
