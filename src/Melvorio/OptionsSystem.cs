/*
 * Holds player settings in five option groups, which are loaded from a binary file when the system
 * is built and written back by Flush. The file holds a version number, a variable-length group
 * count, and then, for each group, an ASCII type id followed by that group's own fields. On load
 * each id is matched to a group by name, and the file version is passed on so older layouts can
 * skip fields they lack. Each group keeps a HasChanges flag that its setters raise on real changes
 * and that Read, Write and InitDefaults clear; the system-wide HasChanges is true if any group's
 * flag is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio {
public class OptionsSystem {
    	/// <summary>
    	/// The order of the AddOpts calls in the constructor sets the order in which Flush writes
    	/// the groups.
    	/// </summary>
    	private List<OptsBase> mOpts = new List<OptsBase>();

		public SoundOptions Sound { get; private set; }
		public OnlineOptions Online { get; private set; }
		public GraphicsOptions Graphics { get; private set; }
		public LangOptions Language { get; private set; }
		public ProfileOptions Profile { get; private set; }

	/// <summary>
	/// Flush always writes this value, and readers compare against it: from 3 the region is stored,
	/// from 4 announcer volume, from 5 screen mode, from 6 antialiasing.
	/// </summary>
	const uint CurrVersion = 6;
		private string mFilename;
		/// <summary>
		/// Static, so only the first LangOptions built loads language definitions from Resources;
		/// later instances, such as those created by ForceOptionsReload, reuse the same array.
		/// </summary>
		private static LangOptions.LangDef[] currentLangData;
		/// <summary>
		/// Reused by every Flush, which clears it before writing.
		/// </summary>
		private FastOutStream mWriter = new FastOutStream(32);

		public OptionsSystem(string filename) {
			mFilename = filename;

			Sound = AddOpts(new SoundOptions(this));
			Online = AddOpts(new OnlineOptions(this));
			Graphics = AddOpts(new GraphicsOptions(this));
			Language = AddOpts(new LangOptions(this));
			Profile = AddOpts(new ProfileOptions(this));

		var filesys = FileSystem.Filesystem.Current;
			if ( filesys.Exists(filename) ) {
			FastInStream stream = new FastInStream(filesys.ReadFileBytes(filename), 0,0);

			// Passed unchanged to each group's Read so it can branch on older layouts.
			uint version = stream.ReadUInt32();

				uint optCount = stream.ReadVariableUInt32();
				for ( int i = 0; i < optCount; i++ ) {
					string  optId = stream.ReadAscii();

					// When the file exists, a group whose id is absent from it keeps its
					// constructor state, and InitDefaults is never called for it.
					OptsBase s = GetOptsById(optId);
					if ( s != null ) {
						s.Read(stream, version);
					}
					else {
						Debug.LogError("No options of id " + optId);	
					}
				}
			}
			else {
				// Defaults are applied only when there is no file at all.
				foreach ( OptsBase o in mOpts ) {
					o.InitDefaults();
				}
			}
		}

    		/// <summary>
    		/// Rewrites the whole file from the current values, and each group's Write clears its
    		/// HasChanges along the way.
    		/// </summary>
    		public void Flush() {
			mWriter.Clear();
			mWriter.Write(CurrVersion);
    			mWriter.WriteVariableUInt32((uint)mOpts.Count);

				foreach ( OptsBase  opt in mOpts ) {
					mWriter.WriteAscii(opt.TypeId);
					opt.Write(mWriter);
			}



			FileSystem.Filesystem.Current.WriteFileBytes(mFilename, mWriter.ToArray());
		}

		/// <summary>
		/// Returns its argument with its own type so the constructor can register a group and
		/// assign the matching property in one step.
		/// </summary>
		private T AddOpts<T>(T newOpts) where T : OptsBase {
			mOpts.Add(newOpts);
			return newOpts;
		}

		/// <summary>
		/// Linear search that returns the first group with this id, or null if none matches.
		/// </summary>
		private OptsBase GetOptsById(string id) {
				foreach ( OptsBase o in mOpts ) {
					if ( o.TypeId == id ) {
						return o;
					}
				}
				return null;
		}

		/// <summary>
		/// Template for a group. Read, Write and InitDefaults each run the subclass hook and clear
		/// HasChanges. Read clears the flag after DoRead because some DoRead methods assign through
		/// setters that raise it.
		/// </summary>
		public abstract class OptsBase {

		public string TypeId { get; private set; }

		public bool HasChanges { get; protected set; }

			protected abstract void DoWrite(FastOutStream writer);
			protected abstract void DoRead(FastInStream reader, uint version);
			protected abstract void DoInitDefaults();

			protected OptsBase(OptionsSystem owner, string typeid) {
				TypeId = typeid;
			}

			public void Write(FastOutStream writer) {
				HasChanges = false;
				DoWrite(writer);	
			}

			public void Read(FastInStream reader, uint version) {
				DoRead(reader, version);
				HasChanges = false;
			}

			public void InitDefaults() {
				DoInitDefaults();
				HasChanges = false;
			}
		}

    	/// <summary>
    	/// Lets SoundOptions keep volumes before GameSound exists and then forward them once it
    	/// does.
    	/// </summary>
    	abstract class SoundSystem {
    		public abstract float MasterVolume { get; set; }
    		public abstract float MusicVolume { get; set; }
    		public abstract float SoundVolume { get; set; }
			public abstract float AnnouncerVolume { get; set; }

		}

		/// <summary>
		/// Keeps volumes in memory until the real sound system arrives.
		/// </summary>
		class DummySoundSystem : SoundSystem {
			public override float MasterVolume { get; set; }
			public override float MusicVolume { get; set; }
			public override float SoundVolume { get; set; }
			public override float AnnouncerVolume { get; set; }
		}

		/// <summary>
		/// Forwards each volume directly to the GameSound instance.
		/// </summary>
		class RealSoundSystem : SoundSystem {

    		GameSound system;

			public RealSoundSystem(GameSound sys) {
				system = sys;
			}

			public override float MasterVolume {
				get { return system.MasterVolume; }
				set { system.MasterVolume = value; }
			}
			public override float MusicVolume {
				get { return system.MusicVolume; }
				set { system.MusicVolume = value; }
			}
			public override float SoundVolume {
				get { return system.SoundVolume; }
				set { system.SoundVolume = value; }
			}

			public override float AnnouncerVolume {
				get { return system.AnnouncerVolume; }
				set { system.AnnouncerVolume = value; }
			}
		}

		public class SoundOptions : OptsBase {

			private SoundSystem sound;
			/// <summary>
			/// Set on any volume change or read; GotRealSoundSystem copies the volumes into the
			/// real system only when it is set. InitDefaults does not set it.
			/// </summary>
			private bool copyReal;

			public float MasterVolume {
				get {
					return sound.MasterVolume;
				}
				set {
					// Only a different value marks the group changed, so writing the same value
					// back does not cause a save.
					if ( sound.MasterVolume != value ) {
						sound.MasterVolume = value;
						HasChanges = true;
						copyReal = true;
					}
				}
			}
			public float MusicVolume {
				get {
					return sound.MusicVolume;
				}
				set {
					if ( sound.MusicVolume != value ) {
						sound.MusicVolume = value;
						HasChanges = true;
						copyReal = true;
					}
				}
			}
			public float SoundVolume {
				get {
					return sound.SoundVolume;
				}
				set {
					if ( sound.SoundVolume != value ) {
						sound.SoundVolume = value;
						HasChanges = true;
						copyReal = true;
					}
				}
			}

			public float AnnouncerVolume {
				get {
					return sound.AnnouncerVolume;
				}
				set {
					if ( sound.AnnouncerVolume != value ) {
						sound.AnnouncerVolume = value;
						HasChanges = true;
						copyReal = true;
					}
				}
			}

			/// <summary>
			/// If GameSound already exists it is wrapped directly; otherwise a dummy holds the
			/// values and the group subscribes to OnInited to swap in the real system later.
			/// </summary>
			public SoundOptions(OptionsSystem sys) : base(sys, "snd") {
				var snd = GameSound.Instance;
				if ( snd != null ) {
					sound = new RealSoundSystem(snd);
				}
				else {
					sound = new DummySoundSystem();
					GameSound.OnInited += GotRealSoundSystem;
				}


			}

			protected override void DoWrite(FastOutStream writer) {

				writer.Write(sound.MasterVolume);
				writer.Write(sound.MusicVolume);
				writer.Write(sound.SoundVolume);
				writer.Write(sound.AnnouncerVolume);
			}

			protected override void DoRead(FastInStream reader, uint version) {
				sound.MasterVolume = reader.ReadSingle();
				sound.MusicVolume = reader.ReadSingle();
				sound.SoundVolume = reader.ReadSingle();

				// Files older than version 4 have no announcer volume, so it keeps whatever value
				// the current sound system holds.
				if ( version >= 4 ) {
					sound.AnnouncerVolume = reader.ReadSingle();
				}

				copyReal = true;
			}

			protected override void DoInitDefaults() {
				sound.MasterVolume = 1.0f;
				sound.MusicVolume = 1.0f;
				sound.SoundVolume = 1.0f;
				sound.AnnouncerVolume = 1.0f;
			}


			/// <summary>
			/// Replaces the dummy with a wrapper around the newly initialized GameSound, copying
			/// the pending volumes over first if any were set.
			/// </summary>
			void GotRealSoundSystem( GameSound sys ) {

				var newSoundSys = new RealSoundSystem(sys);
				
				if ( copyReal ) {
					newSoundSys.MasterVolume = sound.MasterVolume;
					newSoundSys.MusicVolume = sound.MusicVolume;
					newSoundSys.SoundVolume = sound.SoundVolume;
					newSoundSys.AnnouncerVolume = sound.AnnouncerVolume;
					copyReal = false;
				}

				sound = newSoundSys;

				Debug.Log("Sound system options inited");
			}
		}

		public class OnlineOptions : OptsBase {

			public OnlineOptions(OptionsSystem sys) : base(sys, "online") {
				
			}

			bool platformRestrict;
			SlapNetwork.RegionData preferredRegion;

			public bool RestrictPlatform {
				get {
					return platformRestrict;
				}
				set {
					if ( platformRestrict != value ) {
						platformRestrict = value;
						HasChanges = true;
					}
				}
			}

			public SlapNetwork.RegionData PreferredRegion {
				get {
					return preferredRegion;
				}
				set {
					// Only the token is compared, so a region with the same token but a new name
					// is ignored and not marked changed.
					if ( preferredRegion.token != value.token ) {
						preferredRegion = value;
						HasChanges = true;
					}
				}
			}

			/// <summary>
			/// Returns false when the token is null, empty or whitespace, as it is after defaults.
			/// </summary>
			public bool GetPreferredRegion(out SlapNetwork.RegionData data) {
				if ( !String.IsNullOrWhiteSpace(preferredRegion.token) ) {
					data = preferredRegion;
					return true;
				}

				data = default(SlapNetwork.RegionData);
				return false;
			}

			protected override void DoInitDefaults() {
				platformRestrict = false;
				preferredRegion = default(SlapNetwork.RegionData);
			}

			protected override void DoRead(FastInStream reader, uint version) {
				platformRestrict = reader.ReadBoolean();
				// Before version 3 no region is stored, and preferredRegion keeps its previous
				// value.
				if ( version >= 3 ) {
					preferredRegion.token = reader.ReadAscii();
					preferredRegion.name = reader.ReadAscii();
				}
			}

			protected override void DoWrite(FastOutStream writer) {
				writer.Write(platformRestrict);
				writer.WriteAscii(preferredRegion.token);
				writer.WriteAscii(preferredRegion.name);
			}
		}

		public class GraphicsOptions : OptsBase {

			private Resolution lastResolution;
			private FullScreenMode screenMode;
			private int antialiasing;
			/// <summary>
			/// While false, the Resolution getter reports Screen.currentResolution instead of
			/// lastResolution.
			/// </summary>
			private bool hasRes;

		/// <summary>
		/// Read once at construction and used as an upper bound when filtering resolutions and
		/// restoring saved ones.
		/// </summary>
		int displayWidth;
		int displayHeight;
			public GraphicsOptions(OptionsSystem sys) : base(sys, "gfx") {
				displayWidth = Display.main.systemWidth;
				displayHeight = Display.main.systemHeight;
			}

			/// <summary>
			/// Always true, so DoWrite always writes the graphics block.
			/// </summary>
			public bool IsAvailable { get { return true; } }
		
			public int Quality {
				get {
					return QualitySettings.GetQualityLevel();
				}
				set {

					if ( QualitySettings.GetQualityLevel() != value ) {
						// The antialiasing value is applied again after the level switch because a
						// Unity quality level carries its own antialiasing setting.
						QualitySettings.SetQualityLevel(value,true);
						QualitySettings.antiAliasing = antialiasing;
						HasChanges = true;
					}

				}
			}

			public string[] GetQualityLevels() {
				return QualitySettings.names;
			}

			/// <summary>
			/// Neither raises HasChanges nor applies anything; the mode takes effect at the next
			/// SetResolution call.
			/// </summary>
			public FullScreenMode Fullscreen {
				get {
					return screenMode;
				}
				set {
					screenMode = value;
				}
			}

			public int Antialiasing {
				get {
					return antialiasing;
				}
				set {
					QualitySettings.antiAliasing = antialiasing = value;
				}
			}

			public Resolution Resolution {
				get {
					
					if (hasRes) {
						return lastResolution;
					}
					
					return Screen.currentResolution;
				}
				set {
					var currRes = Screen.currentResolution;


					// A resolution equal to the current one is not applied and does not update
					// lastResolution.
					if (
						value.width != currRes.width ||
						value.height != currRes.height ||
						value.refreshRate != currRes.refreshRate
					) {

						Screen.SetResolution(value.width, value.height, Fullscreen, value.refreshRate);

						lastResolution = value;
						hasRes = true;
					}

				}
			}
			/// <summary>
			/// Applies the resolution and mode without comparing them to the current ones and
			/// records both for DoWrite.
			/// </summary>
			public void SetResAndFullscreen(Resolution res, FullScreenMode fullscreen)
			{
				lastResolution = res;
				screenMode = fullscreen;
				hasRes = true;
				Screen.SetResolution(res.width, res.height, fullscreen, res.refreshRate);
			}


			/// <summary>
			/// Keeps only 16:9 modes that fit the display size captured at construction, one entry
			/// per size. For example, 1920x1080 gives 120 == 120 and is kept, while 1366x768 gives
			/// 85.375 vs 85.333 and is dropped.
			/// </summary>
			public Resolution[] GetResolutions() {
				var l = new List<Resolution>();
				// filter resolutions before adding to list
				foreach(Resolution r in Screen.resolutions) {
					// Aspect ratio = (horizontal : vertical)
					var w = (float)r.width;
					var h = (float)r.height;

					// is a 16:9 aspect, fit within display resolution (don't allow doublescaled resolutions on some windows machines)
					if ((w / 16) == (h / 9) && (r.width <= displayWidth) && (r.height <= displayHeight)) {
						// For a size already listed, a new refresh rate replaces the earlier entry
						// only if it is at most 60 and higher than it. So 50 followed by 60 keeps
						// 60, but 60 followed by 144 keeps 60.
						bool continuous = false;
						// we need to check each one last 
						for (int i = 0; i < l.Count; i++) {
							Resolution lastRes = l[i];
							if (lastRes.Equals(l)) {
								continuous = true;
								break;
							}
							// if xy are equal then we need to take one with
							// higher refresh rate
							if ((lastRes.width == r.width) && (lastRes.height == r.height)) {
								// if refresh rate is < 60 and is greater than the last one
								// we take last one as the higher
								if (r.refreshRate <= 60 && r.refreshRate > lastRes.refreshRate) {
									l.Remove(lastRes);
									continuous = false;
									break;
								} else {
									continuous = true;
									break;
								}
							}
						}
						// just add the resolution
						if (!continuous) {
							l.Add(r);
						}

					}
				}
				return l.ToArray();
			}

			bool IsResolutionContained(Resolution res, List<Resolution> list) {
				var continuous = false;
				// we need to check each one last 
				for (int i = 0; i < list.Count; i++) {
					Resolution lastRes = list[i];
					if (lastRes.Equals(res)) {
						continuous = true;
						break;
					}
					// if xy are equal then we need to take one with
					// higher refresh rate
					if ((lastRes.width == res.width) && (lastRes.height == res.height)) {
						// if refresh rate is < 60 and is greater than the last one
						// we take last one as the higher
						if (res.refreshRate <= 60 && res.refreshRate > lastRes.refreshRate) {
							list.Remove(lastRes);
							continuous = false;
							break;
						}
					}
				}

				return continuous;
			}

			/// <summary>
			/// Gives the distinct refresh rates of at least 60 in the order Screen.resolutions
			/// first lists them.
			/// </summary>
			public List<int> GetRefreshRates() {
				var l = new List<int>();
				foreach(Resolution r in Screen.resolutions) {
					if (r.refreshRate >= 60) {
						if (!l.Contains(r.refreshRate)) {
							l.Add(r.refreshRate);
						}
					}
				}
				return l;
			}

			/// <summary>
			/// Only the screen mode gets a default; quality, resolution and antialiasing stay at
			/// Unity's current values, and hasRes stays false.
			/// </summary>
			protected override void DoInitDefaults() {
				screenMode = FullScreenMode.FullScreenWindow;
			}

			protected override void DoRead(FastInStream reader, uint version) {

				bool hasGraphicsInfo = reader.ReadBoolean();
				// Cleared so that, without a stored block or before version 5, the getter reports
				// the current screen resolution.
				hasRes = false;

				if ( hasGraphicsInfo ) {
					// The read order must match DoWrite: quality as int32, then width, height and
					// refresh rate as ushort, then mode and antialiasing as ushort.
					QualitySettings.SetQualityLevel(reader.ReadInt32(), true);

					ushort w = reader.ReadUInt16();
					ushort h = reader.ReadUInt16();
					ushort rr = reader.ReadUInt16();

					if ( version >= 5 ) {
						var s = reader.ReadUInt16();
						screenMode = (FullScreenMode)s;
						Resolution res = new Resolution(); 
						res.width = w;
						res.height = h;
						res.refreshRate = rr;

						// if current display resolution can't support the stored resolution and refresh rate
						// then fallback to a resolution/refresh rate that is supported
						if (displayWidth < res.width || displayHeight < res.height) {
							var fitResList = GetResolutions();
							for (var i = 0; i < fitResList.Length; i++) {
								// compare to see if display can't match/fit resolution
								if (fitResList[i].width > displayWidth || fitResList[i].height > displayHeight) break;
								res = fitResList[i];
							}
						}

						lastResolution = res;
						hasRes = true;
						Screen.SetResolution(res.width, res.height, screenMode, res.refreshRate);						
					}
					else {
						// Before version 5 this slot holds a bool, which is read only to keep the
						// stream aligned.
						reader.ReadBoolean();
					}

					if (version >= 6)
					{
						var aa = reader.ReadUInt16();
						QualitySettings.antiAliasing = antialiasing = (int)aa;
					}
				}
			}

			protected override void DoWrite(FastOutStream writer) {
				bool hasGraphicsInfo = IsAvailable;

				writer.Write(hasGraphicsInfo);
				if ( hasGraphicsInfo ) {
					writer.Write(Quality);
					// Resolution gives lastResolution if one was set, otherwise the current screen
					// resolution; each value is cast to ushort to match DoRead.
					var res = Resolution;
					writer.Write((ushort)res.width);
					writer.Write((ushort)res.height);
					writer.Write((ushort)res.refreshRate);

					writer.Write((ushort)screenMode);
					writer.Write((ushort)antialiasing);
				}
			}


		}

		public class LangOptions : OptsBase {
			public class LangDef {
				public string code { get; private set; }
				public string name { get; private set; }
				public Texture2D icon { get; private set; }

				public LangDef(string code, string name, Texture2D icon) {
					this.code = code;
					this.name = name;
					this.icon = icon;
				}
			}

			LangDef[] allLangs;

			string currLang;
			/// <summary>
			/// Set by the Language setter on any change, including the one made by DoInitDefaults,
			/// and written first so a load knows whether a language code follows.
			/// </summary>
			bool wasSet;

			static Dictionary<string, SystemLanguage> LangLookup;
			/// <summary>
			/// The inverse of LangLookup, keyed by the SystemLanguage value as int, so the OS
			/// language can be turned into a code.
			/// </summary>
			static Dictionary<int, string> LangStringLookup;


			public string Language {
				get {
					return currLang;
				}
				set {
					if ( value != currLang ) {
						currLang = value;
						Localization.SetLangCode(value);
						wasSet = true;
						HasChanges = true;
					}
				}
			}

			public LangDef[] GetLanguages() {
				return allLangs;
			}

			/// <summary>
			/// If two codes share a language, the one iterated later overwrites the earlier entry.
			/// </summary>
			static Dictionary<int, string> Invert(Dictionary<string, SystemLanguage> dic) {
				var inverted = new Dictionary<int, string>(dic.Count);
				foreach ( var item in dic ) {

					inverted[(int)item.Value] = item.Key;
				}
				return inverted;
			}

			/// <summary>
			/// Loads a LocalizationLanguage asset from Resources/Languages for each available code;
			/// codes with no asset are logged and left out of the list.
			/// </summary>
			public LangOptions( OptionsSystem sys ) : base(sys, "lang") {
				if ( currentLangData == null ) {
					var langs = Localization.GetAvaiableLangs();

					var dataList = new List<LangDef>();

					foreach ( var lang in langs ) {
						var l = Resources.Load<LocalizationLanguage>("Languages/" + lang);
						if ( l != null ) {
							dataList.Add(new LangDef(l.Code, l.LangName, l.Icon));
						}
						else {
							Debug.LogWarning("No localization language definition for lang " + lang + " found in Resouces/Languages");
						}
					}

					allLangs = dataList.ToArray();
					currentLangData = allLangs;
				}
				else {
					allLangs = currentLangData;
				}
			}

			/// <summary>
			/// Picks the code for the OS language if it is available, otherwise the first available
			/// code. For example, a German system with "deu" available gets "deu". At least one
			/// language must be available.
			/// </summary>
			protected override void DoInitDefaults() {
				var langCodes = Localization.GetAvaiableLangs();
				string bestLanguage;
				if ( LangStringLookup.TryGetValue((int)Application.systemLanguage, out bestLanguage) && Array.IndexOf(langCodes, bestLanguage) != -1 ) {
					Language = bestLanguage;
				}
				else {
					Language = langCodes[0];
				}
			}

			/// <summary>
			/// When no language was saved, the choice is made again from the OS language on every
			/// load.
			/// </summary>
			protected override void DoRead(FastInStream reader, uint version) {
				wasSet = reader.ReadBoolean();
				if ( wasSet ) {
					Language = reader.ReadAscii();
				}
				else {
					DoInitDefaults();
				}

			}

			protected override void DoWrite(FastOutStream writer) {
				writer.Write(wasSet);
				if ( wasSet ) {
					writer.WriteAscii(Language);
				}
			}


			/// <summary>
			/// Builds both lookups before any instance exists, so DoInitDefaults can always query
			/// LangStringLookup.
			/// </summary>
			static LangOptions() {
				
				LangLookup = new Dictionary<string, SystemLanguage>   (){
					{"afr", SystemLanguage.Afrikaans},
					{"ara", SystemLanguage.Arabic},
					{"eus", SystemLanguage.Basque},
					{"bel", SystemLanguage.Belarusian},
					{"bul", SystemLanguage.Bulgarian},
					{"cat", SystemLanguage.Catalan},
					{"zho", SystemLanguage.Chinese},
					{"ces", SystemLanguage.Czech},
					{"dan", SystemLanguage.Danish},
					{"nld", SystemLanguage.Dutch},
					{"eng", SystemLanguage.English},
					{"est", SystemLanguage.Estonian},
					{"fao", SystemLanguage.Faroese},
					{"fin", SystemLanguage.Finnish},
					{"fra", SystemLanguage.French},
					{"deu", SystemLanguage.German},
					{"ell", SystemLanguage.Greek},
					{"heb", SystemLanguage.Hebrew},
					{"hun", SystemLanguage.Hungarian},
					{"isl", SystemLanguage.Icelandic},
					{"ind", SystemLanguage.Indonesian},
					{"ita", SystemLanguage.Italian},
					{"jpn", SystemLanguage.Japanese},
					{"kor", SystemLanguage.Korean},
					{"lav", SystemLanguage.Latvian},
					{"lit", SystemLanguage.Lithuanian},
					{"nor", SystemLanguage.Norwegian},
					{"pol", SystemLanguage.Polish},
					{"por", SystemLanguage.Portuguese},
					{"ron", SystemLanguage.Romanian},
					{"rus", SystemLanguage.Russian},
					{"hbs", SystemLanguage.SerboCroatian},
					{"slk", SystemLanguage.Slovak},
					{"slv", SystemLanguage.Slovenian},
					{"spa", SystemLanguage.Spanish},
					{"swe", SystemLanguage.Swedish},
					{"tha", SystemLanguage.Thai},
					{"tur", SystemLanguage.Turkish},
					{"ukr", SystemLanguage.Ukrainian},
					{"vie", SystemLanguage.Vietnamese},
					{"zho-hanS", SystemLanguage.ChineseSimplified},
					{"zho-hanT", SystemLanguage.ChineseTraditional},
				};

				LangStringLookup = Invert(LangLookup);

			}
		}

		public class ProfileOptions : OptsBase {

			public ProfileOptions(OptionsSystem sys) : base(sys, "profile") {

			}

			int currSprite;

			public int SpriteId {
				get {
					return currSprite;
				}
				set {
					if ( value != currSprite ) {
						currSprite = value;
						HasChanges = true;
					}
				}
			}

			protected override void DoInitDefaults() {
				currSprite = 0;
			}

			protected override void DoRead(FastInStream reader, uint version) {
				// Assigning through the setter raises HasChanges for any value other than the
				// current one; Read clears it afterward.
				SpriteId = reader.ReadInt32();
			}

			protected override void DoWrite(FastOutStream writer) {
				writer.Write(SpriteId);
			}
		}




		public static OptionsSystem Instance { get; private set; }
		/// <summary>
		/// Builds the instance only once; later calls keep the existing one.
		/// </summary>
		public static void InitOptions() {
			if (Instance == null)
				Instance = new OptionsSystem("opts.dat");
		}

		/// <summary>
		/// Always replaces Instance with a fresh read of the file, dropping unflushed changes; any
		/// code still holding the old groups keeps using them.
		/// </summary>
		public static void ForceOptionsReload() {
			Instance = new OptionsSystem("opts.dat");
		}

    		/// <summary>
    		/// True if any group has a change since its last read, write or defaults.
    		/// </summary>
    		public bool HasChanges { get {
				foreach ( var o in mOpts ) {
					if ( o.HasChanges ) {
						return true;
					}
				}

				return false;
			} }
}

}
