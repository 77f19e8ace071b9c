/*
 * Tracks an agent's jumps. Jump objects are registered once and referenced by index, while a list
 * of active entries keyed by string id records which ones are running. StartJump and StopJump
 * begin and end entries. UpdateJumps advances them and sums their velocities into JumpVel, and
 * MovementCallback forwards landing and bouncing to them. Separate counters limit air jumps and
 * air dashes, and the Reset methods refill them. PrepareJumps must run first, because it caches
 * the movement component that decides the grounded values.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Melvorio {
    public class GameAgentJumps : AttachedGameAgent {

        /// <summary>
        /// Limits for each airborne period; ResetAirJumps and ResetAirDashes copy them into the
        /// live counters.
        /// </summary>
        [SerializeField] private int airJumps = 1;
        [SerializeField] private int airDashes = 1;
	
        private List<Jump> registeredJumps = new List<Jump>();
        private int registeredJumpsCount;

        /// <summary>
        /// The returned index is what ActiveJump.jump refers to; it equals the list position
        /// because the count and the list grow together.
        /// </summary>
        public int RegisterJump(Jump j) {
            registeredJumps.Add(j);
            return registeredJumpsCount++;
        }

        private List<ActiveJump> jumpsActive = new List<ActiveJump>();
	
        private bool hasMovement;
        private GameAgentMovement move;
	
        private Vector2 jumpVel = Vector2.zero;
        public Vector2 JumpVel {
            get => jumpVel;
        }

        public bool JumpActive {
            get => jumpsActive.Count > 0;
        }
	
        /// <summary>
        /// On the ground this reports 1 whatever the air counter holds; without movement it falls
        /// back to liveAirJumps.
        /// </summary>
        public int JumpsLeft {
            get {
                if(hasMovement) {
                    return move.MovementState.grounded ? 1 : liveAirJumps;
                }
                return liveAirJumps;
            }
        }
	
        public int TotalAirJumpsLeft {
            get => liveAirJumps;
        }
	
        private int liveAirJumps;
	
        public int AirDashesLeft {
            get {
                if(hasMovement) {
                    return move.MovementState.grounded ? 1 : liveAirDashes;
                }
                return liveAirDashes;
            }
        }
	
        public int TotalAirDashesLeft {
            get => liveAirDashes;
        }
	
        private int liveAirDashes;

        /// <summary>
        /// ActiveJump is a struct, so AddRange copies the entries. Each referenced Jump then copies
        /// its per-type state from the Jump at the same index in other, which requires both agents
        /// to have registered the same jumps in the same order. Other jump types carry no copied
        /// state.
        /// </summary>
        public void CopyState(GameAgentJumps other) {
            liveAirJumps = other.liveAirJumps;
            liveAirDashes = other.liveAirDashes;
            jumpVel = other.jumpVel;

            jumpsActive.Clear();
            jumpsActive.AddRange(other.jumpsActive);
			
            for(int i = jumpsActive.Count - 1; i > -1; i--) {
				
                var j = jumpsActive[i];
                if(j.jump <= -1) continue;

                var my_jmp = registeredJumps[j.jump];
                switch(my_jmp.GetTypeId()) {
                    case Jump.TypeId.HoldId:
                        (my_jmp as HoldJump).CopyState(other.registeredJumps[j.jump] as HoldJump);
                        break;
                    case Jump.TypeId.AirdashId:
                        (my_jmp as AirDashJump).CopyState(other.registeredJumps[j.jump] as AirDashJump);
                        break;
                    case Jump.TypeId.KnockbackId:
                        (my_jmp as KnockbackJump).CopyState(other.registeredJumps[j.jump] as KnockbackJump);
                        break;
                    default:
                        break;
                }

            }
        }
        public void ResetAirJumps() {
            liveAirJumps = airJumps;
        }
        public void ResetAirDashes() {
            liveAirDashes = airDashes;
        }
        /// <summary>
        /// A recycled agent keeps its registrations; otherwise the list empties so the moveset
        /// registers again from index 0.
        /// </summary>
        public void PrepareJumpsPreMoveset(bool recycled) {
            if(!recycled) {
                registeredJumpsCount = 0;
                registeredJumps.Clear();
            }
        }
        public void PrepareJumps() {
            jumpsActive.Clear();

            hasMovement = agent.TryGetMovement(out move);

            ResetAirJumps();
            ResetAirDashes();
            jumpVel = Vector2.zero;
        }

        public void DestroyCleanUp() {
            registeredJumpsCount = 0;
            registeredJumps.Clear();
            jumpsActive.Clear();
            hasMovement = false;
            move = null;
        }

        public void MovementCallback(Melvorio.GameStage.MovementEvent mev) {
			
            int len_j = jumpsActive.Count;
            switch(mev) {
                case GameStage.MovementEvent.Landed:
                    for(int i = 0; i < len_j; i++) {
                        var j = jumpsActive[i];
                        if(j.jump >= 0)
                            registeredJumps[j.jump].Landed();
                    }
                    break;
                case GameStage.MovementEvent.Bounce:
                    for(int i = 0; i < len_j; i++) {
                        var j = jumpsActive[i];
                        if(j.jump >= 0)
                            registeredJumps[j.jump].Bounced();
                    }
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Clamped so that repeated spending never takes the counter below zero.
        /// </summary>
        public void ExpendAirJump() {
            liveAirJumps--;
            if(liveAirJumps < 0) liveAirJumps = 0;
        }
	
        public void ExpendAirDash() {
            liveAirDashes--;
            if(liveAirDashes < 0) liveAirDashes = 0;
        }
	
        /// <summary>
        /// A negative jump index records an active id with no registered Jump behind it;
        /// UpdateJumps drops such entries on its next pass.
        /// </summary>
        public void StartJump(String id, int jump) {
			
            int num_j = jumpsActive.Count;
            for(int i = 0; i < num_j; i++) {
                var j = jumpsActive[i];
				
                if(j.id == id) { // existing jump, stop previous jump and start the other

                    if(j.jump >= 0)
                        registeredJumps[j.jump].EndJump();

                    // Replacing in place keeps the entry's slot; the old Jump is ended before the
                    // new one begins.
                    j = new ActiveJump(id, jump);
                    jumpsActive[i] = j;
                    if(jump >= 0)
                        registeredJumps[j.jump].BeginJump();
                    return;
                }
            }
            // add a new jump
            jumpsActive.Add(new ActiveJump(id, jump));
            if(jump >= 0)
                registeredJumps[jump].BeginJump();
        }
	
        /// <summary>
        /// Only the first entry with a matching id is removed; an unknown id does nothing.
        /// </summary>
        public void StopJump(String id) {
            int num_j = jumpsActive.Count;
            for(int i = 0; i < num_j; i++) {
                var j = jumpsActive[i];
				
                if(j.id == id) { // existing jump, stop it
					
                    if(j.jump >= 0)
                        registeredJumps[j.jump].EndJump();

                    jumpsActive.RemoveAt(i);
                    return;
                }
            }
        }
	
        public void StopAllJumps() {
            int num_j = jumpsActive.Count;
            for(int i = 0; i < num_j; i++) {
                var j = jumpsActive[i];
				
                if(j.jump >= 0)
                    registeredJumps[j.jump].EndJump();
            }
            jumpsActive.Clear();

        }
	
        public struct ActiveJump {
            public String id;
            public int jump;

            public ActiveJump(String ID, int jmp) {
                id = ID;
                jump = jmp;
            }
        }

        /// <summary>
        /// i only advances when an entry stays, because RemoveAt shifts the next entry into slot i.
        /// With [A done, B running], A is removed at i = 0, num_j drops to 1, and B is then handled
        /// at i = 0.
        /// </summary>
        public void UpdateJumps() {
			
            jumpVel = Vector2.zero;
            int num_j = jumpsActive.Count;
            for(int i = 0; i < num_j;) {
                var jump = jumpsActive[i];

                if(jump.jump >= 0) {
					
                    var j = registeredJumps[jump.jump];

                    j.UpdateJump(agent.move_dt);

                    // Velocity is added before the done check, so a jump that finishes this step
                    // still contributes once.
                    jumpVel += j.GetJumpVel();
					
                    if(j.JumpIsDone()) {
                        jumpsActive.RemoveAt(i);
                        num_j--;
                    } else {
                        i++;
                    }

                } else {
                    jumpsActive.RemoveAt(i);
                    num_j--;
                }
				
            }
        }
    }
}
