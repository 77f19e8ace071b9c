using System;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// A stage agent: activates its stage sources' lines and its ledges in the context's GameStage,
	/// keeps moving ones up to date, and gives the mode its spawn points, CPU hints, extra
	/// blastzones and the box that encloses it.
	/// </summary>
	public class GameAgentStage : AttachedGameAgent
	{
		[Serializable]
		public class ExtraBlastzone
		{
			public Transform a;
			public Transform b;
			public Blastzone.ZoneType zoneType = Blastzone.ZoneType.InstaKill;
		}

		public GameStage.StageSpawn[] SpawnPoints = new GameStage.StageSpawn[0];
		[SerializeField]
		MonoStageSource[] stageSources = new MonoStageSource[0];
		[SerializeField]
		StageEdge[] edges = new StageEdge[0];
		[SerializeField]
		StageCPUInfo[] cpuInfos = new StageCPUInfo[0];
		[SerializeField]
		ExtraBlastzone[] extraBlastzones = new ExtraBlastzone[0];
		[SerializeField]
		StagePart[] parts = new StagePart[0];

		/// <summary>
		/// A piece of the stage that moves can switch on and off: its lines and its objects.
		/// </summary>
		[Serializable]
		public class StagePart
		{
			public string id;
			public bool activeByDefault = true;
			public MonoStageSource[] sources = new MonoStageSource[0];
			public GameObject[] objects = new GameObject[0];
		}

		public void PrepareStage()
		{
			foreach (var s in stageSources)
			{
				s.Prepare(context.stage);
				s.Activate(context.stage);
			}
			context.stage.ActivateEdges(edges);
			foreach (var eb in extraBlastzones)
				context.blastzones.AddExtraBlastzone(eb);
			foreach (var p in parts)
			{
				foreach (var s in p.sources)
					s.Prepare(context.stage);
			}
			SetDefaultActive();
		}

		public int GetPartId(string id)
		{
			return Array.FindIndex(parts, p => p.id == id);
		}

		public void SetPartActive(int part, bool on)
		{
			if (part < 0 || part >= parts.Length)
				return;
			foreach (var s in parts[part].sources)
			{
				if (on && !s.IsActive())
					s.Activate(context.stage);
				else if (!on && s.IsActive())
					s.Deact(context.stage);
			}
			foreach (var o in parts[part].objects)
				o.SetActive(on);
		}

		public void SetDefaultActive()
		{
			for (int i = 0; i < parts.Length; i++)
				SetPartActive(i, parts[i].activeByDefault);
		}

		public void UpdateStageAgent()
		{
			foreach (var s in stageSources)
				s.UpdLines(context.stage);
			foreach (var p in parts)
			{
				foreach (var s in p.sources)
					s.UpdLines(context.stage);
			}
			context.stage.UpdateEdges(edges);
		}

		public void DestroyCleanUp()
		{
			if (context == null)
				return;
			foreach (var s in stageSources)
			{
				s.Deact(context.stage);
				s.DestroyCleanUp(context.stage);
			}
			foreach (var p in parts)
			{
				foreach (var s in p.sources)
					s.DestroyCleanUp(context.stage);
			}
			context.stage.DeactivateEdges(edges);
			foreach (var eb in extraBlastzones)
				context.blastzones.RemoveExtraBlastzone(eb);
		}

		public void CopyState(GameAgentStage other)
		{
			for (int i = 0; i < stageSources.Length; i++)
				stageSources[i].CopyStateAssumeIdentical(other.stageSources[i]);
		}

		public StageCPUInfo[] GetStageCpuInfos()
		{
			return cpuInfos;
		}

		/// <summary>
		/// The box around every active stage line.
		/// </summary>
		public AABB2D GetStageEnclosure()
		{
			context.stage.UpdateStage();
			int count;
			var lines = context.stage.ReadyStage(out count);
			AABB2D box = AABB2D.Default;
			for (int i = 0; i < count; i++)
				box.Include(lines[i].start, lines[i].end);
			return box;
		}

		public bool GetFirstActiveStageLine(out StageLine sl)
		{
			foreach (var s in stageSources)
			{
				if (s.IsActive() && s.GetFirstStageLine(out sl))
					return true;
			}
			sl = StageLine.Default;
			return false;
		}
	}
}
