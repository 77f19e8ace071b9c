using UnityEngine;


namespace Melvorio {
/// <summary>
/// MenuSystem must sit on the same object; the menu field is still read directly and has to be
/// assigned.
/// </summary>
[RequireComponent( typeof( MenuSystem ) )]
public class TestMenu : MonoBehaviour {
	public MenuSystem menu;
	public string beginscreen;
	public bool startFromMainMenu;
	private string mainmenu = "mainmenu";
	/// <summary>
	/// Controllers are started and saved controls loaded before any screen is requested.
	/// </summary>
	private void Start() {
		StartControllers.StartAll();
		ControlSave.Instance.TryGetSavedControls("", out object control);

		//if we didn't have any comeFrom we want to start in the beginning screen
		if( menu.sharedState.state == default( ScreenLoader.LoadingState ) ) {
			if( startFromMainMenu )
				menu.RequestSwitchScreen( mainmenu );
			else
				menu.RequestSwitchScreen( beginscreen );
		}
	}
}
}
