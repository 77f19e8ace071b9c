/*
 * Keeps controller bindings, named control profiles and each controller's most recently used
 * profile id in memory, and persists them as separate sections of the controls sub-save in
 * SaveFile. The static constructor creates the single instance on first access and fills it from
 * the sub-save, but only when the format key is present; otherwise it writes its empty state back
 * at once, overwriting the stored sections. Callers then change state through the instance, which
 * finds profiles by linear scans over profileId, and must call WriteAndSave to serialize
 * everything and commit the sub-save.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class ControlSave
    {
        static ControlSave()
        {
            _instance = new ControlSave();

            // Check if file is valid save file
            object fileformat;
            // A missing format key means either a first run or a save with another structure.
            // WriteAndSave also writes the key, so the next start takes the normal loading path
            // below.
            if (!SaveFile.Instance.TryReadObject(controlSaveId, SettingsFormatMatchKey, out fileformat))
            {
                // file doesn't have the confirm string, which means settings version doesn't match.
                _instance.WriteAndSave();
                return;
            }

            object jsonsavedconfigs;
            object jsonsavedprofiles;
            object jsonrecentprofiles;

            // Each section is read on its own and skipped when it is absent or has the wrong JSON
            // shape, so one bad section does not block the others.
            if (SaveFile.Instance.TryReadObject(controlSaveId, "savedcontrols", out jsonsavedconfigs))
            {
                // parse saved controls
                Dictionary<string, object> savedcontrols = jsonsavedconfigs as Dictionary<string, object>;
                if (savedcontrols != null)
                {
                    foreach (KeyValuePair<string, object> saved in savedcontrols)
                    {
                        _instance.savedControls.Add(saved.Key, saved.Value);
                    }
                }
            }

            if (SaveFile.Instance.TryReadObject(controlSaveId, "savedprofiles", out jsonsavedprofiles))
            {
                // parse saved controls profiles
                List<object> savedprofiles = jsonsavedprofiles as List<object>;
                if (savedprofiles != null)
                {
                    // Counts profiles per name across the whole list before any count is assigned,
                    // so two profiles with the same name both end with profileNameDuplicate 2, and
                    // a unique name gets 1.
                    Dictionary<string, int> duplicates = new Dictionary<string, int>();

                    foreach (var d in savedprofiles)
                    {
                        ControlSaveProfile prof = new ControlSaveProfile();
                        prof.ParseObject(d);
                        if (duplicates.ContainsKey(prof.profileName))
                        {
                            duplicates[prof.profileName]++;
                        }
                        else
                        {
                            duplicates[prof.profileName] = 1;
                        }

                        _instance.loadedProfiles.Add(prof);
                    }

                    foreach (var profile in _instance.loadedProfiles)
                    {
                        profile.profileNameDuplicate = duplicates[profile.profileName];
                    }
                }
            }

            if (SaveFile.Instance.TryReadObject(controlSaveId, "recentprofiles", out jsonrecentprofiles))
            {
                // parse most recently used profiles
                Dictionary<string, object> recentprofiles = jsonrecentprofiles as Dictionary<string, object>;
                if (recentprofiles != null)
                {
                    foreach (KeyValuePair<string, object> saved in recentprofiles)
                    {
                        _instance.recentProfiles.Add(saved.Key, saved.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Adds or replaces the bindings kept outside any profile for one controller id; nothing
        /// reaches disk until WriteAndSave.
        /// </summary>
        public void SetSavedControls(string controllerId, object controlConfig)
        {
            if (!savedControls.ContainsKey(controllerId))
            {
                savedControls.Add(controllerId, controlConfig);
            }
            else
            {
                savedControls[controllerId] = controlConfig;
            }
        }

        public bool TryGetSavedControls(string controllerId, out object controlConfig)
        {
            if (savedControls.ContainsKey(controllerId))
            {
                controlConfig = savedControls[controllerId];
                return true;
            }
            else
            {
                controlConfig = null;
                return false;
            }
        }

        /// <summary>
        /// This is only a count: valid indexes for GetProfileId run from 0 to this value minus 1,
        /// in list order.
        /// </summary>
        public int LoadedProfiles { get { return loadedProfiles.Count; } }

        /// <summary>
        /// Indexer assignment adds or overwrites, so each controller keeps one recent profile id.
        /// </summary>
        public void SetRecentProfile(string controllerId, string profileId)
        {
            recentProfiles[controllerId] = profileId;
        }

        /// <summary>
        /// Returns an empty string when the controller has no entry or its stored value is not a
        /// string.
        /// </summary>
        public string GetRecentProfile(string controllerId)
        {
            object recentprofile;
            if (recentProfiles.TryGetValue(controllerId, out recentprofile))
            {
                if (recentprofile as string != null)
                {
                    return recentprofile as string;
                }
            }
            return string.Empty;
        }

        public string GetProfileId(int profile)
        {
            if (profile >= 0 && profile < loadedProfiles.Count)
            {
                return loadedProfiles[profile].profileId;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Null or empty ids are rejected before the scan; after that, any profile with an equal id
        /// counts.
        /// </summary>
        public bool HasLoadedProfile(string profileId)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                return false;
            }

            foreach (var profile in loadedProfiles)
            {
                if (profile.profileId == profileId)
                {
                    return true;
                }
            }
            return false;
        }

        public string GetProfileName(string profileId)
        {
            foreach (var profile in loadedProfiles)
            {
                if (profile.profileId == profileId)
                {
                    return profile.profileName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the controller types saved in the first matching profile into a new array. An
        /// unknown id gives an empty array, never null.
        /// </summary>
        public string[] GetControllerTypes(string profileId)
        {
            foreach (var profile in loadedProfiles)
            {
                if (profile.profileId == profileId)
                {
                    string[] types = new string[profile.savedControls.Keys.Count];
                    int idx = 0;
                    foreach (var s in profile.savedControls.Keys)
                    {
                        types[idx++] = s;
                    }
                    return types;
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Names act as the key here: if a profile already has this name, its id is returned in
        /// profileId and no profile is added.
        /// </summary>
        public void CreateNewProfile(string profileName, out string profileId)
        {
            profileId = string.Empty;

            foreach (var p in loadedProfiles)
            {
                if (p.profileName == profileName)
                {
                    profileId = p.profileId;
                    return;
                }
            }

            ControlSaveProfile profile = new ControlSaveProfile();
            profile.profileName = profileName;
            // Starts at 1 because no loaded profile shares this name; the loop above would have
            // returned otherwise.
            profile.profileNameDuplicate = 1;

            // Find unique id
            int loaded = loadedProfiles.Count;
            // Candidates start at pid plus the profile count and step up until one is unused. For
            // example, three profiles with ids pid0, pid3 and pid1 reject pid3 and settle on pid4.
            string profileIdCandidate = "pid" + loaded;

            bool unique = false;
            while (!unique)
            {
                unique = true;
                foreach (var p in loadedProfiles)
                {
                    if (p.profileId == profileIdCandidate)
                    {
                        unique = false;
                        break;
                    }
                }

                if (!unique)
                {
                    loaded++;
                    profileIdCandidate = "pid" + loaded;
                }
            }

            profile.profileId = profileIdCandidate;
            // Every existing profile's index moves up by one, which changes what GetProfileId
            // returns for a given index.
            loadedProfiles.Insert(0, profile); // insert at start to make it the first profile.
            profileId = profileIdCandidate;
        }

        public void DeleteProfile(string profileId)
        {
            // Walks backwards so RemoveAt does not skip the element after a removed one, and
            // removes every profile with the id, not only the first.
            for (int i = loadedProfiles.Count - 1; i >= 0; i--)
            {
                if (loadedProfiles[i].profileId == profileId)
                {
                    loadedProfiles.RemoveAt(i);
                }
            }
        }

        public void SetControllerTypeSaveToProfile(string controllerType, string profileId, object controlConfig)
        {
            ControlSaveProfile profile = null;
            foreach (var p in loadedProfiles)
            {
                if (p.profileId == profileId)
                {
                    profile = p;
                    break;
                }
            }

            // An unknown profile id is ignored without error; otherwise the first matching profile
            // receives the bindings.
            if (profile != null)
            {
                profile.SetSavedControls(controllerType, controlConfig);
            }
        }

        public bool TryGetProfileSavedControls(string controllerType, string profileId, out object controlConfig)
        {
            ControlSaveProfile profile = null;
            foreach (var p in loadedProfiles)
            {
                if (p.profileId == profileId)
                {
                    profile = p;
                    break;
                }
            }

            if (profile != null)
            {
                // An unknown profile id reports false with a null config.
                return profile.TryGetSavedControls(controllerType, out controlConfig);
            }

            controlConfig = null;
            return false;
        }

        /// <summary>
        /// Writes all sections and the format key into the controls sub-save, then commits only
        /// that sub-save; the first write creates the sub-save if it does not exist yet.
        /// </summary>
        public void WriteAndSave()
        {
            SaveFile.Instance.WriteObject(controlSaveId, "savedcontrols", savedControls);

            // savedProfiles is a reused buffer, cleared so profiles from earlier saves are not
            // written twice; each call refills it from loadedProfiles via ToDict.
            savedProfiles.Clear();
            //  build save profiles
            foreach (var p in loadedProfiles)
            {
                savedProfiles.Add(p.ToDict());
            }
            SaveFile.Instance.WriteObject(controlSaveId, "savedprofiles", savedProfiles);
            SaveFile.Instance.WriteObject(controlSaveId, "recentprofiles", recentProfiles);
            // The static constructor checks for this key before loading the other sections.
            SaveFile.Instance.WriteObject(controlSaveId, SettingsFormatMatchKey, "ok");

            SaveFile.Instance.CommitSave(controlSaveId);
        }

        /// <summary>
        /// After WriteAndSave, the sub-save's data holds these same collection objects as
        /// references, not copies.
        /// </summary>
        Dictionary<string, object> savedControls = new Dictionary<string, object>();
        Dictionary<string, object> recentProfiles = new Dictionary<string, object>();
        List<object> savedProfiles = new List<object>();
        List<ControlSaveProfile> loadedProfiles = new List<ControlSaveProfile>();

        const string controlSaveId = SaveFile.ControllerSettingsFileId;
        /// <summary>
        /// Changing this value makes every existing controls sub-save fail the startup check and be
        /// reset to empty.
        /// </summary>
        const string SettingsFormatMatchKey = "settingsformat_2";
        static ControlSave _instance;
        public static ControlSave Instance { get { return _instance; } }
    }
}
