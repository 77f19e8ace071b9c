/*
 * Runs an agent's active attack: a pooled list of hitboxes, a set of ignored ids with per-id
 * timers, per-hitbox effect and sound slots, and a prop table merged from layered banks.
 * PrepareAttack resets all of this and rebuilds the prop table; UpdateAttack then ages the ignore
 * timers and moves each hitbox with the bones fetched during preparation. Ignores are staged with
 * ReadyIgnore and take effect only on EffectIgnore. SetHitBoxCount takes hitboxes from HitBoxPool
 * and returns them to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class GameAgentAttack : AttachedGameAgent
	{
		public int HitBoxCount
		{
			get
			{
				return this.hbcount;
			}
		}

		public Vector3 CompoundHitboxMovement
		{
			get
			{
				return this.compoundHitboxMovement;
			}
		}

		public bool HasInteractingHitbox()
		{
			return this.hasInteractingHitbox;
		}

		public bool HasGrabbingHitbox()
		{
			return this.hasGrabbingHitbox;
		}

		/// <summary>
		/// Resizes through the pool, then copies each hitbox by index. The staged ignores, prop
		/// table and bones are not copied, so they keep this instance's values.
		/// </summary>
		public void CopyState(GameAgentAttack other)
		{
			Array.Copy(other.hitboxFX, this.hitboxFX, 32);
			Array.Copy(other.hitboxSFX, this.hitboxSFX, 32);
			this.hasBBox = other.hasBBox;
			this.Bbox = other.Bbox;
			this.SetHitBoxCount(other.hbcount);
			for (int i = 0; i < this.hbcount; i++)
			{
				this.hitboxes[i].CopyFrom(other.hitboxes[i]);
			}
			this.ignore.Clear();
			this.ignore.UnionWith(other.ignore);
			this.ignC = other.ignC;
			this.ignoretimers.Clear();
			this.ignoretimers.AddRange(other.ignoretimers);
			this.compoundHitboxMovement = other.compoundHitboxMovement;
			this.liveconfig.CopyFrom(other.liveconfig);
			this.hasInteractingHitbox = other.hasInteractingHitbox;
			this.hasGrabbingHitbox = other.hasGrabbingHitbox;
		}

		/// <summary>
		/// Commits each of other's active ignores here, and each one gets a new timer that starts
		/// at zero.
		/// </summary>
		public void AddOtherIgnores(GameAgentAttack other)
		{
			foreach (int ignoreMe in other.ignore)
			{
				this.ReadyIgnore(ignoreMe);
			}
			this.EffectIgnore();
		}

		/// <summary>
		/// Setting the hitbox count to zero returns every hitbox to the pool. Effect and sound
		/// slots go to -1, which marks them as unset.
		/// </summary>
		public void PrepareAttack()
		{
			this.hasBones = this.agent.TryGetBones(out this.bones);
			this.liveconfig.CopyFrom(this.config);
			this.Bbox.Reset();
			for (int i = 0; i < this.hitboxFX.Length; i++)
			{
				this.hitboxFX[i] = -1;
			}
			for (int j = 0; j < this.hitboxSFX.Length; j++)
			{
				this.hitboxSFX[j] = -1;
			}
			this.SetHitBoxCount(0);
			this.ignore.Clear();
			this.ignC = 0;
			this.readyIgnore.Clear();
			this.ignoretimers.Clear();
			this.propCount = 0;
			this.propIdDict.Clear();
			this.propList.Clear();
			// Later banks override earlier ones: an id that was seen before replaces the prop at
			// its existing index, so indices stay stable. For example, layer 0 has a and b and
			// layer 1 has b; the table becomes [a, b from layer 1] and propCount is 2.
			for (int k = 0; k < this.atkPropLayers.Length; k++)
			{
				AtkPropBank atkPropBank = this.atkPropLayers[k];
				for (int l = 0; l < atkPropBank.props.Length; l++)
				{
					AtkPropBank.IdProp idProp = atkPropBank.props[l];
					int num;
					if (this.propIdDict.TryGetValue(idProp.id, out num))
					{
						this.propList[num] = idProp.prop;
					}
					else
					{
						this.propList.Add(idProp.prop);
						Dictionary<string, int> dictionary = this.propIdDict;
						string id = idProp.id;
						int num2 = this.propCount;
						this.propCount = num2 + 1;
						dictionary[id] = num2;
					}
				}
			}
		}

		/// <summary>
		/// Resets the same state as PrepareAttack but does not reload the config or the prop banks.
		/// Dropping the bones makes UpdateHitboxes skip hitbox updates until the next
		/// PrepareAttack.
		/// </summary>
		public void DestroyCleanUp()
		{
			for (int i = 0; i < this.hitboxFX.Length; i++)
			{
				this.hitboxFX[i] = -1;
			}
			for (int j = 0; j < this.hitboxSFX.Length; j++)
			{
				this.hitboxSFX[j] = -1;
			}
			this.SetHitBoxCount(0);
			this.ignore.Clear();
			this.ignC = 0;
			this.readyIgnore.Clear();
			this.ignoretimers.Clear();
			this.propCount = 0;
			this.propIdDict.Clear();
			this.propList.Clear();
			this.hasBones = false;
			this.bones = null;
		}

		public int GetPropId(string id)
		{
			int result;
			if (this.propIdDict.TryGetValue(id, out result))
			{
				return result;
			}
			return -1;
		}

		/// <summary>
		/// Returns null for -1, so GetProp(GetPropId(x)) gives null for an unknown id.
		/// </summary>
		public AtkProp GetProp(int id)
		{
			if (id < 0 || id >= this.propCount)
			{
				return null;
			}
			return this.propList[id];
		}

		public void ResetAttackConfig()
		{
			this.liveconfig.CopyFrom(this.config);
		}

		/// <summary>
		/// With no hitboxes the box stays reset and hasBBox is false.
		/// </summary>
		public void UpdateBBox()
		{
			this.Bbox.Reset();
			foreach (HitBox hitBox in this.hitboxes)
			{
				hitBox.UpdBBox();
				this.Bbox.Include(hitBox.cb.Bbox.botr);
				this.Bbox.Include(hitBox.cb.Bbox.topl);
			}
			this.hasBBox = (this.hbcount > 0);
		}

		public void UpdateAttack()
		{
			this.UpdateHitboxes(this.agent.state_dt, this.liveconfig.dmgmult, this.liveconfig.kbmult);
		}

		/// <summary>
		/// Starts at 0, so an attack with no hitboxes, or with only non-positive damage, reports 0.
		/// </summary>
		public float HighestDamage
		{
			get
			{
				float num = 0f;
				foreach (HitBox hitBox in this.hitboxes)
				{
					if (hitBox.prop.dmgtot(this.context) > num)
					{
						num = hitBox.prop.dmgtot(this.context);
					}
				}
				return num;
			}
		}

		public void ReadyIgnore(int ignoreMe)
		{
			this.readyIgnore.Add(ignoreMe);
		}

		/// <summary>
		/// ignC mirrors ignore.Count so that Ignores can skip the set lookup when the set is empty.
		/// </summary>
		public void EffectIgnore()
		{
			foreach (int item in this.readyIgnore)
			{
				this.ignoretimers.Add(new GameAgentAttack.IgnoreTimer(item));
				this.ignore.Add(item);
				this.ignC = this.ignore.Count;
			}
			this.readyIgnore.Clear();
		}

		public void ClearIgnores()
		{
			this.readyIgnore.Clear();
			this.ignoretimers.Clear();
			this.ignore.Clear();
			this.ignC = 0;
		}

		public bool Ignores(int ignoreMe)
		{
			return this.ignC > 0 && this.ignore.Contains(ignoreMe);
		}

		/// <summary>
		/// Staged ids in readyIgnore survive, so they still apply at the next EffectIgnore.
		/// </summary>
		public void FreshAttack()
		{
			this.ignoretimers.Clear();
			this.ignore.Clear();
			this.ignC = 0;
			this.compoundHitboxMovement = Vector3.zero;
		}

		/// <summary>
		/// Negative counts clamp to 0. Shrinking returns hitboxes from the end of the list; growing
		/// asks the pool for the new indices, so going from 2 to 5 requests 2, 3 and 4.
		/// </summary>
		public void SetHitBoxCount(int num)
		{
			if (num < 0)
			{
				num = 0;
			}
			int i = this.hbcount;
			if (num <= i)
			{
				while (i > num)
				{
					i--;
					HitBoxPool.PutObject(this.hitboxes[i]);
					this.hitboxes.RemoveAt(i);
				}
			}
			else
			{
				while (i < num)
				{
					this.hitboxes.Add(HitBoxPool.GetObject(i));
					i++;
				}
			}
			this.hbcount = i;
		}

		public HitBox GetHitBox(int num)
		{
			if (num >= 0 && num < this.hbcount)
			{
				return this.hitboxes[num];
			}
			return null;
		}

		/// <summary>
		/// Ignore timers run only when unIgnoreFrames is positive; otherwise an ignore lasts until
		/// it is cleared.
		/// </summary>
		public void UpdateHitboxes(float dt, float dmgmult = 1f, float kbmult = 1f)
		{
			this.hasInteractingHitbox = false;
			this.hasGrabbingHitbox = false;
			this.compoundHitboxMovement = Vector3.zero;
			if (this.liveconfig.unIgnoreFrames > 0f)
			{
				// Compacts in place: kept timers are written forward to index count, expired ids
				// leave both sets, and the tail is trimmed. With unIgnoreFrames 3, a timer at 2.5
				// plus dt 1 reaches 3.5 and expires.
				int count = 0;
				for (int i = 0; i < this.ignoretimers.Count; i++)
				{
					GameAgentAttack.IgnoreTimer value = this.ignoretimers[i];
					value.ignoredFor += dt;
					if (value.ignoredFor >= this.liveconfig.unIgnoreFrames)
					{
						this.ignore.Remove(value.ignoregua);
						this.ignC = this.ignore.Count;
						this.readyIgnore.Remove(value.ignoregua);
					}
					else
					{
						List<GameAgentAttack.IgnoreTimer> list = this.ignoretimers;
						int num = count;
						count = num + 1;
						// IgnoreTimer is a struct, so the incremented copy must be written back or
						// the time added is lost.
						list[num] = value;
					}
				}
				if (count != this.ignoretimers.Count)
				{
					this.ignoretimers.RemoveRange(count, this.ignoretimers.Count - count);
				}
			}
			int num2 = 0;
			// Grab hitboxes set the grabbing flag. Any other non-Transient hitbox sets the
			// interacting flag.
			if (this.hasBones)
			{
				foreach (HitBox hitBox in this.hitboxes)
				{
					if (hitBox.prop.type == AtkProp.AtkType.Grab)
					{
						this.hasGrabbingHitbox = true;
					}
					else if (hitBox.prop.type != AtkProp.AtkType.Transient)
					{
						this.hasInteractingHitbox = true;
					}
					hitBox.Update(this.bones, dmgmult, kbmult);
					this.compoundHitboxMovement += hitBox.cb.Movement;
					num2++;
				}
			}
			// Averages the movement over the updated hitboxes. The check avoids dividing by zero
			// when there are no bones or no hitboxes.
			if (num2 > 0)
			{
				this.compoundHitboxMovement /= (float)num2;
			}
		}

		/// <summary>
		/// A negative hitbox fills all 32 slots; other values clamp into 0..31, so 40 writes slot
		/// 31.
		/// </summary>
		public void SetFX(int fx, int hitbox)
		{
			if (hitbox < 0)
			{
				for (int i = 0; i < this.hitboxFX.Length; i++)
				{
					this.hitboxFX[i] = fx;
				}
				return;
			}
			hitbox = Mathf.Clamp(hitbox, 0, 31);
			this.hitboxFX[hitbox] = fx;
		}

		public void SetSFX(int sfx, int hitbox)
		{
			if (hitbox < 0)
			{
				for (int i = 0; i < this.hitboxSFX.Length; i++)
				{
					this.hitboxSFX[i] = sfx;
				}
				return;
			}
			hitbox = Mathf.Clamp(hitbox, 0, 31);
			this.hitboxSFX[hitbox] = sfx;
		}

		/// <summary>
		/// Indexes the slot without clamping, so hitbox must be in 0..31.
		/// </summary>
		public void SpawnFX(int hitbox, Vector3 position, Vector3 direction)
		{
			GameAgentFX gameAgentFX;
			if (this.agent.TryGetFX(out gameAgentFX))
			{
				gameAgentFX.fx.SpawnFX(this.hitboxFX[hitbox], position, direction, 1f);
			}
		}

		public void PlaySFX(int hitbox)
		{
			GameAgentSFX gameAgentSFX;
			if (this.agent.TryGetSFX(out gameAgentSFX))
			{
				// A slot that is still -1 is passed through as is; sound plays only if GetSFX
				// returns one.
				GameSFX sfx = gameAgentSFX.GetSFX(this.hitboxSFX[hitbox]);
				if (sfx != null)
				{
					this.context.sfxhandler.PlaySFX(sfx, this.context.NextFrameIndex - 1);
				}
			}
		}

		public AABB2D Bbox = AABB2D.Default;

		private List<HitBox> hitboxes = new List<HitBox>();

		[NonSerialized]
		public bool hasBBox;

		private int hbcount;

		/// <summary>
		/// Ids the hitboxes currently skip; only EffectIgnore adds to it.
		/// </summary>
		private HashSet<int> ignore = new HashSet<int>();

		private int ignC;

		/// <summary>
		/// Ids staged by ReadyIgnore, waiting for EffectIgnore.
		/// </summary>
		private HashSet<int> readyIgnore = new HashSet<int>();

		private List<GameAgentAttack.IgnoreTimer> ignoretimers = new List<GameAgentAttack.IgnoreTimer>();

		private Vector3 compoundHitboxMovement = Vector3.zero;

		[SerializeField]
		private AtkPropBank[] atkPropLayers;

		private Dictionary<string, int> propIdDict = new Dictionary<string, int>();

		private List<AtkProp> propList = new List<AtkProp>();

		private int propCount;

		/// <summary>
		/// Authored settings; liveconfig is the working copy that PrepareAttack and
		/// ResetAttackConfig restore from it.
		/// </summary>
		[SerializeField]
		private GameAgentAttack.Config config;

		[NonSerialized]
		public GameAgentAttack.Config liveconfig = new GameAgentAttack.Config();

		private bool hasInteractingHitbox;

		private bool hasGrabbingHitbox;

		private bool hasBones;

		private GameAgentBones bones;

		private int[] hitboxFX = new int[32];

		private int[] hitboxSFX = new int[32];

		[Serializable]
		public class Config
		{
			public void CopyFrom(GameAgentAttack.Config other)
			{
				this.unIgnoreFrames = other.unIgnoreFrames;
				this.dmgmult = other.dmgmult;
				this.kbmult = other.kbmult;
			}

			public float unIgnoreFrames;

			public float dmgmult = 1f;

			public float kbmult = 1f;
		}

		/// <summary>
		/// ignoredFor accumulates dt in the same units as unIgnoreFrames.
		/// </summary>
		private struct IgnoreTimer
		{
			public IgnoreTimer(int ignorethis)
			{
				this.ignoredFor = 0f;
				this.ignoregua = ignorethis;
			}

			public float ignoredFor;

			public int ignoregua;
		}
	}
}
