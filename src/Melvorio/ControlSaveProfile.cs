/*
 * Holds a named profile that maps each controller type to a saved control configuration, and
 * converts it to and from a string-keyed dictionary under the short keys "pid", "pn" and "c".
 * SetSavedControls adds or replaces one controller type's entry and TryGetSavedControls reads it
 * back, both working on whatever dictionary ParseObject last assigned.
 */
using System.Collections.Generic;

namespace Melvorio {
	public class ControlSaveProfile {
		public string profileId;
		public string profileName;
		public int profileNameDuplicate;
		public Dictionary<string, object> savedControls = new Dictionary<string, object>();

		/// <summary>
		/// ToDict reuses this one dictionary, so each call overwrites and returns the same
		/// instance; profileNameDuplicate is not written to it.
		/// </summary>
		private Dictionary<string, object> dict = new Dictionary<string, object>();
		public Dictionary<string, object> ToDict() {
			dict["pid"] = profileId;
			dict["pn"] = profileName;
			dict["c"] = savedControls;
			return dict;
		}
		/// <summary>
		/// Keys that are missing leave their fields unchanged, and input that is not a string-keyed
		/// dictionary changes nothing.
		/// </summary>
		public void ParseObject(object obj) {
			var serDict = obj as Dictionary<string, object>;
			if(serDict != null) {
				object val;
				if(serDict.TryGetValue("pid", out val)) { profileId = val as string; }
				if(serDict.TryGetValue("pn", out val)) { profileName = val as string; }
				if(serDict.TryGetValue("c", out val)) { savedControls = val as Dictionary<string, object>; }
			}
		}
		public void SetSavedControls(string controllerType, object controlConfig) {
			if(!savedControls.ContainsKey(controllerType)){
				savedControls.Add(controllerType, controlConfig);
				return;
			}
			savedControls[controllerType] = controlConfig;
		}
		public bool TryGetSavedControls(string controllerType, out object controlConfig) {
			if(savedControls.ContainsKey(controllerType)) {
				controlConfig = savedControls[controllerType];
				return true;
			}
			controlConfig = null;
			return false;
		}
	}
}
