/*
 * Pools agents by a numeric id so that removed agents can be reused rather than instantiated
 * again. RegisterPrefab records the prefab for an id. RecycleAgent cleans an agent, parents it
 * under hideAgents and pushes it onto that id's stack. TryGetRecycledAgent pops the most recently
 * recycled agent for the id. DestroyCleanup notifies every pooled agent and empties both maps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	[Serializable]
	public class GameAgentRecycling
	{	
		/// This memory stores destroyed agents.
		public Transform hideAgents;

		private Dictionary<uint, GameAgent> prefabs = new Dictionary<uint, GameAgent>();
		private Dictionary<uint, Stack<GameAgent>> agentPools = new Dictionary<uint, Stack<GameAgent>>();

		public void DestroyCleanup()
		{
			prefabs.Clear();
			foreach(var agents in agentPools.Values)
			{
				foreach(var agent in agents)
				{
					agent.RemovedFromContext();
				}
				agents.Clear();
			}
			agentPools.Clear();
		}

		public void RegisterPrefab(uint id, GameAgent prefab)
		{
			prefabs[id] = prefab;
		}

		public GameAgent GetPrefab(uint id)
		{
			// Throws KeyNotFoundException if no prefab was registered for the id.
			return prefabs[id];
		}

		public void RecycleAgent(uint id, GameAgent agent)
		{
			agent.DestroyCleanUp(true);
			agent.transform.SetParent(hideAgents, true);
			Stack<GameAgent> stack;
			if(!agentPools.TryGetValue(id, out stack))
			{
				stack = new Stack<GameAgent>();
				agentPools[id] = stack;
			}
			stack.Push(agent);
		}

		public bool TryGetRecycledAgent(uint id, out GameAgent agent)
		{
			Stack<GameAgent> stack;
			if(agentPools.TryGetValue(id, out stack) && stack.Count > 0)
			{
				agent = stack.Pop();
				return true;
			}
			agent = null;
			return false;
		}
	}
}
