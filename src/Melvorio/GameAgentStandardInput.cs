using System;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// The standard moves (attacks, strongs, specials, grabs, jumps, air dash) a move lets the
	/// player cancel into. SAStandardInput opens a set of them for some frames; while open, each
	/// frame the newest buffered inputs are read and the first open move they make is entered, by
	/// the state this agent maps it to.
	/// </summary>
	public class GameAgentStandardInput : AttachedGameAgent
	{
		public class StandardInputTrigger
		{
			public class Config
			{
				/// <summary>
				/// Attack, Strong, Special, AirAtk and AirStr are families, each followed by its
				/// Mid, Up and Down variants; a variant is open only with its family.
				/// </summary>
				public enum CheckMoves
				{
					NONE,
					Attack, AttackMid, AttackUp, AttackDown,
					Strong, StrongMid, StrongUp, StrongDown,
					Special, SpecialMid, SpecialUp, SpecialDown,
					AirAtk, AirAtkMid, AirAtkUp, AirAtkDown,
					AirStr, AirStrMid, AirStrUp, AirStrDown,
					Grab, AirGrab, Jump, AirJump, AirDash
				}

				/// <summary>
				/// Names the trigger for SADeactivateInputAction.
				/// </summary>
				public string id = "";
				/// <summary>
				/// One bit per CheckMoves value.
				/// </summary>
				public int moves;

				public bool Check(CheckMoves m)
				{
					return m != CheckMoves.NONE && (moves & (1 << (int)m)) != 0;
				}

				public void WriteSerial(Writer w)
				{
					w.AddInt(0);
					w.AddString(id);
					w.AddInt(moves);
				}

				public void ReadSerial(Reader r)
				{
					r.GetNextInt();
					id = r.GetNextString();
					moves = r.GetNextInt();
				}

				public void EditDraw(EditDrawer ed)
				{
					id = ed.TextField("Trigger id", id);
					foreach (CheckMoves m in Enum.GetValues(typeof(CheckMoves)))
					{
						if (m != CheckMoves.NONE && ed.Toggle(m.ToString(), Check(m)) != Check(m))
							moves ^= 1 << (int)m;
					}
				}
			}

			public Config cfg = new Config();
			public bool active;
			public float framesLeft;
		}

		[Serializable]
		public class MoveState
		{
			public StandardInputTrigger.Config.CheckMoves move;
			public string state;
		}

		[SerializeField]
		MoveState[] moveStates = new MoveState[0];
		[SerializeField]
		int inputAssist = 4;

		[NonSerialized]
		public StandardInputTrigger standardInputTrigger = new StandardInputTrigger();

		private int[] stateIds = new int[0];
		private bool extraCheck;

		public bool StandardInputTriggerActive
		{
			get { return standardInputTrigger.active; }
		}

		/// <summary>
		/// Runs after the state machine is prepared, since it looks up the move states.
		/// </summary>
		public void PrepareStandardInput()
		{
			standardInputTrigger.active = false;
			extraCheck = false;
			GameAgentStateMachine sm;
			bool hasSM = agent.TryGetStateMachine(out sm);
			stateIds = new int[moveStates.Length];
			for (int i = 0; i < moveStates.Length; i++)
				stateIds[i] = hasSM ? sm.GetStateId(moveStates[i].state) : -1;
		}

		/// <summary>
		/// frames of 0 or less keep the moves open until the state is left by other means.
		/// </summary>
		public void ActivateStandardInput(StandardInputTrigger.Config cfg, float frames, bool force)
		{
			standardInputTrigger.cfg = cfg;
			standardInputTrigger.framesLeft = frames > 0f ? frames : float.PositiveInfinity;
			standardInputTrigger.active = true;
			extraCheck |= force;
		}

		public void DeactivateInputTrigger(string id)
		{
			if (standardInputTrigger.cfg.id == id)
				standardInputTrigger.active = false;
		}

		public void ForceExtraInputCheck()
		{
			extraCheck = true;
		}

		public void UpdateStandardInput()
		{
			if (!standardInputTrigger.active)
				return;
			standardInputTrigger.framesLeft -= agent.state_dt;
			if (standardInputTrigger.framesLeft < 0f)
			{
				standardInputTrigger.active = false;
				return;
			}
			CheckInputs();
		}

		/// <summary>
		/// A second look at the inputs after the state update, when an action asked for it.
		/// </summary>
		public void UpdateExtraInputCheck()
		{
			if (!extraCheck)
				return;
			extraCheck = false;
			if (standardInputTrigger.active)
				CheckInputs();
		}

		void CheckInputs()
		{
			GameAgentControls controls;
			GameAgentStateMachine sm;
			if (!agent.TryGetControls(out controls) || !agent.TryGetStateMachine(out sm))
				return;
			var buffer = controls.LastBuffer;
			for (int i = 0; i < buffer.Length && i < inputAssist; i++)
			{
				var m = Pick(buffer[i].state, agent.Grounded);
				if (!Open(m))
					continue;
				int id = StateFor(m);
				if (id < 0)
					continue;
				standardInputTrigger.active = false;
				sm.CancelToState(id);
				return;
			}
		}

		bool Open(StandardInputTrigger.Config.CheckMoves m)
		{
			var cfg = standardInputTrigger.cfg;
			int v = (int)m;
			if (v >= 1 && v <= 20 && (v - 1) % 4 != 0)
				return cfg.Check((StandardInputTrigger.Config.CheckMoves)(1 + (v - 1) / 4 * 4)) && cfg.Check(m);
			return cfg.Check(m);
		}

		int StateFor(StandardInputTrigger.Config.CheckMoves m)
		{
			for (int i = 0; i < moveStates.Length; i++)
			{
				if (moveStates[i].move == m)
					return stateIds[i];
			}
			return -1;
		}

		static bool Pressed(GameInputState.btnState b)
		{
			return b == GameInputState.btnState.DOWN || b == GameInputState.btnState.PRESS;
		}

		/// <summary>
		/// The standard move a frame of input asks for: the button pressed, on the ground or in
		/// the air, with the stick's vertical giving Up, Down or Mid.
		/// </summary>
		static StandardInputTrigger.Config.CheckMoves Pick(GameInputState s, bool grounded)
		{
			int dir = s.Vertical > 0 ? 2 : s.Vertical < 0 ? 3 : 1;
			if (Pressed(s.jump))
				return grounded ? StandardInputTrigger.Config.CheckMoves.Jump : StandardInputTrigger.Config.CheckMoves.AirJump;
			if (Pressed(s.grabmacro) || (Pressed(s.attack) && s.defend > GameInputState.btnState.UP))
				return grounded ? StandardInputTrigger.Config.CheckMoves.Grab : StandardInputTrigger.Config.CheckMoves.AirGrab;
			if (Pressed(s.strong))
				return (StandardInputTrigger.Config.CheckMoves)((grounded ? 5 : 17) + dir);
			if (Pressed(s.special))
				return (StandardInputTrigger.Config.CheckMoves)(9 + dir);
			if (Pressed(s.attack))
				return (StandardInputTrigger.Config.CheckMoves)((grounded ? 1 : 13) + dir);
			if (Pressed(s.defend) && !grounded)
				return StandardInputTrigger.Config.CheckMoves.AirDash;
			return StandardInputTrigger.Config.CheckMoves.NONE;
		}
	}
}
