/*
 * Caches the integer ids of named agent states so CPU logic can compare ids instead of names.
 * ClearIds marks every id unset with -1, and Prepare fills them from a given state machine.
 */
using UnityEngine;

namespace Melvorio
{
	public struct CPUStateIds
	{
		public int idIdle;

		public int idRun;

		public int idAirDash;

		public int idTurn;

		public int idGrab;

		public int idTumble;

		public int idUpSpecial;

		public int idLaunch;

		public int idCrashLand;

		public int idDown;

		public int idGrabEdge;

		public int idEdgeHang;

		public int idGrabbedIdle;

		public int idSpecialUp;

		public int idFlinch;

		public int idSpecialUpFall;

		public int idBlock;

		/// <summary>
		/// Sets all seventeen ids to -1, the unset value that holds until Prepare runs.
		/// </summary>
		public void ClearIds()
		{
			idIdle = -1;
			idRun = -1;
			idAirDash = -1;
			idTurn = -1;
			idGrab = -1;
			idTumble = -1;
			idUpSpecial = -1;
			idLaunch = -1;
			idCrashLand = -1;
			idDown = -1;
			idGrabEdge = -1;
			idEdgeHang = -1;
			idGrabbedIdle = -1;
			idSpecialUp = -1;
			idFlinch = -1;
			idSpecialUpFall = -1;
			idBlock = -1;
		}

		/// <summary>
		/// Each id belongs to the machine passed in, because each one is whatever its GetStateId
		/// returns for that exact, case-sensitive name.
		/// </summary>
		public void Prepare(GameAgentStateMachine sm)
		{
			idIdle = sm.GetStateId("idle");
			idRun = sm.GetStateId("run");
			idAirDash = sm.GetStateId("AirDash");
			idTurn = sm.GetStateId("turn");
			idGrab = sm.GetStateId("Grab");
			idTumble = sm.GetStateId("tumble");
			// This is separate from idSpecialUp: this one looks up "UpSpecial", the other looks up
			// "SpecialUp".
			idUpSpecial = sm.GetStateId("UpSpecial");
			idLaunch = sm.GetStateId("launch");
			idCrashLand = sm.GetStateId("crashland");
			idDown = sm.GetStateId("down");
			idGrabEdge = sm.GetStateId("edge-grab");
			idEdgeHang = sm.GetStateId("edge-hang");
			idGrabbedIdle = sm.GetStateId("grabbedidle");
			idSpecialUp = sm.GetStateId("SpecialUp");
			idFlinch = sm.GetStateId("flinch");
			idSpecialUpFall = sm.GetStateId("SpecialUpFall");
			idBlock = sm.GetStateId("Block");
		}
	}
}
