/*
 * Loads menu screen assets from Resources on demand, driven by a holder count for each screen.
 * Callers look up a screen index by id, raise its holder count while they need it, and poll
 * TryLoadScreen until it hands back the asset. Update moves each screen through a small state
 * machine. It first loads whichever shared menu, character and stage preload data the menu system
 * lacks, then loads the screen and the menu background. A loaded screen whose holder count drops
 * to zero is released on a later frame.
 */
using Quatevik.Async;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melvorio
{
    /// <summary>
    /// Loads menu screens based on requests by the menu system
    /// </summary>
    public class LoadMenuScreens : MonoBehaviour
    {
        /// <summary>
        /// One inspector entry per screen. id is what GetScreenIndex matches, resPath is the
        /// Resources path of its MenuScreen asset, and ignoreMainMenuData skips the shared preload
        /// chain.
        /// </summary>
        [Serializable]
        public struct ScreenLoadable
        {
            public string id;
            public string resPath;
            public bool ignoreMainMenuData;
            public bool usesSlimeInTransition;
            public bool usesSlimeOutTransition;
        }

        /// <summary>
        /// The usual order runs Unloaded, LoadingPrefabs, LoadingCharacters, LoadingStages,
        /// LoadingAsset, Loaded, Unload and back to Unloaded. A screen enters later in that chain
        /// when preload data already exists or when it ignores main menu data.
        /// </summary>
        public enum LoadStatus
        {
            Unloaded,
            LoadingPrefabs,
            LoadingCharacters,
            LoadingStages,
            LoadingAsset,
            Loaded,
            Unload
        }

        /// <summary>
        /// Set by Update for every visited screen that is not in Unloaded. True while loaded or
        /// just finished, false while loading or releasing, so the last such screen visited in a
        /// frame decides its value.
        /// </summary>
        [HideInInspector] public bool FinishedLoadingScreen = false;

        public MenuSystem menuSystem;
        public ScreenLoadable[] screens;

        // Parallel arrays
        LoadStatus[] status;
        /// <summary>
        /// rr holds the pending screen request for each index. The four single requests below are
        /// not per screen: they hold the shared preload loads and the background load, whichever
        /// screen started them.
        /// </summary>
        ResourceRequest[] rr;
        ResourceRequest mainMenuLoad;
        ResourceRequest menuBackground;
        ResourceRequest charactersDataLoad;
        ResourceRequest stagesDataLoad;
        MenuScreen[] assets;
        /// <summary>
        /// Number of callers currently needing each screen. A positive count starts loading; zero
        /// lets a loaded screen be released.
        /// </summary>
        int[] holders;
        string[] ids;
        string[] paths;

        /// <summary>
        /// Builds all parallel arrays lazily from screens, one slot per entry, copying each id and
        /// resPath. It does nothing while status exists. After CleanAssets, the next public call or
        /// Start rebuilds the arrays with every screen Unloaded and every count at zero.
        /// </summary>
        void EnsureArrays()
        {
            if (status == null)
            {
                status = new LoadStatus[screens.Length];
                rr = new ResourceRequest[screens.Length];
                assets = new MenuScreen[screens.Length];
                holders = new int[screens.Length];
                ids = new string[screens.Length];
                paths = new string[screens.Length];

                // The shared requests are cleared as well, so a rebuild does not wait on a request
                // started before it.
                mainMenuLoad = null;
                menuBackground = null;
                charactersDataLoad = null;
                stagesDataLoad = null;

                for (int i = 0; i < screens.Length; i++)
                {
                    var screen = screens[i];

                    status[i] = LoadStatus.Unloaded;
                    rr[i] = null;
                    assets[i] = null;
                    holders[i] = 0;
                    ids[i] = screen.id;
                    paths[i] = screen.resPath;
                }
            }
        }

        /// <summary>
        /// Returns the first index whose id matches exactly, or -1 when none does. The holder and
        /// load methods ignore -1, so an unknown id does nothing there.
        /// </summary>
        public int GetScreenIndex(string id)
        {
            EnsureArrays();

            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Adds one user to the screen; Update begins loading once the count is above zero.
        /// Out-of-range indices are ignored.
        /// </summary>
        public void IncrementHolder(int index)
        {
            EnsureArrays();

            if (index >= 0 && index < holders.Length)
            {
                holders[index]++;
            }
        }

        public void DecrementHolder(int index)
        {
            EnsureArrays();

            if (index >= 0 && index < holders.Length)
            {
                // Clamped at zero, so an extra decrement cannot push the count negative. For
                // example, 0, then a decrement, then an increment gives 1, not 0.
                --holders[index];
                if (holders[index] < 0)
                {
                    holders[index] = 0;
                }
            }
        }

        /// <summary>
        /// Does not wait. It succeeds only after Update has moved the screen to Loaded, and returns
        /// the stored asset, which is null if the loaded object was not a MenuScreen.
        /// </summary>
        public bool TryLoadScreen(int index, out MenuScreen screenAsset)
        {
            EnsureArrays();
            
            if (index >= 0 && index < status.Length)
            {
                if (status[index] == LoadStatus.Loaded)
                {
                    screenAsset = assets[index];
                    return true;
                }
            }
            screenAsset = null;
            return false;
        }

        /// <summary>
        /// Drops every per-screen array, which makes Update return early until EnsureArrays runs
        /// again. Loaded assets are only dereferenced here, not unloaded, and the shared requests
        /// are kept.
        /// </summary>
        public void CleanAssets()
        {
            status = null;
            assets = null;
            rr = null;
            holders = null;
            ids = null;
            paths = null;
        }

        void Start()
        {
            EnsureArrays();
        }

        /// <summary>
        /// Moves each screen at most one step per frame. Loads are started with Resources.LoadAsync
        /// and polled through isDone on later frames rather than awaited.
        /// </summary>
        void Update()
        {
            if (status == null)
            {
                return;
            }

            for (int i = 0; i < status.Length; i++)
            {
                switch (status[i])
                {
                    case LoadStatus.Unloaded:
                        {
                            if (holders[i] > 0)
                            {
                                // Screens that ignore main menu data go straight to their own
                                // asset. The method then returns at once, so screens after this
                                // index wait until the next frame.
                                if (screens[i].ignoreMainMenuData)
                                {
                                    rr[i] = Resources.LoadAsync<MenuScreen>(paths[i]);
                                    status[i] = LoadStatus.LoadingAsset;
                                    return;
                                }
                                else
                                {
                                    // Only the first missing preload is requested here, and the
                                    // screen joins the chain at that step. For example, with
                                    // MenuPreload present but CharactersDataPreload missing, the
                                    // screen starts at LoadingCharacters and skips the prefab
                                    // load.
                                    if (menuSystem.MenuPreload == null)
                                    {
                                        mainMenuLoad = Resources.LoadAsync<MenuPreload>("MenuPreload");
                                        status[i] = LoadStatus.LoadingPrefabs;
                                    }
                                    else if (menuSystem.CharactersDataPreload == null)
                                    {
                                        charactersDataLoad = Resources.LoadAsync<CharactersDataPreload>("CharactersDataPreload");
                                        status[i] = LoadStatus.LoadingCharacters;
                                    }
                                    else if (menuSystem.StagesDataPreload == null)
                                    {
                                        stagesDataLoad = Resources.LoadAsync<StagesDataPreload>("StagesDataPreload");
                                        status[i] = LoadStatus.LoadingStages;
                                    }
                                    else
                                    {
                                        rr[i] = Resources.LoadAsync<MenuScreen>(paths[i]);
                                        status[i] = LoadStatus.LoadingAsset;

                                        // A new background request is started only on this path,
                                        // where all preloads were already present. Screens that
                                        // went through the preload chain reach LoadingAsset
                                        // without starting one.
                                        menuBackground = Resources.LoadAsync<MenuBackground>(menuSystem.GetMenuBackgroundAssetName());
                                    }
                                }
                            }
                        }
                        break;

                    case LoadStatus.LoadingPrefabs:
                        {
                            FinishedLoadingScreen = false;
                            // Each preload step stores the finished asset in the menu system and
                            // at once requests the next, so one screen drives the whole chain.
                            if (mainMenuLoad.isDone)
                            {
                                menuSystem.MenuPreload = mainMenuLoad.asset as MenuPreload;
                                charactersDataLoad = Resources.LoadAsync<CharactersDataPreload>("CharactersDataPreload");
                                status[i] = LoadStatus.LoadingCharacters;
                            }
                        }
                        break;

                    case LoadStatus.LoadingCharacters:
                        {
                            FinishedLoadingScreen = false;
                            if (charactersDataLoad.isDone)
                            {
                                menuSystem.CharactersDataPreload = charactersDataLoad.asset as CharactersDataPreload;
                                stagesDataLoad = Resources.LoadAsync<StagesDataPreload>("StagesDataPreload");
                                status[i] = LoadStatus.LoadingStages;
                            }
                        }
                        break;

                    case LoadStatus.LoadingStages:
                        {
                            FinishedLoadingScreen = false;
                            if (stagesDataLoad.isDone)
                            {
                                menuSystem.StagesDataPreload = stagesDataLoad.asset as StagesDataPreload;
                                rr[i] = Resources.LoadAsync<MenuScreen>(paths[i]);
                                status[i] = LoadStatus.LoadingAsset;
                            }
                        }
                        break;

                    case LoadStatus.LoadingAsset:
                        {
                            FinishedLoadingScreen = false;
                            var req = rr[i];
                            // Also waits for the background, but only when a background request
                            // exists. The screen asset and the background are then applied in the
                            // same frame.
                            if (req.isDone && (menuBackground == null || menuBackground.isDone))
                            {
                                assets[i] = req.asset as MenuScreen;
                                status[i] = LoadStatus.Loaded;

                                // The background object is created once; screens that finish later
                                // leave an existing menu background in place.
                                if (menuBackground != null && menuSystem.MenuBackground == null)
                                {
                                    menuSystem.CreateMenuBackground(menuBackground.asset as MenuBackground);
                                }

                                menuSystem.ToggleLoadingCanvas(false);
                                FinishedLoadingScreen = true;
                            }
                        }
                        break;

                    case LoadStatus.Loaded:
                        {
                            FinishedLoadingScreen = true;
                            // Release is left to the Unload state on a later frame rather than
                            // done here.
                            if (holders[i] == 0)
                            {
                                status[i] = LoadStatus.Unload;
                            }
                        }
                        break;

                    case LoadStatus.Unload:
                        {
                            FinishedLoadingScreen = false;

                            // Releases the screen's asset and unloads unused assets; a screen needed
                            // again later goes back through the full Unloaded path.
                            assets[i] = null;
                            rr[i] = null;
                            Resources.UnloadUnusedAssets();

                            status[i] = LoadStatus.Unloaded;
                        }
                        break;

                    default:
                        break;
                }
            }
        }
    }
}
