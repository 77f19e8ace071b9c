/*
 * Menu screen component that forwards open, close, input and update calls to its registered
 * MenuUpdatable children and runs its own transition state machine. A screen moves from Opening to
 * Present when its in-transition frame count is reached, and from Closing to Closed when the out
 * count is reached. MenuVisUpdate advances these timers in 60-per-second frames using unscaled
 * time. Input and state updates reach the children only while Present, or during the last
 * allowInputTransitionInEndFrames of opening, and standard actions get the first chance at each
 * input event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class MenuScreen : MonoBehaviour
	{
		/// <summary>
		/// An updatable already in the list is ignored, so it is never called twice per pass.
		/// </summary>
		public void AddUpdatable( MenuUpdatable upd )
		{
			if ( !update.Contains( upd ) )
				update.Add( upd );
		}
		public void RemoveUpdatable( MenuUpdatable upd )
		{
			update.Remove( upd );
		}

		[HideInInspector]
		public Canvas MainCanvas;

		[HideInInspector]
		public bool ConsumingInputs = true;
		
		[Serializable]
		public struct StandardMenuAction
		{
			public enum MenuButton
			{
				Yes, No, Opt0, Opt1, Opt2, Opt3, Start, Any
			};
			public MenuButton btn;
			/// <summary>
			/// Inform entries are skipped by input handling.
			/// </summary>
			public enum MenuAction { Inform, SwitchScreen, PopupScreen, ClosePopup, MenuAction };
			public MenuAction act;
			public bool hide;
			[Localization]
			public string loc_name;
			// action-dependent
			public string screen;
			public global::Melvorio.MenuAction action;
		}
		public StandardMenuAction[] standardActions;

		private bool UsesStandardTransition { get { return transitionAnim != null; } }

		/// <summary>
		/// Number of frames at the end of the in-transition during which input is already accepted.
		/// </summary>
		public float allowInputTransitionInEndFrames;

		public Animation transitionAnim;
		public string transitionInAnim;
		public float transitionInFrames;
		public string transitionOutAnim;
		public float transitionOutFrames;
		/// <summary>
		/// Frame counts that replace the configured ones while the menu system's slime transitions
		/// run.
		/// </summary>
		private int defaultSlimeTransitionInSwitchFrames = 15;
		private int defaultSlimeTransitionOutSwitchFrames = 15;

		public GameObject specialTransitionPrefab;
		public bool specialTransition;
		
		public bool ignoreHistory;

		public List<MenuUpdatable> update = new List<MenuUpdatable>();
		
		[HideInInspector]
		public bool UsesSlimeOutTransition;

		/// <summary>
		/// Requires a Canvas among the children; it stays hidden until StartAnimation enables it.
		/// </summary>
		void Awake()
		{
			MainCanvas = GetComponentInChildren<Canvas>();
			MainCanvas.enabled = false;
		}

		private MenuSystem menuSystem;
		private bool playedStartAnimation = false;

		private GameAnimator ganim;
		private AnimConfig cfg;

		/// <summary>
		/// Builds the animator only when a transition Animation is assigned; ClampForever holds the
		/// last frame instead of looping once the clip ends.
		/// </summary>
		private void EnsureAnim()
		{
			if ( transitionAnim != null )
			{
				cfg = AnimConfig.Default;
				cfg.wrap = WrapMode.ClampForever;
				ganim = new GameAnimator();
				ganim.anim = transitionAnim;
				ganim.tween = false;
			}
		}

		/// <summary>
		/// Each updatable's exception is logged against that updatable and swallowed, so one
		/// failing child does not stop the rest from opening.
		/// </summary>
		public void MenuOpen( MenuSystem sys, MenuSharedState sharedState )
		{
			menuSystem = sys;
			for ( int i = 0; i < update.Count; ++i )
			{
				try
				{
					update[ i ].MenuOpen( sys, sharedState );
				}
				catch ( Exception exc )
				{
					Debug.LogException( exc, update[ i ] );
				}
			}
		}
		
		private float animTimer;
		
		public enum State { Opening, Present, Closing, Closed }
		private State state = State.Opening;
		public State CurrentState { get { return state; } }

		/// <summary>
		/// Example: with transitionInFrames 30 and allowInputTransitionInEndFrames 10, input is
		/// accepted once animTimer reaches 20.
		/// </summary>
		private bool IsInUpdateState { get { return state == State.Present || ( state == State.Opening && ( animTimer >= transitionInFrames - allowInputTransitionInEndFrames ) ); } }

		/// <summary>
		/// If the system is already playing a slime-out transition, the screen takes the fixed in
		/// frame count and starts the slime-in instead of its own clip. Otherwise it restarts its
		/// timer and samples the in clip at time zero so the first visible frame is posed.
		/// </summary>
		public void StartAnimation()
		{
			EnsureAnim();
			state = State.Opening;
			MainCanvas.enabled = true;
			if ( MenuSystem.CurrentSystem.PlayingSlimeOutTransition )
			{
				this.transitionInFrames = defaultSlimeTransitionInSwitchFrames;
				MenuSystem.CurrentSystem.PlaySlimeInTransition();
			}
			else
			{
				animTimer = 0.0f;
				if ( ganim != null )
				{
					ganim.SetAnim( transitionInAnim, cfg, true );
					ganim.Upd( 0f );
					ganim.Sample();
				}
			}
			playedStartAnimation = true;
		}
		/// <summary>
		/// A forced close skips the out transition and goes straight to Closed. Otherwise the
		/// screen enters Closing and either spawns the special prefab under its parent or plays its
		/// out clip with the in clip's weight zeroed, starting a slime-out only if none is running.
		/// Every path calls MenuClose on each updatable.
		/// </summary>
		public void MenuClose( bool forceClose )
		{
			if ( forceClose )
			{
				for ( int i = 0; i < update.Count; ++i )
					update[ i ].MenuClose();
				state = State.Closed;
			}
			else
			{
				state = State.Closing;
				if ( specialTransition )
				{
					GameObject.Instantiate( specialTransitionPrefab, this.transform.parent ).SetActive( true );
					for ( int i = 0; i < update.Count; ++i )
						update[ i ].MenuClose();
				}
				else
				{
					animTimer = 0.0f;
					if ( ganim != null )
					{
						ganim.SetWeight( transitionInAnim, 0f, false );
						ganim.SetAnim( transitionOutAnim, cfg, true );
						ganim.Upd( 0f );
						ganim.Sample();
					}
					if ( UsesSlimeOutTransition && !MenuSystem.CurrentSystem.PlayingSlimeOutTransition )
					{
						this.transitionOutFrames = defaultSlimeTransitionOutSwitchFrames;
						MenuSystem.CurrentSystem.PlaySlimeOutTransition();
					}
					for ( int i = 0; i < update.Count; ++i )
						update[ i ].MenuClose();
				}
			}
		}

		/// <summary>
		/// Maps the serialized button enum to the input enum; an unmatched value gives Yes.
		/// </summary>
		private static MenuAction.ActionButton ButtonInterpret( StandardMenuAction.MenuButton btn )
		{
			switch ( btn )
			{
			case StandardMenuAction.MenuButton.Yes: return MenuAction.ActionButton.Yes;
			case StandardMenuAction.MenuButton.No: return MenuAction.ActionButton.No;
			case StandardMenuAction.MenuButton.Opt0: return MenuAction.ActionButton.Opt0;
			case StandardMenuAction.MenuButton.Opt1: return MenuAction.ActionButton.Opt1;
			case StandardMenuAction.MenuButton.Opt2: return MenuAction.ActionButton.Opt2;
			case StandardMenuAction.MenuButton.Opt3: return MenuAction.ActionButton.Opt3;
			case StandardMenuAction.MenuButton.Start: return MenuAction.ActionButton.Start;
			case StandardMenuAction.MenuButton.Any: return MenuAction.ActionButton.Any;
			}
			return MenuAction.ActionButton.Yes;
		}
		/// <summary>
		/// Walks standard actions in array order; the first one whose button the event yields
		/// consumes the event and performs its action, so earlier entries win a shared button.
		/// </summary>
		private bool ConsumeStandardActions( MenuSystem.UpdContext upd, MenuInputEvent ev )
		{
			for ( int i = 0; i < standardActions.Length; ++i )
			{
				var elem = standardActions[ i ];
				if ( elem.act == StandardMenuAction.MenuAction.Inform )
					continue;
				if ( ev.ConsumeButton( ButtonInterpret( elem.btn ) ) )
				{
					switch ( elem.act )
					{
					case StandardMenuAction.MenuAction.SwitchScreen:
						upd.sys.RequestSwitchScreen( elem.screen, null, true, false );
						break;
					case StandardMenuAction.MenuAction.PopupScreen:
						upd.sys.RequestPopupScreen( elem.screen, null );
						break;
					case StandardMenuAction.MenuAction.ClosePopup:
						upd.sys.RequestClosePopup();
						break;
					case StandardMenuAction.MenuAction.MenuAction:
						elem.action.Happen( upd );
						break;
					}
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Order matters: standard actions go before updatables, and the first updatable that
		/// returns true stops the rest from seeing the event.
		/// </summary>
		public bool ConsumeInput( MenuSystem.UpdContext upd, MenuInputEvent ev )
		{
			if ( ConsumingInputs && IsInUpdateState )
			{
				if ( ConsumeStandardActions( upd, ev ) )
					return true;
				
				for ( int i = 0; i < update.Count; ++i )
				{
					if ( update[ i ].ConsumeInput( upd, ev ) )
						return true;
				}
			}
			return false;
		}
		public bool ConsumeMouseMove( MenuSystem.UpdContext upd, Vector2 P, Camera cam )
		{
			if ( ConsumingInputs && IsInUpdateState )
			{
				for ( int i = 0; i < update.Count; ++i )
				{
					if ( update[ i ].ConsumeMouseMove( upd, P, cam ) )
						return true;
				}
			}
			return false;
		}
		public bool ConsumeMouseClick( MenuSystem.UpdContext upd, Vector2 P, Camera cam )
		{
			if ( ConsumingInputs && IsInUpdateState )
			{
				for ( int i = 0; i < update.Count; ++i )
				{
					if ( update[ i ].ConsumeMouseClick( upd, P, cam ) )
						return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Starts the in-transition only after the screen loader reports finished, and only once
		/// per instance, because playedStartAnimation is never cleared.
		/// </summary>
		public void MenuStateUpdate( MenuSystem.UpdContext upd )
		{
			if ( IsInUpdateState )
			{
				for ( int i = 0; i < update.Count; ++i )
					update[ i ].MenuStateUpdate( upd );
				if ( menuSystem.screenLoader.FinishedLoadingScreen )
					if ( !playedStartAnimation )
						StartAnimation();
			}
		}

		/// <summary>
		/// Frame units are unscaled delta times 60, so at 30 frames per second each call adds about
		/// 2 frames and a 30-frame transition takes about 15 calls. Updatables receive visual
		/// updates in every state.
		/// </summary>
		public void MenuVisUpdate( MenuSharedState sharedState )
		{
			switch ( state )
			{
			case State.Opening:
				{
					float dt = Time.unscaledDeltaTime * 60f;
					if ( ganim != null )
					{
						ganim.Upd( dt );
						ganim.Sample();
					}
					animTimer += dt;
					if ( animTimer >= transitionInFrames )
						state = State.Present;
					break;
				}
			case State.Closing:
				{
					float dt = Time.unscaledDeltaTime * 60f;
					if ( ganim != null )
					{
						ganim.Upd( dt );
						ganim.Sample();
					}
					animTimer += dt;
					if ( animTimer >= transitionOutFrames )
						state = State.Closed;
					break;
				}
			}

			for ( int i = 0; i < update.Count; ++i )
				update[ i ].MenuVisUpdate( sharedState );
		}
	}
}
