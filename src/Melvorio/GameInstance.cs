/*
 * Runs one simulation of a match. PrepareInstance seeds the random generators and resets the
 * subsystems, IncorporateAgent adds agents in AgentSorting order, and each DoFrame variant steps
 * subsystems and agents in a fixed order, then removes agents flagged for destruction. Agents live
 * in a mutable list, but updates iterate an array snapshot, updagents, which CopyAgents rebuilds
 * only when the list changed, so additions and removals take effect at the next copy. CopyState,
 * Desynced and the input-buffer and FX transfer methods work between two instances, pairing agents
 * index by index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// A game state manager which manages typical combat game systems using pure c# classes (no unity dependencies sans math)
	/// The exception is agents, which currently require Unity.
	/// Allows Melvorio.Game to be restartable for easy handling of netcode rollbacks on game state.
	/// </summary>
	public class GameInstance : MonoBehaviour
	{
		/// <summary>
		/// A parent unity gameobject instances can use to indicate that FX visual objects can be recycled without too many troubles
		/// </summary>
		public Transform fxReuseParent;
		public HitboxVisualizer hitboxvisuals;
		public GameAgentRecycling agentrecycling;
		/// <summary>
		/// gamespeed from these settings multiplies dt at the start of every frame method.
		/// </summary>
		public GamePhysicsSettings.Settings gpSettings = new GamePhysicsSettings.Settings();

		[System.NonSerialized]
		public bool criticalKOs;
		[System.NonSerialized]
		public GameModeSetup.Mode mode;
		/// <summary>
		/// Type of spawn of FX to register this instance (fxHandler) to
		/// </summary>
		[System.NonSerialized]
		public FXHandler.SpawnType fxspawn;

		/// <summary>
		/// Reset to 0 by PrepareInstance, incremented as the last step of each frame method, and
		/// copied by CopyState.
		/// </summary>
		private int frame;
		/// <summary>
		/// Both generators receive the same seed in PrepareInstance and are both copied in
		/// CopyState.
		/// </summary>
		public GameRandom random = new GameRandom();
		public GameRandom nongame_random = new GameRandom();

		public GameStage stage = new GameStage();
		public GameGrabIndex grabindex = new GameGrabIndex();
		public CombatFate fates = new CombatFate();
		public CrowdPush crowd = new CrowdPush();

		public FXHandler fx = new FXHandler();
		public FXReuse fxr = new FXReuse();
		public GameSFXHandler sfxhandler = new GameSFXHandler();

		public ResolveCombat combat = new ResolveCombat();
		public GameCameraSystem camerasystem = new GameCameraSystem();
		public GameBlastzones blastzones = new GameBlastzones();
		public GameStockIndex stockindex = new GameStockIndex();
		public GameSports sports = new GameSports();
		public GameItems items = new GameItems();
		public GameStats stats = new GameStats();
		public GameEnvironmentFX envfx = new GameEnvironmentFX();
		public GameReplay replay = new GameReplay();
		public GameCPUInfo cpuinfo = new GameCPUInfo();

		[System.NonSerialized]
		public bool allowControl;
		[System.NonSerialized]
		public bool gameEnded;

		/// <summary>
		/// Just a different option to work between LerpFromRollback and RestoreRollbackPos
		/// regardless, debug visual HitboxVisualizer do not intepret rollbacked positions.
		/// </summary>
		[System.NonSerialized]
		public int boneLerpRollback = 1;

		/// <summary>
		/// Live agent list, kept in ascending AgentSorting order by SortAgentIntoList.
		/// </summary>
		private List<GameAgent> agents = new List<GameAgent>();
		/// <summary>
		/// Maps an agent's addedToContextOrder to its index in updagents; rebuilt on every snapshot
		/// copy.
		/// </summary>
		private Dictionary<int, int> orderIndexToAgentIndex = new Dictionary<int, int>();
		/// <summary>
		/// Shared zero-length array used as updagents whenever there are no agents, so no pooled
		/// array is rented for that case.
		/// </summary>
		private GameAgent[] noagents = new GameAgent[0];
		/// <summary>
		/// Next addedToContextOrder value to hand out; reset by PrepareInstance and copied by
		/// CopyState.
		/// </summary>
		private int agentsAdded;
		/// <summary>
		/// Dirty flag: set whenever agents changes, cleared by CopyAgents once the snapshot
		/// matches.
		/// </summary>
		private bool changedAgents;
		/// <summary>
		/// All agents that were within this game state.
		/// </summary>
		private GameAgent[] updagents;

		/// <summary>
		/// Must run before the first frame. It does not touch the agents list itself, only the
		/// subsystems, counters and order map.
		/// </summary>
		public void PrepareInstance(int randomseed)
		{
			random.ResetWithSeed(randomseed);
			nongame_random.ResetWithSeed(randomseed);
			// Until the first copy, loops over updagents see no agents.
			updagents = noagents;

			fx.PrepareFXHandler(this);
			fxr.Prepare(this);
			sfxhandler.Prepare();
			stage.PrepareStage();
			combat.PrepareResolve(this);
			grabindex.ClearGrabs();
			fates.ClearFates();
			blastzones.PrepareBlastzones();
			stockindex.SetAllStocks(0);
			items.Prepare();
			stats.Prepare();
			envfx.Reset();
			envfx.WipeEnvFX();
			hitboxvisuals.Prepare();
			cpuinfo.Prepare(this);

			frame = 0;
			agentsAdded = 0;
			orderIndexToAgentIndex.Clear();
		}

		/// <summary>
		/// Notifies and drops every live agent, then tears down each subsystem, finishing with the
		/// recycling pools.
		/// </summary>
		public void DestroyCleanUp()
		{
			foreach(var agent in agents)
			{
				agent.RemovedFromContext();
			}
			agents.Clear();
			// Forcing the copy with an empty list returns the old snapshot array to the pool and
			// sets updagents to noagents.
			changedAgents = true;
			CopyAgents();
			orderIndexToAgentIndex.Clear();

			fx.DestroyCleanup();
			fxr.DestroyCleanup();
			sfxhandler.DestroyCleanup();
			stage.DestroyCleanUp();
			combat.DestroyCleanUp();
			grabindex.ClearGrabs();
			fates.ClearFates();
			camerasystem.DestroyCleanUp();
			blastzones.DestroyCleanUp();
			stockindex.SetAllStocks(0);
			sports.DestroyCleanup();
			envfx.Reset();
			envfx.WipeEnvFX();
			hitboxvisuals.ClearVisuals();
			hitboxvisuals.ClearTextVisuals();
			agentrecycling.DestroyCleanup();
		}

		/// <summary>
		/// Index of the frame the next frame call will simulate, since frame is incremented after
		/// each one.
		/// </summary>
		public int NextFrameIndex
		{
			get { return frame; }
		}

		/// <summary>
		/// Counts the live list; CopiedAgents counts the snapshot, and the two can differ until the
		/// next copy.
		/// </summary>
		public int AgentCount
		{
			get { return agents.Count; }
		}

		public bool HasAgent(GameAgent agent)
		{
			return agents.Contains(agent);
		}

		public int CopiedAgents
		{
			get { return updagents.Length; }
		}

		/// <summary>
		/// Searches the snapshot, so an agent incorporated since the last copy is not found yet.
		/// </summary>
		public bool HasPlayerIndex(int pi)
		{
		    for(int ai = 0; ai < updagents.Length; ai += 1)
		    {
		        if(updagents[ai].IsPlayerCharacter && updagents[ai].playerIndex == pi)
		        {
		            return true;
		        }
		    }
		    return false;
		}

		/// <summary>
		/// Returns 0 when no player character has that index.
		/// </summary>
		public int GetGameTeamForPlayerIndex(int pi)
		{
		    for(int ai = 0; ai < updagents.Length; ai += 1)
		    {
		        if(updagents[ai].IsPlayerCharacter &&
					updagents[ai].playerIndex == pi)
		        {
		            return updagents[ai].gameteam;
		        }
		    }
		    return 0;
		}

		/// <summary>
		/// Non-players are collected first because RemoveAgent edits agents, and editing it inside
		/// the foreach would throw.
		/// </summary>
		public void ClearOutNonPlayersForResultsView()
		{
			List<GameAgent> todel = new List<GameAgent>();
			foreach(var agent in agents)
			{
				if(!agent.IsPlayerCharacter)
				{
					todel.Add(agent);
				}
			}
			foreach(var agent in todel)
			{
				RemoveAgent(agent);
			}
			// Rebuilds the snapshot at once so later reads see only the player characters.
			DoCopyAgents();
			hitboxvisuals.ClearVisuals();
			hitboxvisuals.ClearTextVisuals();
		}

		/// <summary>
		/// Out-of-range indices give null instead of throwing.
		/// </summary>
		public GameAgent GetAgent(int ind)
		{
			if(ind >= 0 && ind < updagents.Length)
				return updagents[ind];
			return null;
		}

		public bool GetAgentFromOrderAdded(int added, out GameAgent ga)
		{
		    // Refreshes a stale snapshot first so the order map indexes the current array.
		    if(changedAgents)
		    {
		        CopyAgents();
		    }
		    int index;
		    if(orderIndexToAgentIndex.TryGetValue(added, out index))
		    {
		        ga = updagents[index];
		        return true;
		    }
		    ga = null;
		    return false;
		}

		public bool GetAgentFromPlayerIndex(int pi, out GameAgent ga)
		{
		    for(int ai = 0; ai < updagents.Length; ai += 1)
		    {
		        var agent = updagents[ai];
		        if(agent.IsPlayerCharacter &&
		            agent.playerIndex == pi)
		        {
		            ga = agent;
		            return true;
		        }
		    }
		    ga = null;
		    return false;
		}

		/// <summary>
		/// A second call with the same agent reparents it and marks the list changed, but keeps its
		/// sort position and original order number.
		/// </summary>
		public void IncorporateAgent(GameAgent g)
		{
			if(g == null) return;
			g.SetFXSpawnType(fxspawn);
			g.transform.SetParent(transform, true);
			if(!agents.Contains(g))
			{
				SortAgentIntoList(g);
				// For example, the third distinct agent incorporated since PrepareInstance gets
				// order 2.
				g.addedToContextOrder = agentsAdded++;
			}
			changedAgents = true;
		}

		/// <summary>
		/// Only reparents and sets the FX spawn type; the agent is not added to the list or
		/// snapshot.
		/// </summary>
		public void IncorporateAgentNoSort(GameAgent g)
		{
			if(g == null) return;
			g.SetFXSpawnType(fxspawn);
			g.transform.SetParent(transform, true);
		}

		/// <summary>
		/// Inserts before the first agent with a strictly greater AgentSorting, so equal values
		/// keep arrival order; for sortings [0,1,1,3], a new 1 goes to index 3, after both existing
		/// 1s.
		/// </summary>
		private void SortAgentIntoList(GameAgent g)
		{
			int sorted = g.AgentSorting;
			int ac = agents.Count;
			for(int ind = 0; ind < ac; ind += 1)
			{
				var ag = agents[ind];
				if(ag != null && ag.AgentSorting > sorted)
				{
					agents.Insert(ind, g);
					return;
				}
			}
			agents.Add(g);
		}

		/// <summary>
		/// The agent's GameUID is the pool key, matching the ids CopyState uses to fetch recycled
		/// agents.
		/// </summary>
		private void RemoveAgent(GameAgent g)
		{
			if(g == null) return;
			agents.Remove(g);
			agentrecycling.RecycleAgent(g.GameUID, g);
			changedAgents = true;
		}

		/// <summary>
		/// Static, so every instance rents snapshot arrays from the same pools.
		/// </summary>
		static TypedArrayPools<GameAgent> agentArrayPools = new TypedArrayPools<GameAgent>();
		public void DoCopyAgents()
		{
			changedAgents = true;
			CopyAgents();
		}
		/// <summary>
		/// No-op unless dirty. The array is reused when the count is unchanged; otherwise the old
		/// one goes back to the pool (noagents never does, its length being 0) and one sized to the
		/// new count is taken.
		/// </summary>
		private void CopyAgents()
		{
			if(!changedAgents) return;
			changedAgents = false;
			if(updagents.Length != agents.Count)
			{
				if(updagents.Length != 0)
				{
					agentArrayPools.PutArrayClear(updagents);
				}
				if(agents.Count == 0)
				{
					updagents = noagents;
				}
				else
				{
					updagents = agentArrayPools.GetArray(agents.Count);
				}
			}
			agents.CopyTo(updagents);
			orderIndexToAgentIndex.Clear();
			for(int ai = 0; ai < updagents.Length; ai += 1)
			{
				// Every entry must be non-null here, since addedToContextOrder is read from each.
				orderIndexToAgentIndex[updagents[ai].addedToContextOrder] = ai;
			}
		}

		/// <summary>
		/// Passes true to UpdateCamera where the frame methods pass false.
		/// </summary>
		public void SnapCamera()
		{
			CopyAgents();
			camerasystem.UpdateCamera(updagents, true, this);
		}

		/// <summary>
		/// Phase order matters: CopyAgents between phases picks up agents created by the previous
		/// phase, CPU info is built before CPU updates read it, and flagged agents are removed only
		/// after they have been drawn this frame.
		/// </summary>
		public void DoFrame(float dt)
		{
			envfx.Reset();
			var scaledDT = dt * gpSettings.gamespeed;
			CopyAgents();
			items.UpdateItems(this, scaledDT);
			CopyAgents();
			UpdAgentDT(scaledDT);
			stage.UpdateStage();
			blastzones.UpdateExtraBlastzones();
			CopyAgents();
			cpuinfo.BuildCPUInfo(updagents, stage, sports);
			UpdAgentCPU();
			UpdAgentState();
			CopyAgents();
			UpdAgentStage();
			stage.UpdateStage();
			CopyAgents();
			crowd.DoCrowdPushing(this, updagents);
			stage.UpdateEdgeStates();
			UpdAgentMovement();
			CopyAgents();
			stage.TryGrabEdges(updagents);
			CopyAgents();
			UpdAgentGrabs();
			CopyAgents();
			UpdAgentCombat();
			combat.ResolveCombatLinear(updagents, this);
			sports.UpdateSports(this, updagents);

			CopyAgents();
			UpdAgentFX();
			UpdAgentPost();
			UpdAgentEnvFX();
			envfx.EvaluateEffects(fx, sfxhandler, frame);

			fx.UpdSpawnedFX(scaledDT);

			camerasystem.UpdateCamera(updagents, false, this);

			hitboxvisuals.Visualize(updagents);
			hitboxvisuals.VisualizeText(updagents);

			CopyAgents();
			DestroyAgents();
			sfxhandler.CleanPlayedSounds(frame);
			frame += 1;
		}

		/// <summary>
		/// Same order as DoFrame, but with no CPU info or CPU update phase and no camera update;
		/// OnlineUpdateCamera does that separately.
		/// </summary>
		public void OnlineDoFrame(float dt)
		{
			envfx.Reset();
			var scaledDT = dt * gpSettings.gamespeed;
			CopyAgents();
			items.UpdateItems(this, scaledDT);
			CopyAgents();
			UpdAgentDT(scaledDT);
			stage.UpdateStage();
			blastzones.UpdateExtraBlastzones();
			CopyAgents();
			UpdAgentState();
			CopyAgents();
			UpdAgentStage();
			stage.UpdateStage();
			CopyAgents();
			crowd.DoCrowdPushing(this, updagents);
			stage.UpdateEdgeStates();
			UpdAgentMovement();
			CopyAgents();
			stage.TryGrabEdges(updagents);
			CopyAgents();
			UpdAgentGrabs();
			CopyAgents();
			UpdAgentCombat();
			combat.ResolveCombatLinear(updagents, this);
			sports.UpdateSports(this, updagents);
			CopyAgents();
			UpdAgentFX();
			UpdAgentPost();
			UpdAgentEnvFX();
			envfx.EvaluateEffects(fx, sfxhandler, frame);

			fx.UpdSpawnedFX(scaledDT);

			hitboxvisuals.Visualize(updagents);
			hitboxvisuals.VisualizeText(updagents);

			CopyAgents();
			DestroyAgents();
			sfxhandler.CleanPlayedSounds(frame);
			frame += 1;
		}

		/// <summary>
		/// Like OnlineDoFrame, but agents update only local FX and store the FX dt; the stored dt
		/// is applied later by OnlineUpdateStoredDT.
		/// </summary>
		public void OnlineDoFrameStoreFXDT(float dt)
		{
			envfx.Reset();
			var scaledDT = dt * gpSettings.gamespeed;
			CopyAgents();
			items.UpdateItems(this, scaledDT);
			CopyAgents();
			UpdAgentDT(scaledDT);
			stage.UpdateStage();
			blastzones.UpdateExtraBlastzones();
			CopyAgents();
			UpdAgentState();
			CopyAgents();
			UpdAgentStage();
			stage.UpdateStage();
			CopyAgents();
			crowd.DoCrowdPushing(this, updagents);
			stage.UpdateEdgeStates();
			UpdAgentMovement();
			CopyAgents();
			stage.TryGrabEdges(updagents);
			CopyAgents();
			UpdAgentGrabs();
			CopyAgents();
			UpdAgentCombat();
			combat.ResolveCombatLinear(updagents, this);
			sports.UpdateSports(this, updagents);
			CopyAgents();
			UpdAgentLocalFXOnly();
			UpdAgentFXStoreDT();
			UpdAgentPost();
			UpdAgentEnvFX();
			envfx.EvaluateEffects(fx, sfxhandler, frame);

			fx.StoreDT(scaledDT);
			fx.UpdLocalFX(scaledDT);

			hitboxvisuals.Visualize(updagents);
			hitboxvisuals.VisualizeText(updagents);

			CopyAgents();
			DestroyAgents();
			sfxhandler.CleanPlayedSounds(frame);
			frame += 1;
		}

		public void OnlineUpdateCamera()
		{
			CopyAgents();
			camerasystem.UpdateCamera(updagents, false, this);
		}

		/// <summary>
		/// Pairs with OnlineDoFrameStoreFXDT, applying the dt stored there to the handler and to
		/// each agent's FX.
		/// </summary>
		public void OnlineUpdateStoredDT()
		{
			fx.UpdateStoredDT();
			CopyAgents();
			UpdAgentFXUseStoredDT();
		}

		/// <summary>
		/// Works on the snapshot as it stands, without refreshing it; agents without bones are
		/// skipped.
		/// </summary>
		public void RollbackLerpPositions()
		{
			for(int i = 0; i < updagents.Length; i += 1)
			{
				GameAgentBones bones;
				if(updagents[i].TryGetBones(out bones))
				{
					bones.LerpFromRollback();
				}
			}
		}

		public void RollbackRestorePositions()
		{
			for(int i = 0; i < updagents.Length; i += 1)
			{
				GameAgentBones bones;
				if(updagents[i].TryGetBones(out bones))
				{
					bones.RestoreRollbackedPos();
				}
			}
		}

		/// <summary>
		/// Walks backwards so RemoveAt does not shift entries still to be visited; Unity's == also
		/// treats destroyed objects as null, so they are dropped too.
		/// </summary>
		private void RemoveNullAgents()
		{
			for(int i = agents.Count - 1; i > -1; i -= 1)
			{
				if(agents[i] == null)
				{
					agents.RemoveAt(i);
				}
			}
			changedAgents = true;
		}

		/// <summary>
		/// Like the UpdAgent helpers that follow, it calls one per-agent phase in snapshot order
		/// and never refreshes the snapshot itself.
		/// </summary>
		private void UpdAgentDT(float dt)
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateDT(dt);
			}
		}

		private void UpdAgentCPU()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateCPU();
			}
		}

		private void UpdAgentState()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateState();
			}
		}

		private void UpdAgentStage()
		{
			for(int i = 0; i < updagents.Length; i += 1)
			{
				updagents[i].UpdateStage();
			}
		}

		private void UpdAgentEnvFX()
		{
			for(int i = 0; i < updagents.Length; i += 1)
			{
				updagents[i].UpdateEnvFX(envfx);
			}
		}

		private void UpdAgentMovement()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateMovement();
			}
		}

		private void UpdAgentGrabs()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateGrabs();
			}
		}

		private void UpdAgentCombat()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateCombat();
			}
		}

		private void UpdAgentFX()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateFX();
			}
		}

		private void UpdAgentLocalFXOnly()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateLocalFXOnly();
			}
		}

		private void UpdAgentFXStoreDT()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].StoreFXDT();
			}
		}

		private void UpdAgentFXUseStoredDT()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdateStoredFXDT();
			}
		}

		private void UpdAgentPost()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				updagents[pi].UpdatePost();
			}
		}

		/// <summary>
		/// RemoveAgent edits only the live list, so iterating the snapshot here is not disturbed by
		/// removals.
		/// </summary>
		private void DestroyAgents()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				if(updagents[pi].destroyAfterFrame)
				{
					RemoveAgent(updagents[pi]);
				}
			}
			RemoveNullAgents();
		}

		/// <summary>
		/// True when the snapshot is empty.
		/// </summary>
		public bool AgentsLoadedReady()
		{
			for(int pi = 0; pi < updagents.Length; pi += 1)
			{
				if(!updagents[pi].AgentFullyPrepared())
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Holds the source's agent ids by index; a source with more than 64 agents overflows it.
		/// </summary>
		private uint[] CopyingAgentSort = new uint[64];
		/// <summary>
		/// Agents created or recycled by CopyState stay inactive here until their state has been
		/// copied.
		/// </summary>
		private List<GameAgent> activateAgents = new List<GameAgent>();

		/// <summary>
		/// Makes this list match the source index by index by GameUID, swapping in a matching agent
		/// or fetching one from the pools or prefab. Example: this [A,B,C], source [B,D]. At 0, A≠B
		/// and B is found at 1, giving [B,A,C]; at 1, A≠D and no D exists, so D is fetched, placed
		/// at 1 and A appended, giving [B,D,C,A]; the trailing loop then recycles A and C, leaving
		/// [B,D].
		/// </summary>
		public void CopyState(GameInstance state)
		{
			frame = state.frame;
			agentsAdded = state.agentsAdded;
			allowControl = state.allowControl;
			random.CopyState(state.random);
			nongame_random.CopyState(state.nongame_random);
			stage.CopyState(state.stage);
			grabindex.CopyState(state.grabindex);
			blastzones.CopyState(state.blastzones);
			stockindex.CopyState(state.stockindex);
			sports.CopyState(state.sports);
			int sstate_ac = state.agents.Count;
			// Ids are recorded before this list is rearranged.
			for(int ag = 0; ag < sstate_ac; ag += 1)
			{
				this.CopyingAgentSort[ag] = state.agents[ag].GameUID;
			}

			int agents_ac = this.agents.Count;
			for(int ag = 0; ag < sstate_ac; ag += 1)
			{
				// This list ran out of agents, so the needed one is appended.
				if(ag >= agents_ac)
				{
					//new agent:
					GameAgent agent;
					if(!agentrecycling.TryGetRecycledAgent(CopyingAgentSort[ag], out agent))
					{
						// Instantiated under hideAgents, kept inactive and given the id before
						// being moved under this instance; the first argument of Initiate is true
						// only for a recycled agent.
						agent = Instantiate(agentrecycling.GetPrefab(CopyingAgentSort[ag]), agentrecycling.hideAgents);
						agent.gameObject.SetActive(false);
						agent.SetGameUID(CopyingAgentSort[ag]);
						agent.transform.SetParent(this.transform, true);
						agent.AssignContext(this);
						agent.Initiate(false, true);
					}
					else
					{
						agent.gameObject.SetActive(false);
						agent.transform.SetParent(this.transform, true);
						agent.WhenRecycled();
						agent.AssignContext(this);
						agent.Initiate(true, true);
					}
					activateAgents.Add(agent);
					this.agents.Add(agent);
					agents_ac += 1;
				}
				else
				{
					// Only already-mismatched slots are searched, so agents placed at earlier
					// indices are never moved again.
					if(this.agents[ag].GameUID != CopyingAgentSort[ag])
					{
						//we have an agent, thats not the one we need...
						//see if we have the one we need elsewhere in the list:
						bool foundAgent = false;
						for(int ag2 = ag + 1; ag2 < agents_ac; ag2 += 1)
						{
							if(this.agents[ag2].GameUID == CopyingAgentSort[ag])
							{
								var switchout = this.agents[ag];
								this.agents[ag] = this.agents[ag2];
								this.agents[ag2] = switchout;
								foundAgent = true;
								break;
							}
						}
						if(!foundAgent)
						{
							GameAgent agent;
							if(!agentrecycling.TryGetRecycledAgent(CopyingAgentSort[ag], out agent))
							{
								agent = Instantiate(agentrecycling.GetPrefab(CopyingAgentSort[ag]), agentrecycling.hideAgents);
								agent.gameObject.SetActive(false);
								agent.SetGameUID(CopyingAgentSort[ag]);
								agent.transform.SetParent(this.transform, true);
								agent.AssignContext(this);
								agent.Initiate(false, true);
							}
							else
							{
								agent.gameObject.SetActive(false);
								agent.transform.SetParent(this.transform, true);
								agent.WhenRecycled();
								agent.AssignContext(this);
								agent.Initiate(true, true);
							}
							activateAgents.Add(agent);
							//swap them:
							var oldAgent = this.agents[ag];
							this.agents[ag] = agent;
							this.agents.Add(oldAgent);
							agents_ac += 1;
						}
					}
				}
				//Currently, this index matching to lined up agents is critical
				if(this.agents[ag].GameUID != CopyingAgentSort[ag])
				{
					Debug.Log("Failure to line up agent ids");
				}
			}
			// Removes surplus agents from the end back down to the source count.
			for(int ag = agents_ac; ag > sstate_ac; ag -= 1)
			{
				//destroy agents that dont exist anymore:
				var agent = this.agents[ag - 1];
				agentrecycling.RecycleAgent(agent.GameUID, agent);
				this.agents.RemoveAt(ag - 1);
			}

			//Agents are now the same assuming same prefabs were used:
			for(int ag = 0; ag < this.agents.Count && ag < sstate_ac; ag += 1)
			{
				this.agents[ag].CopyStateAssumeSamePrefab(state.agents[ag]);
			}
			// Rebuilds the snapshot and order map before the new agents are activated.
			DoCopyAgents();
			foreach(var agent in this.activateAgents)
			{
				agent.gameObject.SetActive(true);
			}
			activateAgents.Clear();
		}

		/// <summary>
		/// Writes agents in snapshot order, one sync print each.
		/// </summary>
		public void WriteSyncImage(OnlineGameRunner.RoughSyncImage rsi)
		{
			int agentCount = this.updagents.Length;
			for(int i = 0; i < agentCount; i += 1)
			{
				rsi.WriteNextAgent(updagents[i].GetSyncPrint());
			}
		}

		/// <summary>
		/// if they get Desynced badly, this is bouta be a quick game.
		/// </summary>
		public bool Desynced(GameInstance state)
		{
			// Compares live lists: count first, then at each index GameUID and GetPosition with
			// !=.
			if(state.agents.Count != agents.Count)
			{
				return true;
			}
			int acount = agents.Count;
			for(int a = 0; a < acount; a += 1)
			{
				var ag = agents[a];
				var gg = state.agents[a];
				if(ag.GameUID != gg.GameUID)
				{
					return true;
				}
				if(ag.GetPosition() != gg.GetPosition())
				{
					return true;
				}
			}
			return false;
		}

		public void VisualizeOtherHitboxes(GameInstance state)
		{
			this.hitboxvisuals.Visualize(state.updagents);
		}

		/// <summary>
		/// Agents without controls are skipped.
		/// </summary>
		public void RewindInputBuffers(int length)
		{
			int agentCount = this.agents.Count;
			for(int i = 0; i < agentCount; i += 1)
			{
				var ctrls = agents[i];
				GameAgentControls controls;
				if(ctrls.TryGetControls(out controls))
				{
					controls.RewindInputBuffer(length);
				}
			}
		}

		/// <summary>
		/// Pairs agents by index, so state must have at least as many agents as this instance; a
		/// pair is skipped unless both have controls.
		/// </summary>
		public void CopyInputBuffers(GameInstance state)
		{
			int agentCount = this.agents.Count;
			for(int i = 0; i < agentCount; i += 1)
			{
				var ctrlsFrom = agents[i];
				var ctrlsTo = state.agents[i];
				GameAgentControls controlsFrom;
				GameAgentControls controlsTo;
				if(ctrlsFrom.TryGetControls(out controlsFrom) &&
					ctrlsTo.TryGetControls(out controlsTo))
				{
					controlsFrom.CopyInputBuffer(controlsTo);
				}
			}
		}

		/// <summary>
		/// Also pairs by index, requiring at least as many agents in state; instance-level FX are
		/// transferred first.
		/// </summary>
		public void TakeSpawnedFXFrom(GameInstance state)
		{
			this.fx.TakeAllFX(state.fx);
			int agentCount = this.agents.Count;
			for(int i = 0; i < agentCount; i += 1)
			{
				var ctrlsFrom = agents[i];
				var ctrlsTo = state.agents[i];
				GameAgentFX controlsFrom;
				GameAgentFX controlsTo;
				if(ctrlsFrom.TryGetFX(out controlsFrom) &&
					ctrlsTo.TryGetFX(out controlsTo))
				{
					controlsFrom.fx.TakeAllFX(controlsTo.fx);
				}
			}
		}

		/// <summary>
		/// Bounded by the smaller agent count. When the state agent has FX but its counterpart here
		/// does not, those FX go to this instance's own handler.
		/// </summary>
		public void TakeSpawnedFXSafelyFrom(GameInstance state)
		{
			fx.TakeAllFX(state.fx);
			int agentCount = this.agents.Count;
			int agentCount2 = state.agents.Count;
			for(int i = 0; i < agentCount && i < agentCount2; i += 1)
			{
				var ctrlsTo = state.agents[i];
				GameAgentFX controlsTo;
				if(ctrlsTo.TryGetFX(out controlsTo))
				{
					var ctrlsFrom = agents[i];
					GameAgentFX controlsFrom;
					if(ctrlsFrom.TryGetFX(out controlsFrom))
					{
						controlsFrom.fx.TakeAllFX(controlsTo.fx);
					}
					else
					{
						fx.TakeAllFX(controlsTo.fx);
					}
				}
			}
		}
	}
}
