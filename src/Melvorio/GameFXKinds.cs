using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class ParticleFX : GameFX 
	{
		public ParticleSystem particlesystem;
		public bool doneOnLength = false;
		public bool clearOnRestart = true;
		public float warmup = 0;
		public bool randomSeed = false;
	
		private bool didWarmup = true;
		
		//hacks
		public bool followObject;
		public Transform objectToFollow;


		//particle system starts paused (I think) and speeds up to simulate rate/sec 

		private ParticleSystem[] subemitters;
		private float updstock = 0; //since we update manually and not every render frame, we have to store time here in case we don't pass a whole second of time

		private bool didStart = false;
		private bool didDone = false;

		private void AddSubEmitters(ParticleSystem ps, List<ParticleSystem> pl)
		{
			if(ps == null)
				return; //happens when one has died out I guess

			int n = ps.subEmitters.subEmittersCount;

			for(int i=0; i<n; ++i)
			{
				var sub_ps = ps.subEmitters.GetSubEmitterSystem(i);
				if(sub_ps == null)
					continue;
				// Depth-first, so nested sub-emitters follow their parent in the list. The list is
				// built once and cached.
				pl.Add(sub_ps);

				AddSubEmitters(sub_ps, pl);
			}
		}

		void OnDestroy()
		{
			//stop cascade if is empty
			if(particlesystem == null)
				return;

			// Emission is turned off on the root and on every sub-emitter.
			if(subemitters == null)
			{
				var templist = new List<ParticleSystem>();
				AddSubEmitters(particlesystem, templist);
				subemitters = templist.ToArray();
			}
			
			var _em = particlesystem.emission; //always on so it can cascade
			_em.enabled = false;
			SetSubEmitters(false);
		}

		public override void restart()
		{
			base.restart();
			didDone = false;
			didStart = true;

			if(subemitters == null)
			{
				var templist = new List<ParticleSystem>();
				AddSubEmitters(particlesystem, templist);
				subemitters = templist.ToArray();
			}
			
			//if on restart has already happened and haven't ran out of time
			updstock = 0;

			if(particlesystem == null)
				return;

			//no clear means that when flag is exhausted, it will stop making new particles
			//it doesn't matter that it is "stopped" since we can still restart it.
			//if it's not stopped, it will run all particles through until they die.
			//this will break warmups.
			particlesystem.Stop(true, clearOnRestart ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
			particlesystem.time = 0;

			if(randomSeed && !particlesystem.isPlaying) //on restart...this should only seed once right?
			{
				// Auto seeding is turned off so the chosen seed is used.
				particlesystem.useAutoRandomSeed = false;
				particlesystem.randomSeed = (uint)UnityEngine.Random.Range(0, int.MaxValue);
				// Each sub-emitter gets its own random seed.
				SetSubEmitterRandomSeed(particlesystem);
			}

			//ask how much time has been remaining since we passed this point last (assume this has been willynilly updated before restart)
			var _main = particlesystem.main;
			// Speed 0 holds the system still until upd sets a speed.
			_main.simulationSpeed = 0;

			var _em = particlesystem.emission;
			_em.enabled = on;

			// Warmup is left pending only when warmup is positive; Update runs it once.
			didWarmup = !(warmup > 0);
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			//turn off automatic PS playback

			float dt = dt_f*60;

			if(particlesystem == null)
				return;

			if(subemitters == null)
			{
				var templist = new List<ParticleSystem>();
				AddSubEmitters(particlesystem, templist);
				subemitters = templist.ToArray();
			}
			var _main = particlesystem.main;
			float ground_time_per_frame = dt;
			// Playback speed follows game time in 60 fps frames: dt_f of 1/60 gives speed 1, and
			// 1/30 gives speed 2.
			_main.simulationSpeed = ground_time_per_frame;

			var _em = particlesystem.emission;
			// Sub-emitters are switched only when the root's emission state changes.
			if(_em.enabled != on) //on becomes off or off becomes on
				SetSubEmitters(on);
			_em.enabled = on;

			// Each game update buys one frame of render time, which Update drains by
			// Time.deltaTime. Once the budget runs out, the system pauses until the next game
			// update.
			updstock += 0.01666666666f;
		}

		void SetSubEmitters(bool emitParticles)
		{
			//a kind of hack to make deep particlesystems on the prefabs update and run

			//do not simulate deep true, randomize seed doesn't work
			//can't set the deep value anyways
			int n = subemitters.Length;
			for(int i=0; i<n; ++i)
			{
				var m = subemitters[i].emission;
				m.enabled = emitParticles;
			}
		}


		void SetSubEmitterRandomSeed(ParticleSystem ps)
		{
			int n = subemitters.Length;
			for(int i=0; i<n; ++i)
			{
				var sub = subemitters[i];
				sub.useAutoRandomSeed = false;
				sub.randomSeed = (uint)UnityEngine.Random.Range(0, int.MaxValue);
			}
		}

		//updates ps in chunk sizes since it blows up on slower computers when too laggy...feels bad man
		void UpdatePSChunked(float dt_f, ParticleSystem ps, bool withChildren, bool restart)
		{
			float n = dt_f;
			do
			{
				// Simulates in steps of at most 0.2 s, restarting only on the first step; 0.5 s of
				// warmup runs as 0.2, 0.2 and about 0.1. Zero or negative time still makes one
				// call.
				ps.Simulate(Mathf.Min(0.2f, n), withChildren, restart);
				restart = false;
				n -= 0.2f;
			} while(n > 0);
		}

		//to prevent nombra from stopping auto manual advance PS
		void Update()
		{
			if(particlesystem == null)
				return;

			// Plays, then simulates the warmup time at once, clearing first only when
			// clearOnRestart is set.
			if(!didWarmup) //an update used to preppe particles...not sure if forced warmup is dangerous or not
			{
				particlesystem.Play(true);
				UpdatePSChunked(warmup, particlesystem, true, clearOnRestart);
				didWarmup = true;
			}
				
			if(didDone)
				return;

			if(!didStart)
				return;

			//doneOnLength means that Done should just report that context.elapsed is greater than life time.
			//this won't work once fx are all pooled and reused
			//so we have to look at a special condition where all particles are dead and we're out of lifetime
			//NOTE this NEVER works with looping systems.  So auto reset systems with long life times or infinite life times
			//on off particlesystems with looping on
			//and also any system that restarts after the time has ended


			if(!doneOnLength)
			{
				var _main = particlesystem.main;
				// Warmup time has already been simulated, so it comes off the duration: with
				// duration 2 and warmup 0.5, this is done after elapsed passes 1.5 with no
				// particles left.
				if(!_main.loop && elapsed > (_main.duration - warmup) && particlesystem.particleCount == 0 && !particlesystem.isStopped) //for loop
				{
					particlesystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
					didDone = true;
					return;
				}
			}

			// While budget remains, a stopped or paused system is played again, unless it is
			// non-looping, past its duration and has no particles.
			if(updstock > 0) //has time left to update particles (this always occurs after a restart update or looping update
			{
				var delta = Time.deltaTime; //delta time of last game update
				
				//should play or stay playing
				if(particlesystem.isPaused || particlesystem.isStopped)
				{
					var _main = particlesystem.main;
					//if it's looping or lifetime hasn't ended or has particles, force it to play
					if(_main.loop || particlesystem.time < _main.duration || particlesystem.particleCount > 0) //not if lifetime is out
					{
						particlesystem.Play(true);
					}
				}

				updstock -= delta;
			}
			else //should overrun next particle loops and just finish out these ones
			{
				if(particlesystem.isPlaying)
					particlesystem.Pause(true);
			}

			// objectToFollow must be set whenever followObject is on.
			if(followObject && particlesystem.isEmitting) //NOTE turn off object when position stops following (performance)
			{
				particlesystem.transform.position = objectToFollow.transform.position; //HACK
			}
		}



		//particle is done when
		//(1) not looping and lifetime has been exceeded/ expired and there is not particle
		//(2) otherwise, the base.Done says the fx lifetime has exceeded

		public override bool Done { get
			{
				if(particlesystem == null)
					return true;

				if(didDone)
					return true;

				var _main = particlesystem.main;
				// A true result is cached in didDone and stays until restart clears it.
				didDone = doneOnLength ? base.Done : 
					(!_main.loop) && elapsed > (_main.duration-warmup) &&
					particlesystem.particleCount == 0; //lifetime is expired 

				return didDone;
			} }
	}


	public class ProxyFX : GameFX 
	{
		public GameFX[] fxArray;
		public bool doneOnLength = false;

		public override void AssignContext(GameInstance ctx)
		{ //assign context to upd and destroy...I think that's what I want (because I can never recreate these deep proxy objects again)
			base.AssignContext(ctx);
			int n = fxArray.Length;
			for(int i=0; i<n; ++i)
			{
				fxArray[i].AssignContext(ctx);
			}
		}
		public override void DestroyCleanup()
		{
			base.DestroyCleanup();
			int n = fxArray.Length;
			for(int i=0; i<n; ++i)
			{
				fxArray[i].DestroyCleanup();
			}
		}
		public override void upd(float dt_f)
		{

			// Once on, it keeps updating after on goes false, so children can finish.
			if(on)
				isPlaying = true;

			if(isPlaying)
			{
				//HACK
				//this is needed because the Restart occurs because on is toggled on, to BEGIN playing
				//so the inner ctx.elaspsed of this player is 0 and was then incremented before Restart
				//resetting its elapse and causing it To have restarted at t=0 instead of t=dt
				//this breaks it for some reason...so by incrementing our elapsed before update
				//we're allowed to increment the affected elapsed time in update.

				//COOL FIX but very Hacky and wrong implementation...
				//should workif individual FXs respect their parents elapsed better
				base.upd(dt_f); //increment its OWN ctx.elapsed

				//update with dt_f as normal
				int n = fxArray.Length;

				for(int i=0; i<n; ++i)
				{
					// Children see this proxy's on state before each update.
					fxArray[i].on = on; //HACK
					// Finished children are skipped so they are not updated again.
					if(fxArray[i].Done) //prevent weird restarts useful for particlefx's right now
						continue;
					fxArray[i].upd(dt_f);
				}
			}
		}

		public override void restart()
		{
			base.restart();

			int n = fxArray.Length;
			for(int i=0; i<n; ++i)
			{
				fxArray[i].restart();
			}
		}

		public override bool Done { get
			{
				
				if(doneOnLength)
					return base.Done;

				// An empty fxArray counts as done.
				bool final = true;
				int n = fxArray.Length;
				for(int i=0; i<n; ++i)
				{
					if(fxArray[i].Done == false)
					{
						final = false;
						break;
					}
				}

				return final;
			} }

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);
			int n = fxArray.Length;
			for(int i=0; i<n; ++i)
			{
				fxArray[i].SetElapsed(elapsed);
			}
		}

	}

	//wrapper for anybody whatever...
	public class SoundFX : GameFX
	{
		
	}

	public class RandomParticleMaterialFX : GameFX
	{
		public ParticleSystem particleSys;
		public Material[] materials;

		/// <summary>
		/// Reports done once the single material pick has happened, since that is its only work.
		/// </summary>
		public override bool Done { get { return happened; } }

		bool happened = false;

		public override void restart()
		{
			happened = false;
		}
		public override void upd(float dt_f)
		{
			// Picks once per restart.
			if(happened)
				return;
			happened = true;

			//presum the particle system renderer...
			ParticleSystemRenderer pr = particleSys.GetComponent<ParticleSystemRenderer>();
			if(pr != null)
				pr.material = materials[context.nongame_random.Select(materials.Length)];
		}
	}


	public class RandomZRotFX : GameFX
	{
		public override void restart()
		{
			Vector3 e = new Vector3(0, 0, context.nongame_random.RangeFloat(0,360));

			transform.localRotation = Quaternion.Euler(e);
		}
	}

	public class RandomRotFX : GameFX
	{
		public override void restart()
		{
			Vector3 e = new Vector3(context.nongame_random.RangeFloat(0,360),
							context.nongame_random.RangeFloat(0,360),context.nongame_random.RangeFloat(0,360));

			transform.localRotation = Quaternion.Euler(e);
		}
	}


	//kind of a hack...don't salt it around too much
	public class RandomTextureFX : GameFX
	{
		public Renderer r;
		public Texture2D[] textures;
		public string texId = "_MainTex";

		MaterialPropertyBlock mpb = null;

		public override void restart()
		{
			if(mpb == null)
				mpb = new MaterialPropertyBlock();

			// Reads the current block first so other overrides on the renderer are kept.
			r.GetPropertyBlock(mpb);
			mpb.SetTexture(texId, textures[context.nongame_random.Select(textures.Length)]);
			r.SetPropertyBlock(mpb);
		}
	}

	[Serializable] public class SwordTrailOffsetting
	{
		public GameAgentMovement gameAgentMovement;
		public SwordTrailOffset[] trailOffsets;
	}


	[Serializable] public class SwordTrailOffset
	{
		public Vector3 offset_a;
		public Vector3 offset_b;
	}

	public class TempSkinMaterialFX : GameFX
	{
		public Renderer Renderer;
		public Material TempMaterial;

		private bool _changed;
		private Material _defaultMaterial; //should be on the agent not the fx...for different colored upadters

		public void Awake()
		{
			// Captures the renderer's own material so restart can put it back.
			_defaultMaterial = Renderer.material;
		}

		public override void restart()
		{
			Renderer.material = _defaultMaterial;
			_changed = false;
		}

		public override void upd(float dt_f)
		{
			if(on && !_changed)
			{
				Renderer.material = TempMaterial;
				_changed = true;
			}

			// Turning off restores the default material.
			if(_changed && !on)
				restart();
		}

	}
}
