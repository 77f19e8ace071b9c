/*
 * Stores game data as JSON through the current FileSystem. A main save.json holds top-level values
 * and the list of sub-save ids, and each sub-save has its own file named after its id. The static
 * constructor creates the single instance and loads the main file plus every listed sub-save that
 * exists on disk. Writes change only memory until a commit, except that writing to a sub-save that
 * is not open creates it, registers its id in save.json and commits both at once. Every commit
 * method calls onSavesWritten.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;
using FileSystem;

namespace Melvorio
{
    public class SaveFile
    {
        static SaveFile()
        {
            // Set before LoadSave runs, because every read and write goes through this filesystem.
            fs = FileSystem.Filesystem.Current;

            _instance = new SaveFile();
            _instance.LoadSave();
        }

        /// <summary>
        /// Open sub-saves by id, alongside the top-level values of save.json in data.
        /// </summary>
        Dictionary<string, SubFile> savefiles = new Dictionary<string, SubFile>();
        Dictionary<string, object> data = new Dictionary<string, object>();

        private static FileSystem.IFilesystem fs;

        /// <summary>
        /// Holds one sub-save's key-value data in memory; changed is true between a write and the
        /// next CommitSave.
        /// </summary>
        public class SubFile
        {
            public string filepath;
            public bool changed;

            private IFilesystem fs;

            private Dictionary<string, object> data = new Dictionary<string, object>();

            public SubFile(string path, IFilesystem fs)
            {
                this.fs = fs;
                this.filepath = path;

                // A missing file, or JSON that does not deserialize to an object, leaves an empty
                // dictionary; the file appears on disk only at CommitSave.
                if (fs.Exists(path))
                {
                    string json = fs.ReadFileText(path);
                    data = Json.Deserialize(json, true) as Dictionary<string, object>;
                    if (data == null)
                    {
                        data = new Dictionary<string, object>();
                    }
                }

                changed = false;
            }

            public void CommitSave()
            {
                // Rewrites the whole file from the dictionary each time, not just the changed
                // keys.
                string serialized = Json.Serialize(data, false);
                fs.WriteFileText(filepath, serialized);
                changed = false;
            }

            public void WriteObject(string id, object obj)
            {
                // Null values are dropped, so writing null cannot remove or clear an existing key.
                if (obj == null)
                {
                    return;
                }
                if (!data.ContainsKey(id))
                {
                    data.Add(id, obj);
                }
                else
                {
                    data[id] = obj;
                }

                changed = true;
            }

            public bool TryReadObject(string id, out object obj)
            {
                if (data.ContainsKey(id))
                {
                    obj = data[id];
                    return true;
                }
                else
                {
                    obj = null;
                    return false;
                }
            }
        }

        private static SaveFile _instance;

        /// <summary>
        /// Key in save.json whose list names every sub-save to open at load.
        /// </summary>
        public const string SavefilesId = "saves";

        public const string SystemSettingsFileId = "system";
        public const string SystemSettingsId = "systemsettings";

        public const string MusicSettingsFileId = "music";
        public const string MusicRandomOffId = "musicoff";

        public const string NameTagsFileId = "tags";
        public const string NameTagsId = "nametags";

        public const string ModeSettingsFileId = "mode";
        public const string ModeSettingsId = "modesettings";

        public const string TeamSettingsFileId = "team";
        public const string TeamSettingsId = "teamsettings";

        public const string StageSettingsFileId = "stage";
        public const string StageBlacklistId = "blacklistrandom";

        public const string ControllerSettingsFileId = "controls";
        public const string ControllerSettingsId = "savedcontrols";
        public const string ControllerSettingsProfilesId = "savedprofiles";
        public const string ControllerSettingsRecentProfilesId = "recentprofiles";

        public const string ControllerKeyboardStaticSettingsId = "statickeyboard";

        public const string ArcadeFileId = "arcade";
        public const string ArcadeHighscoresId = "highscores";

        public const string ProgressFileId = "progress";
        public const string ProgressTutorialId = "tutorial";
        public const string ProgressLastVersionStartedId = "lastversion";

        public const string OnlineFileId = "online";
        public const string OnlineQuickSearchId = "quick";
        public const string OnlinePlayerChoiceId = "player";
        public const string OnlineLobbyMusicMutedId = "mutelobby";
        public const string OnlineLobbyHideEmotesId = "hideemotes";

        public const string OnlineMessagePadding = "padding";

        public const string ReplaysPath = "/replays";

        public const string GalleryFileId = "gallery";
        public const string GalleryReadId = "read";

        public const string ControllerWhitelistFileId = "inputwhitelist";
        public const string ControllerWhitelistId = "whitelist";
        public const string ControllerProfileBlacklistId = "profileblacklist";

        public const string LocalizationFileId = "localization";
        public const string LocalizationLangId = "lang";
        

        public static SaveFile Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Reflects unsaved writes to save.json's own values only; each SubFile tracks its own
        /// changes.
        /// </summary>
        bool changed = false;
        public bool Changed
        {
            get
            {
                return changed;
            }
        }

        /// <summary>
        /// Raised after every commit method, even one that wrote nothing.
        /// </summary>
        public System.Action onSavesWritten;

        public void TriggerSavesWrittenAction()
        {
            if (onSavesWritten != null)
            {
                onSavesWritten();
            }
        }

        private string SaveFilePath { get { return "save.json"; } }

        /// <summary>
        /// Sub-save ids become file names beside save.json; for example, id music gives music.json.
        /// </summary>
        private string MakeSavePath(string fileid) { return fileid + ".json"; }

        /// <summary>
        /// On first load data already starts empty, so a missing save.json leaves it empty. A parse
        /// that yields no object sets data to null, which the final branch replaces with an empty
        /// dictionary.
        /// </summary>
        private void LoadSave()
        {
            // Load actual save file from file
            if (fs.Exists(SaveFilePath))
            {
                string json = fs.ReadFileText(SaveFilePath);
                data = Json.Deserialize(json, true) as Dictionary<string, object>;
            }

            changed = false;

            // Subsave files
            if (data != null && data.ContainsKey(SavefilesId))
            {
                // Open all subsaves
                List<object> subsaves = data[SavefilesId] as List<object>;
                if (subsaves != null)
                {
                    foreach (var s in subsaves)
                    {
                        string id = s as string;
                        if (id != null)
                        {
                            string path = MakeSavePath(id);
                            // A listed id whose file is missing stays out of savefiles; the next
                            // write to it recreates the file without adding the id to the list
                            // twice.
                            if (fs.Exists(path))
                            {
                                SubFile f = new SubFile(path, fs);
                                savefiles[id] = f;
                            }
                        }
                    }
                }
            }
            else if (data == null)
            {
                // Didn't find save file or save parse failed. 
                data = new Dictionary<string, object>();
            }
        }

        public void ReloadSavesFromFile()
        {
            // Unsaved changes in memory are discarded, and open sub-saves are replaced by new
            // SubFile objects read from disk.
            savefiles.Clear();
            data.Clear();

            changed = false;

            LoadSave();
        }

        /// <summary>
        /// Writes save.json only; pending writes to sub-saves stay in memory.
        /// </summary>
        public void CommitSave()
        {
            string serialized = Json.Serialize(data, false);
            fs.WriteFileText(SaveFilePath, serialized);
            changed = false;

            TriggerSavesWrittenAction();
        }

        /// <summary>
        /// Writes save.json, then every open sub-save, whether or not it changed.
        /// </summary>
        public void CommitAllSaves()
        {
            string serialized = Json.Serialize(data, false);
            fs.WriteFileText(SaveFilePath, serialized);
            changed = false;

            foreach (KeyValuePair<string, SubFile> file in savefiles)
            {
                file.Value.CommitSave();
            }

            TriggerSavesWrittenAction();
        }

        public void CommitSave(string fileid)
        {
            // An id that is not open writes nothing, yet onSavesWritten still fires.
            if (savefiles.ContainsKey(fileid))
            {
                savefiles[fileid].CommitSave();
            }

            TriggerSavesWrittenAction();
        }

        /// <summary>
        /// Stores to save.json's top level, nulls included, unlike SubFile.WriteObject.
        /// </summary>
        public void WriteObject(string id, object obj)
        {
            if (!data.ContainsKey(id))
            {
                data.Add(id, obj);
            }
            else
            {
                data[id] = obj;
            }

            changed = true;
        }

        public void WriteObject(string fileid, string id, object obj)
        {
            // An open sub-save only changes in memory; the else branch below is the only path here
            // that writes to disk.
            if (savefiles.ContainsKey(fileid))
            {
                savefiles[fileid].WriteObject(id, obj);
            }
            else
            {
                // create a new subsave...
                List<object> saves;
                object obj_subsavelist;
                if (TryReadObject(SavefilesId, out obj_subsavelist))
                {
                    saves = obj_subsavelist as List<object>;
                }
                else
                {
                    saves = new List<object>();
                }
                if (!saves.Contains(fileid))
                {
                    saves.Add(fileid);
                }
                // The id is registered and save.json committed before the new file exists, which
                // also writes any other pending top-level values.
                WriteObject(SavefilesId, saves);
                CommitSave();

                // If a file with this name already exists on disk, its contents are loaded first
                // and kept alongside the new key.
                SubFile f = new SubFile(MakeSavePath(fileid), fs);
                f.WriteObject(id, obj);
                savefiles.Add(fileid, f);
                // The new sub-save is committed immediately, so the first write to any sub-save
                // reaches disk without an explicit commit.
                CommitSave(fileid);
            }

            // Set on both branches, so it can be true while save.json itself has no pending
            // change.
            changed = true;
        }

        public bool TryReadObject(string id, out object obj)
        {
            if (data.ContainsKey(id))
            {
                obj = data[id];
                return true;
            }
            else
            {
                obj = null;
                return false;
            }
        }

        /// <summary>
        /// An id that is not open reads as missing with obj null, even if its file exists but was
        /// never listed in save.json.
        /// </summary>
        public bool TryReadObject(string fileid, string id, out object obj)
        {
            if (savefiles.ContainsKey(fileid))
            {
                return savefiles[fileid].TryReadObject(id, out obj);
            }
            else
            {
                obj = null;
                return false;
            }
        }
    }
}
