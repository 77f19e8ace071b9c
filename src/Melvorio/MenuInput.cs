/*
 * Turns polled controller frames into discrete menu input events, with key-repeat for held
 * directions, and also answers raw mouse and button queries. MenuInput.Update polls either one
 * assigned controller or every controller. It emits an event when a menu button is active or when
 * the direction repeat timer fires; the event wraps the same sliced buffer so handlers can peek at
 * or consume a button or direction. Events are pooled: callers return them through RecycleEvent,
 * and GetFreeEvent resets a pooled one in place. Direction repeat state persists across Update
 * calls and is copied into each event as TickLevel.
 */
using System.Collections.Generic;
using UnityEngine;
using static Melvorio.BufferHelp;

namespace Melvorio
{
	/// <summary>
	/// One input event handed to menu handlers; at most one consume call succeeds, after which
	/// every peek and consume returns false until Reset.
	/// </summary>
	public class MenuInputEvent
	{
		private bool mIsConsumed;
		private SlicedBuffer mBfr;
		private bool mTicked;
		private int mTickLevel;
		/// <summary>
		/// When set, every button peek succeeds and every direction peek fails, whatever the buffer
		/// holds.
		/// </summary>
		private bool mIsAny;
		public GameController Controller { get; private set; }

		public MenuInputEvent( SlicedBuffer bfr, GameController ctrl, bool ticked, int ticklevel )
		{
			Reset( bfr, ctrl, ticked, ticklevel );
		}
		/// <summary>
		/// Builds an event that reports every button as present; buffer and controller stay unset,
		/// so only button peeks, button consumes and TickLevel are meaningful on it.
		/// </summary>
		public MenuInputEvent( bool any )
		{
			mIsAny = true;
		}
		/// <summary>
		/// Reinitialises a pooled event in place and clears its consumed flag; mIsAny is left as it
		/// was.
		/// </summary>
		public void Reset( SlicedBuffer bfr, GameController ctrl, bool ticked, int ticklevel )
		{
			mBfr = bfr;
			mIsConsumed = false;
			mTicked = ticked;
			mTickLevel = ticklevel;
			Controller = ctrl;
		}

		/// <summary>
		/// A direction counts when newly pressed, or when held and this event came from a repeat
		/// tick, so held directions fire only at the repeat rate.
		/// </summary>
		private static bool DownOrTick( GameInputState.btnState state, bool tick )
		{
			return state == GameInputState.btnState.DOWN || ( state == GameInputState.btnState.HOLD && tick );
		}

		/// <summary>
		/// Face and option buttons are judged by the Controllers helpers over the whole buffer,
		/// while the four directions read the first frame with the tick rule; values outside the
		/// switch give false.
		/// </summary>
		private bool HasButton( MenuAction.ActionButton btn )
		{
			switch ( btn )
			{
			case MenuAction.ActionButton.Yes: return Controllers.MenuYes( mBfr );
			case MenuAction.ActionButton.No: return Controllers.MenuNo( mBfr );
			case MenuAction.ActionButton.Opt0: return Controllers.MenuOpt0( mBfr );
			case MenuAction.ActionButton.Opt1: return Controllers.MenuOpt1( mBfr );
			case MenuAction.ActionButton.Opt2: return Controllers.MenuOpt2( mBfr );
			case MenuAction.ActionButton.Opt3: return Controllers.MenuOpt3( mBfr );
			case MenuAction.ActionButton.Start: return Controllers.MenuStart( mBfr );
			case MenuAction.ActionButton.Up: return DownOrTick( mBfr[ 0 ].state.menuUp, mTicked );
			case MenuAction.ActionButton.Left: return DownOrTick( mBfr[ 0 ].state.menuLeft, mTicked );
			case MenuAction.ActionButton.Down: return DownOrTick( mBfr[ 0 ].state.menuDown, mTicked );
			case MenuAction.ActionButton.Right: return DownOrTick( mBfr[ 0 ].state.menuRight, mTicked );
			case MenuAction.ActionButton.Any: return Controllers.MenuAny( mBfr );
			}
			return false;
		}

		/// <summary>
		/// Checks without marking the event used, so several handlers can test the same event
		/// before one of them consumes it.
		/// </summary>
		public bool PeekButton( MenuAction.ActionButton btn )
		{
			if ( mIsConsumed )
				return false;
			if ( mIsAny )
				return true;
			return HasButton( btn );
		}
		/// <summary>
		/// Reports the first frame's stick direction only when its squared length exceeds 0.1, a
		/// length of about 0.32; otherwise the out value is zero.
		/// </summary>
		public bool PeekDirection( out Vector2 dir )
		{
			if ( mIsConsumed || mIsAny )
			{
				dir = Vector2.zero;
				return false;
			}
			dir = mBfr[ 0 ].state.ControlDir;
			return dir.sqrMagnitude > 0.1f;
		}
		/// <summary>
		/// Marks the event consumed only when the button is present, so a failed attempt leaves the
		/// event for later handlers.
		/// </summary>
		public bool ConsumeButton( MenuAction.ActionButton btn )
		{
			if ( PeekButton( btn ) )
			{
				mIsConsumed = true;
				return true;
			}
			return false;
		}
		public bool ConsumeDirection( out Vector2 dir )
		{
			if ( PeekDirection( out dir ) )
			{
				mIsConsumed = true;
				return true;
			}
			return false;
		}

		public int TickLevel { get { return mTickLevel; } }
	}

	/// <summary>
	/// Owns the polled GameInput, the direction repeat state and the event pool; Update is meant to
	/// run once per frame with that frame's delta time.
	/// </summary>
	public class MenuInput
	{
		/// <summary>
		/// Keeps the most recent non-null controller, so a frame with no controller does not clear
		/// it.
		/// </summary>
		public GameController LastController { get; private set; }
	
		private GameInput menuInput = new GameInput();
		/// <summary>
		/// When null, Update polls every controller; when set, only this one.
		/// </summary>
		private GameController singleCtrl = null;
		private Stack< MenuInputEvent > eventPool = new Stack<MenuInputEvent>();

		public MenuInput() {}
		public MenuInput( GameController specific ) { singleCtrl = specific; }

		/// <summary>
		/// Switches polling to the given controller, or to every controller when null; the repeat
		/// timer and level are kept.
		/// </summary>
		public void Reassign( GameController specific )
		{
			singleCtrl = specific;
		}

		private float sameTimer = 0f;
		private Vector2 prevDir = Vector2.zero;

		/// <summary>
		/// Scans at most the first buffer frame and returns its direction if it is past the 0.1
		/// squared-length dead zone, else zero.
		/// </summary>
		private Vector2 GetFirstDir( SlicedBuffer bfr )
		{
			for ( int i = 0, count = Mathf.Min( 1, bfr.Length ); i < count; ++i )
			{
				var curDir = bfr[ i ].state.ControlDir;
				if ( curDir.sqrMagnitude > 0.1f )
					return curDir;
			}
			return Vector2.zero;
		}

		/// <summary>
		/// Repeat delay in seconds: 0.3 before the first repeat, 0.1 before the second, then 0.05
		/// for every later one.
		/// </summary>
		private static float WaitTimeForTickLevel( int level )
		{
			return ( level == 0 ) ? 0.3f : ( ( level == 1 ) ? 0.1f : 0.05f );
		}
		private int tickLevel = 0;
		/// <summary>
		/// A new snapped direction fires at once and resets the level; the same direction fires
		/// once its timer exceeds the delay for the current level, then raises the level. Holding
		/// right from time 0 fires at 0, then near 0.3, 0.4, 0.45, 0.5 and so on. No direction
		/// resets everything and stores zero, so the next push fires immediately.
		/// </summary>
		private bool GetDirectionTick( out Vector2 dir, SlicedBuffer bfr, float dt )
		{
			dir = GetFirstDir( bfr );
			if ( dir.sqrMagnitude > 0.1f )
			{
				dir = SnapDir( dir );
				Vector2 prev = prevDir;
				// Compared approximately because snapped vectors come from Cos and Sin, and the
				// cosine of a quarter turn is a tiny nonzero value rather than exactly 0.
				if ( Mathf.Approximately( prev.x, dir.x ) &&
					Mathf.Approximately( prev.y, dir.y ) )
				{
					sameTimer += dt;
					if ( sameTimer > WaitTimeForTickLevel( tickLevel ) )
					{
						++tickLevel;
						sameTimer = 0.0f;
						return true;
					}
					else
						return false;
				}
				else
				{
					sameTimer = 0.0f;
					tickLevel = 0;
					prevDir = dir;
					return true;
				}
			}
			else
			{
				sameTimer = 0f;
				tickLevel = 0;
				prevDir = dir;
				return false;
			}
		}

		/// <summary>
		/// Rounds the angle to the nearest quarter turn, giving one of four unit vectors; (0.9,
		/// 0.5) lies at about 29 degrees, rounds to 0 and becomes (1, 0).
		/// </summary>
		private static Vector2 SnapDir( Vector2 dir )
		{
			float angle = Mathf.Atan2( dir.y, dir.x );
			const float SNAP_ANGLE = Mathf.PI * 0.5f;
			angle = Mathf.Round( angle / SNAP_ANGLE ) * SNAP_ANGLE;
			return new Vector2( Mathf.Cos( angle ), Mathf.Sin( angle ) );
		}

		/// <summary>
		/// Stamps the event with the current tick level, so handlers can scroll faster as the
		/// repeat accelerates.
		/// </summary>
		MenuInputEvent GetFreeEvent( SlicedBuffer bfr, GameController ctrl, bool ticked )
		{
			if ( eventPool.Count > 0 )
			{
				var ev = eventPool.Pop();
				ev.Reset( bfr, ctrl, ticked, tickLevel );
				return ev;
			}
			else
			{
				return new MenuInputEvent( bfr, ctrl, ticked, tickLevel );
			}
		}
		/// <summary>
		/// Polls, records the controller, then emits at most one event. Button activity wins over
		/// direction, and such events are marked not ticked, so held directions in them count only
		/// when newly pressed. Returns false with a null event when nothing fires; an empty buffer
		/// also resets the repeat timer and level.
		/// </summary>
		public bool Update( out MenuInputEvent ev, float dt )
		{
			GameController controller;
			if ( singleCtrl != null )
			{
				Controllers.PollMenuWith( ref menuInput, singleCtrl );
				controller = singleCtrl;
			}
			else
				controller = Controllers.PollMenuWithEverythingGetController( ref menuInput );

			if ( controller != null )
				LastController = controller;

			var bfr = menuInput.GetBuffer();
			if ( bfr.Length > 0 )
			{
				if ( Controllers.MenuAny( bfr ) )
				{
					ev = GetFreeEvent( bfr, controller, false );
					return true;
				}
				Vector2 dir;
				if ( GetDirectionTick( out dir, bfr, dt ) )
				{
					ev = GetFreeEvent( bfr, controller, true );
					return true;
				}
			}
			else
			{
				sameTimer = 0;
				tickLevel = 0;
			}

			ev = null;
			return false;
		}

		/// <summary>
		/// The next Update may reset this event and hand it out again, so callers must not keep
		/// using it after returning it.
		/// </summary>
		public void RecycleEvent( MenuInputEvent ev )
		{
			eventPool.Push( ev );
		}

		public void ClearFrames()
		{
			menuInput.ClearFrames();
		}

		Vector2 lastMousePos = Vector2.zero;
		bool lastMousePressed = false;
		/// <summary>
		/// True only when the pointer has moved more than about 0.03 pixels (squared 0.001) since
		/// the last reported position; the z component of Input.mousePosition is dropped.
		/// </summary>
		public bool UpdateMousePos( out Vector2 P )
		{
			P = Input.mousePosition;
			if ( (P - lastMousePos).sqrMagnitude > 0.001f )
			{
				lastMousePos = P;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Edge detector for the left mouse button: true only on the first call that sees it held,
		/// and true again only after some call has seen it released.
		/// </summary>
		public bool PollMouseClick( out Vector2 P )
		{
			P = Input.mousePosition;
			if ( Input.GetMouseButton( 0 ) )
			{
				if ( !lastMousePressed )
				{
					lastMousePressed = true;
					return true;
				}
			}
			else
			{
				lastMousePressed = false;
			}
			return false;
		}

		/// <summary>
		/// Counts both a fresh press and a continued hold as down.
		/// </summary>
		private static bool Down( GameInputState.btnState state )
		{
			return state == GameInputState.btnState.HOLD || state == GameInputState.btnState.DOWN;
		}
		private static bool Press( GameInputState.btnState state )
		{
			return state == GameInputState.btnState.DOWN;
		}

		/// <summary>
		/// Reads the first buffered frame directly, without the repeat logic; Any and an empty
		/// buffer give false.
		/// </summary>
		public bool IsButtonDown( MenuAction.ActionButton btn )
		{
			var bfr = menuInput.GetBuffer();
			if ( bfr.Length > 0 )
			{
				var s = bfr[ 0 ].state;
				switch ( btn )
				{
				case MenuAction.ActionButton.Yes: return Down( s.menuYes );
				case MenuAction.ActionButton.No: return Down( s.menuNo );
				case MenuAction.ActionButton.Opt0: return Down( s.menuOpt0 );
				case MenuAction.ActionButton.Opt1: return Down( s.menuOpt1 );
				case MenuAction.ActionButton.Opt2: return Down( s.menuOpt2 );
				case MenuAction.ActionButton.Opt3: return Down( s.menuOpt3 );
				case MenuAction.ActionButton.Start: return Down( s.menuStart );
				case MenuAction.ActionButton.Up: return Down( s.menuUp );
				case MenuAction.ActionButton.Right: return Down( s.menuRight );
				case MenuAction.ActionButton.Down: return Down( s.menuDown );
				case MenuAction.ActionButton.Left: return Down( s.menuLeft );
				}
			}
			return false;
		}
		/// <summary>
		/// Like IsButtonDown, but true only when the frame state shows the button just went down.
		/// </summary>
		public bool IsButtonPress( MenuAction.ActionButton btn )
		{
			var bfr = menuInput.GetBuffer();
			if ( bfr.Length > 0 )
			{
				var s = bfr[ 0 ].state;
				switch ( btn )
				{
				case MenuAction.ActionButton.Yes: return Press( s.menuYes );
				case MenuAction.ActionButton.No: return Press( s.menuNo );
				case MenuAction.ActionButton.Opt0: return Press( s.menuOpt0 );
				case MenuAction.ActionButton.Opt1: return Press( s.menuOpt1 );
				case MenuAction.ActionButton.Opt2: return Press( s.menuOpt2 );
				case MenuAction.ActionButton.Opt3: return Press( s.menuOpt3 );
				case MenuAction.ActionButton.Start: return Press( s.menuStart );
				case MenuAction.ActionButton.Up: return Press( s.menuUp );
				case MenuAction.ActionButton.Right: return Press( s.menuRight );
				case MenuAction.ActionButton.Down: return Press( s.menuDown );
				case MenuAction.ActionButton.Left: return Press( s.menuLeft );
				}
			}
			return false;
		}

		/// <summary>
		/// Raw, unsnapped direction of the first buffered frame, or zero when the buffer is empty.
		/// </summary>
		public Vector2 MoveDir
		{
			get
			{
				var bfr = menuInput.GetBuffer();
				if ( bfr.Length > 0 )
				{
					var pad = bfr[ 0 ].state;
					return pad.ControlDir;
				}
				return Vector2.zero;
			}
		}
	}
}
