/*
 * Swaps between two sets of geometry based on a float flag in the agent's data named by
 * switchedDataId. Prepare runs the same switch, so the visible set matches the stored flag from
 * the start.
 */
namespace Melvorio 
{
	using UnityEngine;

	public class ChimeraSwitchCC : CustomCallMB
	{
		private string[] idarr;

		public string switchedDataId;
		public GameObject[] normalGeo;
		public GameObject[] switchedGeo;

		public override string[] GetIdArray()
		{
			if (idarr == null)
			{
				idarr = new string[]
				{
					"chimeraswitch_switch"
				};
			}
			return idarr;
		}

		public override void CallIndex(int i, GameAgent agent, GameInstance context)
		{
			switch (i)
			{
				case 0: Switch(agent); break;
			}
		}

		public override void Prepare(GameAgent ga)
		{
			Switch(ga);
		}

		private void Switch(GameAgent ga)
		{
			if (ga.TryGetData(out GameAgentData agentData))
			{
				// The comparison is exact: only 1 counts as switched, so 0.5 shows normalGeo.
				bool isSwitched = agentData.GetFloat(agentData.GetFloatId(switchedDataId)) == 1;

				// The two arrays always receive opposite states, so exactly one set is active.
				SetArrayObjectEnabled(normalGeo, !isSwitched);
				SetArrayObjectEnabled(switchedGeo, isSwitched);
			}
		}

		private void SetArrayObjectEnabled(GameObject[] objects, bool p_enabled)
		{
			for (int i = 0; i < objects.Length; i++)
			{
				objects[i].SetActive(p_enabled);
			}
		}
	}
}
