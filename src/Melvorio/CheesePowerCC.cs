/*
 * Turns the fx object on or off from a float in the agent's data named by powerStateDataId: values
 * above zero activate it, zero or negative values deactivate it.
 */
using Melvorio;
using UnityEngine;

namespace Melvorio
{
	public class CheesePowerCC : CustomCallMB
	{
		public string powerStateDataId;

		public GameObject fx;

		public ParticleSystem useFx;

		private string[] _idarr = new string[]
		{
			"power_state",
		};

		public override string[] GetIdArray() { return _idarr; }

		public override void CallIndex(int i, GameAgent agent, GameInstance context)
		{
			switch (i)
			{
				case 0: SetState(agent, context); break;
			}
		}

		public override void Prepare(GameAgent ga) { }

		public void SetState(GameAgent agent, GameInstance context)
		{
			// An agent without data leaves fx in its current state.
			if (!agent.TryGetData(out GameAgentData data)) { return; }

			float state = data.GetFloat(data.GetFloatId(powerStateDataId));

			fx.SetActive(state > 0);
		}
	}
}
