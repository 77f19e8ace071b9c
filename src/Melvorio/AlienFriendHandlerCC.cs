/*
 * Lets an agent manage a companion agent it has spawned. OnFriendSpawned reads the companion's
 * order-added id from the caller's float data, stores it in _lastFriendSpawnedId and copies this
 * component's last skin and color onto the companion. Later calls look the companion up again by
 * that id. CheckForSpawnedFriend writes 1 or 0 into the caller's data depending on whether that
 * lookup still succeeds. ToggleFriendMovement flips the companion's moving flag, and
 * MakeFriendJump puts its state machine into the jump state. Both act only when the companion has
 * the same playerIndex as the caller. Until OnFriendSpawned runs, the stored id is -1.
 */
using Melvorio;
using UnityEngine;

namespace Melvorio
{
	public class AlienFriendHandlerCC : CustomCallMB
	{
		private const string FRIEND_TOGGLE_MOV_STATE = "toggle_mov";
		private const string IS_FRIEND_SPAWNED_DATA_NAME = "isFriendSpawned";
		private const string FRIEND_SPAWNED_ID_DATA_NAME = "friendSpawnedId";
		private const string FRIEND_MOVING_DATA_NAME = "moving";
		private const string FRIEND_DESTROYING_DATA_NAME = "destroying";
		private const string FRIEND_JUMP_STATE_NAME = "jump";

		/// <summary>
		/// Order matters: the CallIndex switch maps cases 0 to 3 to the methods in this same order,
		/// so adding or reordering ids means updating the switch too.
		/// </summary>
		private string[] _idarr = new string[]
		{
			"check_for_spawned_friend",
			"on_friend_spawned",
			"toggle_friend_movement",
			"make_friend_jump"
		};

		/// <summary>
		/// Kept as a float because it is copied straight from float agent data, and cast to int for
		/// each lookup, so 7.0 looks up order-added index 7.
		/// </summary>
		public float _lastFriendSpawnedId = -1;

		[SerializeField] GameAgentSkins agentSkins;

		public override string[] GetIdArray() { return _idarr; }

		public override void CallIndex(int i, GameAgent agent, GameInstance context)
		{
			switch (i)
			{
				case 0: CheckForSpawnedFriend(agent, context); break;
				case 1: OnFriendSpawned(agent, context); break;
				case 2: ToggleFriendMovement(agent, context); break;
				case 3: MakeFriendJump(agent, context); break;
			}
		}
		public override void Prepare(GameAgent ga) { }


		public void CheckForSpawnedFriend(GameAgent agent, GameInstance context)
		{
			if (agent.TryGetData(out GameAgentData agentData))
			{
				int spawnedFloatId = agentData.GetFloatId(IS_FRIEND_SPAWNED_DATA_NAME);
				// The found agent is not used; only whether the lookup succeeds decides the flag.
				if (context.GetAgentFromOrderAdded((int) _lastFriendSpawnedId, out GameAgent friendAgent))
				{
					agentData.SetFloat(spawnedFloatId, 1);
				}
				else
				{
					agentData.SetFloat(spawnedFloatId, 0);
				}
			}
		}

		public void OnFriendSpawned(GameAgent agent, GameInstance context)
		{
			if (agent.TryGetData(out GameAgentData agentData))
			{
				int spwnedIdFloatId = agentData.GetFloatId(FRIEND_SPAWNED_ID_DATA_NAME);
				float friendSpawnedId = agentData.GetFloat(spwnedIdFloatId);
				_lastFriendSpawnedId = friendSpawnedId;

				if (context.GetAgentFromOrderAdded((int) _lastFriendSpawnedId, out GameAgent friendAgent))
				{
					if(friendAgent.TryGetSkins(out GameAgentSkins friendSkins))
					{
						// The skin and color come from this component's serialized agentSkins, not
						// from the calling agent.
						friendSkins.ApplySkin(agentSkins.lastSkinRef, agentSkins.lastColorApplied);
					}
				}
			}
		}

		public void ToggleFriendMovement(GameAgent agent, GameInstance context)
		{
			if (context.GetAgentFromOrderAdded((int) _lastFriendSpawnedId, out GameAgent friendAgent) && friendAgent != null)
			{
				// A call from an agent of a different player leaves the friend untouched.
				if (friendAgent.playerIndex != agent.playerIndex) { return; }

				if (friendAgent.TryGetData(out GameAgentData friendData))
				{
					int movingFloatId = friendData.GetFloatId(FRIEND_MOVING_DATA_NAME);
					float moving = friendData.GetFloat(movingFloatId);
					// Any nonzero value counts as moving, so 0 becomes 1 and 0.5 becomes 0.
					friendData.SetFloat(movingFloatId, moving == 0 ? 1 : 0);
				}
			}
		}

		public void MakeFriendJump(GameAgent agent, GameInstance context)
		{
			if (context.GetAgentFromOrderAdded((int) _lastFriendSpawnedId, out GameAgent friendAgent) && friendAgent != null)
			{
				if (friendAgent.playerIndex != agent.playerIndex) { return; }

				if (friendAgent.TryGetData(out GameAgentData friendData))
				{
					int destroyingFloatId = friendData.GetFloatId(FRIEND_DESTROYING_DATA_NAME);
					// A friend whose destroying value is exactly 1 does not jump; if the friend
					// has no data, this check is skipped.
					if (friendData.GetFloat(destroyingFloatId) == 1) { return; }
				}

				if (friendAgent.TryGetMovement(out GameAgentMovement mov))
				{
					// A jump starts only from the ground, and a friend with no movement component
					// never jumps.
					if (!mov.MovementState.grounded) { return; }
					
					if (friendAgent.TryGetStateMachine(out GameAgentStateMachine friendStateMachine))
					{
						int jumpStateId = friendStateMachine.GetStateId(FRIEND_JUMP_STATE_NAME);
						friendStateMachine.CancelToState(jumpStateId);
					}
				}
			}
		}
	}
}
