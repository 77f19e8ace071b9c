/*
 * Sends the previously recorded gnome to its toDestroy state and then records the newly spawned
 * gnome's order-added id from the agent's gnomeSpawned float. The next call retires the gnome
 * recorded this time.
 */
using Melvorio;
using UnityEngine;
	
namespace Melvorio
{
	public class HandleGnomeProjectileCC : CustomCallMB
	{
		private string[] _idarr = new string[]
			{
				"after_spawning_gnome"
			};

		private float lastGnomeId = -1;
		private const string destroyedStateName = "toDestroy";
		private const string gnomeDataName = "gnomeSpawned";

		public override string[] GetIdArray() { return _idarr; }

		public override void CallIndex(int i, GameAgent agent, GameInstance context)
		{
			switch (i)
			{
				case 0: AfterSpawningGnome(agent, context); break;
			}
		}

		public override void Prepare(GameAgent ga) { }

		public void AfterSpawningGnome(GameAgent agent, GameInstance context)
		{
			if (agent.TryGetData(out GameAgentData agentData))
			{
				// -1 means no gnome has been recorded yet, so the first call only stores an id.
				if (lastGnomeId != -1 && context.GetAgentFromOrderAdded((int) lastGnomeId, out GameAgent gnomeAgent))
				{
					if (gnomeAgent.TryGetStateMachine(out GameAgentStateMachine stateMachine))
					{
						int destroyStateId = stateMachine.GetStateId(destroyedStateName);
						stateMachine.CancelToState(destroyStateId);
					}
				}
				
				// This is read after the old gnome is handled, so the data must already hold the
				// new gnome's id when the call runs.
				int gnomeDataFloatId = agentData.GetFloatId(gnomeDataName);
				float gnomeId = agentData.GetFloat(gnomeDataFloatId);
				lastGnomeId = gnomeId;
			}
		}
	}
}
