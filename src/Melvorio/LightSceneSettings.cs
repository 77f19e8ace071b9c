/*
 * Keeps a static set of enabled instances. Whenever one is enabled, disabled or destroyed, it
 * pushes the ambient and reflection values of the highest-priority instance into RenderSettings.
 * When the set becomes empty nothing is applied, so RenderSettings keep their last values.
 */
using UnityEngine;
using System.Collections.Generic;
namespace Melvorio
{
	public class LightSceneSettings : MonoBehaviour {
		public Color ambientLight = new Color (0f/255, 0f/255, 0f/255, 255f/255);
		static HashSet<LightSceneSettings> activeSettings = new HashSet<LightSceneSettings>();
		public int priority = 0;
		public float ambientIntensity;
		public Cubemap customReflection = null;
		public float reflectionIntensity;
		static void ApplySettings()
		{
			LightSceneSettings result = null;
			int resultPri = int.MinValue;
			// Strict > means that among equal priorities the one the HashSet enumerates first
			// wins, and that order is not defined.
			foreach (var item in activeSettings) {
				if (item.priority > resultPri) {
					result = item;
					resultPri = item.priority;
				}
			}
			if (result != null) {
				result.ApplySceneLight ();
			}
		}
		void OnEnable()
		{
			activeSettings.Add (this);
			ApplySettings ();
		}
		void OnDisable()
		{
			activeSettings.Remove (this);
			ApplySettings ();
		}
		void OnDestroy()
		{
			activeSettings.Remove (this);
			ApplySettings ();
		}
		public void ApplySceneLight()
		{
			RenderSettings.ambientLight = ambientLight;
			RenderSettings.ambientGroundColor = ambientLight;
			RenderSettings.ambientEquatorColor = ambientLight;
			RenderSettings.ambientIntensity = ambientIntensity;
			RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
			RenderSettings.customReflection = customReflection;
			RenderSettings.reflectionIntensity = reflectionIntensity;
			
		}
	}
}
