/*
 * Applies per-platform performance presets when the scene starts and exposes switches for
 * individual graphics features. Start first maps the current quality level to a platform.
 * ApplyPreset then runs every matching preset, activating, destroying or unshadowing the listed
 * objects and optionally overriding shadow resolution, and finally reads command-line arguments
 * that can turn post-processing effects off. The toggle methods change either global
 * QualitySettings or settings inside one post-process profile. The camera's PostProcessLayer and
 * the scene's PostProcessVolume are looked up on first use and cached in fields for later calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using System;
using Platform = Melvorio.DebugMenu.Platform;

namespace Melvorio
{
	public class PerformanceManager : MonoBehaviour
	{
		/// <summary>
		/// Cached by ToggleTemporalAntiAliasing on first use; it stays null while the scene has no
		/// PostProcessLayer, so the search repeats on each call.
		/// </summary>
		private PostProcessLayer cameraPostProcess;
		/// <summary>
		/// Filled lazily by FindPostProcessVolume; every post-processing toggle reads the profile
		/// through this field.
		/// </summary>
		private PostProcessVolume postProcressVolume;

		/// <summary>
		/// Set only by SetCurrentPlatform; ApplyPreset runs only presets whose PresetPlatform
		/// equals it.
		/// </summary>
		private Platform CurrentPlatform;

		public List<PerformancePresets> Presets = new List<PerformancePresets>(1);

		private void Start()
		{
			// Order matters: ApplyPreset compares each preset against CurrentPlatform, so the
			// platform must be set first.
			SetCurrentPlatform();
			ApplyPreset();
		}

		private void SetCurrentPlatform()
		{
			var menu = FindObjectOfType<DebugMenu>();

			// Quality level 0 maps to Switch and 1 to PS4; any other level leaves CurrentPlatform
			// at whatever it held before.
			if (QualitySettings.GetQualityLevel() == 0)
			{
				CurrentPlatform = Platform.Switch;
			}
			else if (QualitySettings.GetQualityLevel() == 1)
			{
				CurrentPlatform = Platform.PS4;
			}
		}

		public void ApplyPreset()
		{
			foreach (var element in Presets)
			{
				if(element.PresetPlatform == CurrentPlatform)
				{
					// A Switch preset is further tied to the quality level by its AdditionalMode:
					// LowMode needs level 0, MediumMode level 1 and HighMode level 2. A preset
					// with None, or one for another platform, is not filtered here.
					if (element.PresetPlatform == Platform.Switch && element.AdditionalMode == PresetAdditional.LowMode && QualitySettings.GetQualityLevel() != 0
					|| element.PresetPlatform == Platform.Switch && element.AdditionalMode == PresetAdditional.MediumMode && QualitySettings.GetQualityLevel() != 1
					|| element.PresetPlatform == Platform.Switch && element.AdditionalMode == PresetAdditional.HighMode && QualitySettings.GetQualityLevel() != 2)
					{
						continue;
					}

					foreach (var element2 in element.ObjectsToActivate)
					{
						if(element2 != null)
						{
							element2.SetActive(true);
						}
					}

					// Listed objects are destroyed rather than deactivated, so a later preset or
					// toggle cannot bring them back.
					foreach (var element2 in element.ObjectsToDeactivate)
					{
						if (element2 != null)
						{
							Destroy(element2);
						}
					}

					// Shadows are switched off on the object's MeshRenderer if it has one,
					// otherwise on its SkinnedMeshRenderer. An object with neither is left as it
					// is, and child objects are not checked.
					foreach (var element2 in element.ShadowsToDeactivate)
					{
						if (element2 != null)
						{
							var meshRenderer = element2.GetComponent<MeshRenderer>();

							if (meshRenderer != null)
							{
								meshRenderer.receiveShadows = false;
								meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
							}
							else
							{
								var skinnedMeshRenderer = element2.GetComponent<SkinnedMeshRenderer>();

								if (skinnedMeshRenderer != null)
								{
									skinnedMeshRenderer.receiveShadows = false;
									skinnedMeshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
								}
							}							
						}
					}

					// This runs for each matching preset, so with several overriding presets the
					// last one in the list sets the shadow resolution.
					if(element.OverrideGraphicSettings == true)
					{
						ApplySpecialGraphicSettings(element.GraphicSettings);
					}
				}
			}

			// Grab command line args for some boolean toggles for various graphical features
			
			string[] cmdArgs = Environment.GetCommandLineArgs();
			for(int i = 0; i < cmdArgs.Length; i++)
			{
				if(string.IsNullOrEmpty(cmdArgs[i])) { continue; }

				// Lower-casing and splitting on '=' turns "-Bloom=Off" into ["-bloom", "off"],
				// which calls ToggleBloom(false); text after a second '=' is ignored.
				string[] argSplit = cmdArgs[i].ToLower().Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

				// A bare flag such as "-bloom" or "-bloom=" yields fewer than two entries, because
				// empty entries are dropped, so it is ignored.
				if(argSplit.Length < 2) { continue; }
				// Only values meaning off are recognised; any other value, such as "on", has no
				// effect, so these arguments can only disable effects.
				switch(argSplit[1])
				{
					case "none":
					case "null":
					case "no":
					case "false":
					case "0":
					case "off":
						// Each effect accepts a short and a long switch name; unknown names are
						// ignored.
						switch(argSplit[0])
						{
							case "-ca":
							case "-chromaticaberration":
								ToggleChromaticAberration(false);
								break;

							case "-ao":
							case "-ambientocclusion":
								ToggleAmbientOcclusion(false);
								break;

							case "-bl":
							case "-bloom":
								ToggleBloom(false);
								break;

							case "-vignette":
							case "-vi":
								ToggleVignette(false);
								break;

							case "-colorgrading":
							case "-cg":
								ToggleColorGrading(false);
								break;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Writes the global QualitySettings, so the change applies to all rendering, not only to
		/// the objects named in the preset.
		/// </summary>
		private void ApplySpecialGraphicSettings(SpecialSettings settings)
		{
			QualitySettings.shadowResolution = settings.ShadowResolution;
		}

		private void AddNew()
		{
			Presets.Add(new PerformancePresets());
		}

		private void Remove(int index)
		{
			// List.RemoveAt throws ArgumentOutOfRangeException for an index outside the list.
			Presets.RemoveAt(index);
		}

		/// <summary>
		/// With specificValue true the given mode is set. Otherwise the mode flips: None becomes
		/// TemporalAntialiasing, and any other mode, FXAA or SMAA included, becomes None.
		/// </summary>
		public void ToggleTemporalAntiAliasing(bool specificValue = false, PostProcessLayer.Antialiasing value = PostProcessLayer.Antialiasing.None)
		{
			if(cameraPostProcess == null)
			{
				// With several PostProcessLayers in the scene, only the first one returned is
				// changed.
				PostProcessLayer[] cameraObj = FindObjectsOfType<PostProcessLayer>();
				cameraPostProcess = cameraObj.Length > 0 ? cameraObj[0] : null;
			}

			if (specificValue && cameraPostProcess != null)
			{
				cameraPostProcess.antialiasingMode = value;
			}
			else if(cameraPostProcess != null)
			{
				if (cameraPostProcess.antialiasingMode == PostProcessLayer.Antialiasing.None)
				{
					cameraPostProcess.antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
				}
				else
				{
					cameraPostProcess.antialiasingMode = PostProcessLayer.Antialiasing.None;
				}
			}
		}

		/// <summary>
		/// The default of -1 means flip: 0 samples becomes 2 and any other count becomes 0. Any
		/// other argument is written directly.
		/// </summary>
		public void ToggleMSAntiAliasing(int value = -1)
		{
			if(value != -1)
			{
				QualitySettings.antiAliasing = value;
				return;
			}

			if (QualitySettings.antiAliasing == 0)
			{
				QualitySettings.antiAliasing = 2;
			}
			else
			{
				QualitySettings.antiAliasing = 0;
			}
		}

		/// <summary>
		/// With specificValue true, value is written. Otherwise Disable flips to ForceEnable, and
		/// Enable or ForceEnable flips to Disable.
		/// </summary>
		public void ToggleAnisotropicFiltering(bool specificValue = false, AnisotropicFiltering value = AnisotropicFiltering.Disable)
		{
			if (specificValue)
			{
				QualitySettings.anisotropicFiltering = value;
			}
			else if (QualitySettings.anisotropicFiltering == AnisotropicFiltering.Disable)
			{
				QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
			}
			else
			{
				QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
			}
		}

		/// <summary>
		/// With toggle false the effect is set to value; with toggle true, value is ignored and the
		/// current state is inverted. Nothing happens when the scene has no PostProcessVolume or
		/// its profile lacks these settings; the effect toggles below all follow this pattern.
		/// </summary>
		public void ToggleAmbientOcclusion(bool value, bool toggle = false)
		{
			if (FindPostProcessVolume())
			{
				AmbientOcclusion setting = null;

				if (!postProcressVolume.profile.TryGetSettings(out setting)) { return; }

				if(!toggle) 
				{
					setting.active = value;
				}
				else
				{
					setting.active = !setting.active;
				}
			}
		}

		public void ToggleBloom(bool value, bool toggle = false)
		{
			if (FindPostProcessVolume())
			{
				Bloom setting = null;

				if (!postProcressVolume.profile.TryGetSettings(out setting)) { return; }

				if (!toggle)
				{
					setting.active = value;
				}
				else
				{
					setting.active = !setting.active;
				}
			}
		}

		public void ToggleColorGrading(bool value, bool toggle = false)
		{
			if (FindPostProcessVolume())
			{
				ColorGrading setting = null;

				if (!postProcressVolume.profile.TryGetSettings(out setting)) { return; }

				if (!toggle)
				{
					setting.active = value;
				}
				else
				{
					setting.active = !setting.active;
				}
			}
		}

		public void ToggleDepthOfField(bool value, bool toggle = false)
		{
			if (FindPostProcessVolume())
			{
				DepthOfField setting = null;

				if (!postProcressVolume.profile.TryGetSettings(out setting)) { return; }

				if (!toggle)
				{
					setting.active = value;
				}
				else
				{
					setting.active = !setting.active;
				}
			}
		}

		public void ToggleVignette(bool value, bool toggle = false)
		{
			if (FindPostProcessVolume())
			{
				UnityEngine.Rendering.PostProcessing.Vignette setting = null;

				if (!postProcressVolume.profile.TryGetSettings(out setting)) { return; }

				if (!toggle)
				{
					setting.active = value;
				}
				else
				{
					setting.active = !setting.active;
				}
			}
		}

		public void ToggleChromaticAberration(bool value, bool toggle = false)
		{
			if (FindPostProcessVolume())
			{
				ChromaticAberration setting = null;
				if (postProcressVolume.profile.TryGetSettings(out setting)) 
				{
					if (!toggle)
					{
						setting.active = value;
					}
					else
					{
						setting.active = !setting.active;
					}
				}
			}
		}

		/// <summary>
		/// Returns true when a volume is cached or found. Unity's null check treats a destroyed
		/// volume as missing, which triggers a fresh search.
		/// </summary>
		private bool FindPostProcessVolume()
		{
			if (postProcressVolume == null)
			{
				// FindObjectOfType returns only active objects, and the first volume found is
				// used.
				var volume = FindObjectOfType<PostProcessVolume>();
				var postPro = volume != null ? volume.gameObject : null;
				if (postPro)
				{
					postProcressVolume = postPro.GetComponent<PostProcessVolume>();
					return true;
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// One serialized preset: objects and renderers to change plus an optional
		/// shadow-resolution override, used only when PresetPlatform matches the current platform.
		/// </summary>
		[Serializable]
		public class PerformancePresets
		{
			public Platform PresetPlatform;

			/// <summary>
			/// Read only for Switch presets, where it selects the required quality level.
			/// </summary>
			public PresetAdditional AdditionalMode;

			public bool OverrideGraphicSettings;
			/// <summary>
			/// Used only when OverrideGraphicSettings is true.
			/// </summary>
			public SpecialSettings GraphicSettings;

			/// <summary>
			/// These start as empty arrays so ApplyPreset can loop over them when nothing is
			/// assigned; null entries inside them are skipped.
			/// </summary>
			public GameObject[] ObjectsToDeactivate = new GameObject[0];
			public GameObject[] ObjectsToActivate = new GameObject[0];
			public GameObject[] ShadowsToDeactivate = new GameObject[0];
		}

		[Serializable]
		public class PerformanceElement
		{
			public GameObject Object;
			public bool Active;
		}

		public enum PresetAdditional
		{
			None,
			LowMode,
			MediumMode,
			HighMode,
		}

		[Serializable]
		public class SpecialSettings
		{
			/// <summary>
			/// This default applies when a preset overrides settings without changing the field.
			/// </summary>
			public ShadowResolution ShadowResolution = ShadowResolution.High;
		}
	}
}
