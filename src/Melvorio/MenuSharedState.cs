/*
 * Cross-screen store that menu screens use to remember choices and positions during navigation. It
 * keeps integers, arbitrary objects, list indices and scroll positions keyed by string, plus
 * player setups, stage, mode detail, character select mode and references to game runners. Lookups
 * of missing keys return a default rather than throwing. Only StoreDataInt raises the DataChanged
 * flag, which stays set until ClearDataChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class SystemCancelException : Exception
	{
		public SystemCancelException( string msg ) : base( msg ) {}
	}

	public class MenuSharedState : MonoBehaviour
	{
		public GameObject menuBG;

		private Dictionary<string, int> rememberDataInt = new Dictionary<string, int>();

		/// <summary>
		/// Set by StoreDataInt even when the stored value is unchanged.
		/// </summary>
		private bool dataChanged = false;
		public bool DataChanged { get { return dataChanged; } }

		public bool readyToSetSetups = false;

		public bool setFocusStage = true;

		public bool unlockAll = false;

		public void ClearDataChanged()
		{
			dataChanged = false;
		}
		
		public CharacterMetaData MovesMenuChosenCharacter {
			get;
			set;
		}

		public void StoreDataInt( string id, int data )
		{
			dataChanged = true;
			rememberDataInt[ id ] = data;
		}
		public int GetDataInt( string id, int defaultValue )
		{
			int data;
			if ( rememberDataInt.TryGetValue( id, out data ) )
				return data;
			return defaultValue;
		}

		// store random stuff in here
		Dictionary<string, object> generalData = new Dictionary<string, object>();
		/// <summary>
		/// Overwrites any object already stored under the same id.
		/// </summary>
		public void StoreData( string id, object data )
		{
			generalData[ id ] = data;
		}
		/// <summary>
		/// Returns null for a missing key, since TryGetValue leaves the out value null.
		/// </summary>
		public object GetData( string id )
		{
			object obj;
			generalData.TryGetValue( id, out obj );
			return obj;
		}
		/// <summary>
		/// Null both when the key is missing and when the stored object is not a T.
		/// </summary>
		public T GetData<T>( string id ) where T : class
		{
			return GetData( id ) as T;
		}
		/// <summary>
		/// Removing a missing key does nothing.
		/// </summary>
		public void ClearData( string id )
		{
			generalData.Remove( id );
		}
		
		// unique screen states marked by string ids with int index
		Dictionary<string, int> rememberIndex = new Dictionary<string, int>();
		public void StoreMenuPosition( string id, int index )
		{
			rememberIndex[ id ] = index;
		}
		/// <summary>
		/// Missing ids give index 0.
		/// </summary>
		public int RetrieveMenuPosition( string id )
		{
			int index;
			if ( rememberIndex.TryGetValue( id, out index ) )
				return index;
			return 0;
		}
		public int RetrieveMenuPosition( string id, int defaultIndex )
		{
			int index;
			if ( rememberIndex.TryGetValue( id, out index ) )
				return index;
			return defaultIndex;
		}
		
		Dictionary<string, Vector3> rememberScroll = new Dictionary<string, Vector3>();
		public void StoreScrollPos( string id, Vector3 pos )
		{
			rememberScroll[ id ] = pos;
		}
		/// <summary>
		/// Missing ids give Vector3.zero.
		/// </summary>
		public Vector3 RetrieveScrollPos( string id )
		{
			Vector3 pos;
			if ( rememberScroll.TryGetValue( id, out pos ) )
				return pos;
			return Vector3.zero;
		}
		public Vector3 RetrieveScrollPos( string id, Vector3 defaultPos )
		{
			Vector3 pos;
			if ( rememberScroll.TryGetValue( id, out pos ) )
				return pos;
			return defaultPos;
		}

		/// <summary>
		/// Starts as four empty slots; StorePlayerSetup replaces the array reference, so later
		/// edits the caller makes to that array show up here.
		/// </summary>
		public SetUpGame.PlayerSetup[] rememberPlayerSetup = new SetUpGame.PlayerSetup[ 4 ];
		public void StorePlayerSetup( SetUpGame.PlayerSetup[] players )
		{
			rememberPlayerSetup = players;
		}
		public SetUpGame.PlayerSetup[] RetrievePlayerSetup()
		{
			return rememberPlayerSetup;
		}
		
		/// <summary>
		/// Placeholder with null fields and index -1 until a stage is stored.
		/// </summary>
		private StageSelection.Stage rememberStage = new StageSelection.Stage( null, null, -1 );
		public void StoreStageSelection( StageSelection.Stage stage )
		{
			rememberStage = stage;
		}
		public StageSelection.Stage RetrieveStageSelection()
		{
			return rememberStage;
		}
		
		public int rememberDetail = 0;
		public void StoreModeDetail( int detail )
		{
			rememberDetail = detail;
		}
		public int RetrieveModeDetail()
		{
			return rememberDetail;
		}

		public GameRunner runner;

		public GameResultsRunner resultsrunner;

		public GameStartScript gameStartScript;
		private GameStartScript rememberGameStart = null;
		/// <summary>
		/// Sets both the public field and the private cache.
		/// </summary>
		public void StoreGameStartScript( GameStartScript gameStart )
		{
			rememberGameStart = gameStartScript = gameStart;
		}
		/// <summary>
		/// Falls back to the first GameStartScript found among loaded objects when none was stored,
		/// and caches it.
		/// </summary>
		public GameStartScript retrieveGameStartScript()
		{
			if ( rememberGameStart == null )
				rememberGameStart = GameObject.FindObjectOfType<GameStartScript>();
			return rememberGameStart;
		}

		[NonSerialized]
		public bool inOnlineQuickPlay = false;

		public bool isIngame;

		public ScreenLoader.LoadingState state;

		[HideInInspector]
		public OnlineMenuOption LastSelectedOnlineMenuOption = OnlineMenuOption.Lobby;
		/// <summary>
		/// QuickMatch and QuickplayLobby are aliases with the same value as Quickplay, so they
		/// compare equal to it.
		/// </summary>
		public enum OnlineMenuOption { Competitive, Quickplay, Lobby, QuickMatch = Quickplay, QuickplayLobby = Quickplay }

		private CharacterSelectScreen.Mode rememberCharSelMode;
		public void StoreCharacterSelectMode( CharacterSelectScreen.Mode mode )
		{
			rememberCharSelMode = mode;
		}
		public CharacterSelectScreen.Mode retrieveCharacterSelectMode()
		{
			return rememberCharSelMode;
		}
	}
}
