using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// Test updater is there so you can look at fx in the editor and reload them
	/// </summary>
	public class TestUpdater : MonoBehaviour 
	{
	    public GameFX[] TestFx;

		void Awake()
		{
	        // Each fx is restarted once when the object wakes.
	        for(int i=0; i<TestFx.Length; ++i)
	            TestFx[i].restart();
		}

		void Update () 
		{
	        for (int i = 0; i < TestFx.Length; ++i)
	        {
	            // Finished fx are skipped, and the rest advance by frame time.
	            if (!TestFx[i].Done)
	                TestFx[i].upd(Time.deltaTime);
	        }
		}
	}
}
