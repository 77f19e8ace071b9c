/*
 * Gallery menu that lays out picture slots across side-by-side pages, pans between pages and opens
 * a full picture view. MenuOpen sorts render and snapshot unlock items into unlocked and locked
 * lists and creates one slot per item that has picture metadata, filling pages in order. Update
 * polls input each frame: page buttons or pushing past a page edge slide the pages parent, and the
 * back input runs onPressedNo, which is swapped between going back and closing an open picture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melvorio;
using Melvorio.Unlocks;
using UnityEngine;
using UnityEngine.UI;

public class GalleryScreen : MenuUpdatable
{
    public MenuScreen MenuScreen;

    [SerializeField] private ShopItemList _renderUnlocks;
    [SerializeField] private ShopItemList _snapshotUnlocks;
    [SerializeField] private GalleryMetaData galleryMetaData;
    [SerializeField] private Transform pagesParent;
    [SerializeField] private GallerySlot gallerySlotPrefab;
    [SerializeField] private GalleryPage galleryPagePrefab;
    [SerializeField] private GameObject leftArrow;
    [SerializeField] private GameObject rightArrow;
    [SerializeField] private SetSlotPortrait galleryPicture;
    [SerializeField] private int maxRows = 3;
    [SerializeField] private int maxColumns = 5;
    [SerializeField] private MenuAction onPressedBack;
    [SerializeField] private MenuActionFunc onPressedClosePicture;
    [SerializeField] private float pagePanTime;
    [SerializeField] private ButtonSFXTrigger slideChangeSound;

    private List<ShopItem> _unlockedImages;
    private List<ShopItem> _lockedImages;
    private float pagePanTimer;
    private int currentPageIndex;
    private int oldPageIndex;
    private List<GalleryPage> galleryPagesList = new List<GalleryPage>();
    private GameInput gameInput = new GameInput();
    private bool changingPage;
    private bool seeingPicture;
    private MenuAction onPressedNo;
    private MenuSystem menuSystem;
    private MenuSharedState menuSharedState;
    /// <summary>
    /// Global nav index of the last selected slot across all pages; modulo the page size maxColumns
    /// × maxRows gives its place on the current page.
    /// </summary>
    private int lastSlotIndex;
    /// <summary>
    /// Counts presses at the left or right column; a slide fires on the second such press.
    /// </summary>
    private int dirChangeCount;
    private int slotsCreated;
    /// <summary>
    /// Direction of the last page change, -1 for left and +1 for right, used to mirror the focused
    /// column.
    /// </summary>
    private int lastDir;
    private int indexBeforeSlide;
    /// <summary>
    /// True when the page change came from the page buttons, which keep the in-page focus, rather
    /// than from pushing past an edge.
    /// </summary>
    private bool slideFromArrows = false;

    public override void MenuOpen(MenuSystem menuSystem, MenuSharedState menuSharedState)
    {
        this.menuSystem = menuSystem;
        this.menuSharedState = menuSharedState;
        SetupMenuActions();
        SetUpGallery();
        UpdatePage();
        // StartCoroutine runs the pan's first step at once, which enables page 0's input flow;
        // this call then turns every page's flow off again.
        ToggleAllPagesMenuInputFlows(false); 

        // Deferred through Invoke so page 0 is re-enabled and focused after the disable above and
        // the rest of the opening setup.
        Invoke("FocusFirstGallerySlot", 0.0f);
    }

    private void SetupMenuActions()
    {
        onPressedClosePicture.Func = OnPressedClosePicture;
        onPressedNo = onPressedBack;
    }

    private void FocusFirstGallerySlot()
    {
        galleryPagesList[0].ToggleMenuInputFlow(true, false);
    }

    private void SetUpGallery()
    {
        slotsCreated = 0;
        _unlockedImages = new List<ShopItem>();
        _lockedImages = new List<ShopItem>();

        foreach (ShopItem rItem in _renderUnlocks.GetItems())
        {
            // unlockAll lists every non-null item as unlocked; otherwise an item needs at least
            // one unlock key, and a default-unlock item is also registered locally under its first
            // key. Items without keys are skipped.
            if (rItem != null && menuSharedState.unlockAll)
            {
                _unlockedImages.Add(rItem);
            }
            else if (rItem != null && rItem.GetUnlockKeys().Length > 0)
            {
                string unlockId = rItem.GetUnlockKeys()[0];
                if (rItem.ItemInfo.defaultUnlock)
                {
                    LocalUnlocks.Default.Unlock(unlockId, null);
                    _unlockedImages.Add(rItem);
                }
                else
                {
                    if (UnlocksSystem.Current.IsUnlocked(unlockId))
                    {
                        _unlockedImages.Add(rItem);
                    }
                    else
                    {
                        _lockedImages.Add(rItem);
                    }
                }
            }
        }

        foreach (ShopItem rItem in _snapshotUnlocks.GetItems())
        {
            if (rItem != null && menuSharedState.unlockAll)
            {
                _unlockedImages.Add(rItem);
            }
            else if (rItem != null && rItem.GetUnlockKeys().Length > 0)
            {
                string unlockId = rItem.GetUnlockKeys()[0];
                if (rItem.ItemInfo.defaultUnlock)
                {
                    LocalUnlocks.Default.Unlock(unlockId, null);
                    _unlockedImages.Add(rItem);
                }
                else
                {
                    if (UnlocksSystem.Current.IsUnlocked(unlockId))
                    {
                        _unlockedImages.Add(rItem);
                    }
                    else
                    {
                        _lockedImages.Add(rItem);
                    }
                }
            }
        }

        // Unlocked pictures come first, so they fill the earliest pages and locked ones trail
        // after them; render items precede snapshots within each group.
        List<ShopItem> shopItemList = new List<ShopItem>(_unlockedImages);
        shopItemList.AddRange(_lockedImages);

        foreach (ShopItem rItem in shopItemList)
        {
            CreateGallerySlot(rItem);
        }
    }

    private void CreateGallerySlot(ShopItem image)
    {
        GalleryMetaData.GalleryPictureData galleryPictureData = galleryMetaData.GetGalleryPictureData(image.ItemInfo.name);

        // Items without picture metadata get no slot, and slotsCreated counts only created slots,
        // so nav indices stay consecutive from 0.
        if (galleryPictureData != null)
        {
            GalleryPage galleryPage = GetAvailableGalleryPage();
            GallerySlot slot = Instantiate(gallerySlotPrefab);

            // IDs containing "Snapshot" pass false as the last Initialize argument; every other
            // picture passes true.
            if (galleryPictureData.ID.Contains("Snapshot"))
            {
                slot.Initialize(galleryPictureData, image, this, menuSharedState.unlockAll, false);
            }
            else
            {
                slot.Initialize(galleryPictureData, image, this, menuSharedState.unlockAll, true);
            }
            galleryPage.AddGallerySlot(slot);
            slot.SetNavIndex(slotsCreated);
            slotsCreated++;
        }
    }

    public Action<object> OnPressedGallerySlot(GallerySlot gallerySlot)
    {
        // Locked pictures ignore the press. Opening one disables the page's input flow and points
        // the back input at closing the picture; the return value is always null.
        if(gallerySlot.galleryPictureData.Unlocked)
        {
            seeingPicture = true;
            galleryPagesList[currentPageIndex].ToggleMenuInputFlow(false,false);
            galleryPicture.gameObject.SetActive(true);
            galleryPicture.SetResourceTexture(gallerySlot.galleryPictureData.PicturePath);
            onPressedNo = onPressedClosePicture;
        }
        return null;
    }

    public void OnSelectedGallerySlot(int h_index)
    {
        lastSlotIndex = h_index;
    }

    void OnPressedClosePicture(object o)
    {
        seeingPicture = false;
        galleryPagesList[currentPageIndex].ToggleMenuInputFlow(true, true);
        galleryPicture.gameObject.SetActive(false);
        onPressedNo = onPressedBack;
        // With 5 columns and 3 rows a global index of 17 refocuses slot 17 % 15 = 2 of the current
        // page.
        int focusIndex = lastSlotIndex % (maxColumns * maxRows);
        galleryPagesList[currentPageIndex].GetMenuInputFlow.SetFocus(focusIndex);
    }

    private void OnPressedLeftArrow()
    {
        lastDir = -1;
        currentPageIndex--;

        if (currentPageIndex < 0)
        {
            currentPageIndex = 0;
        }

        if (currentPageIndex != oldPageIndex)
        {
            UpdatePage();
        }
        slideChangeSound.PlaySound();
    }

    private void OnPressedRightArrow()
    {
        lastDir = 1;
        currentPageIndex++;

        // Clamped at the last page, so a press there leaves the index unchanged, skips UpdatePage
        // and only plays the sound.
        if (currentPageIndex >= galleryPagesList.Count - 1)
        {
            currentPageIndex = galleryPagesList.Count - 1;
        }

        if (currentPageIndex != oldPageIndex)
        {
            UpdatePage();
        }
        slideChangeSound.PlaySound();
    }

    private void UpdatePage()
    {
        // Shifts the parent by the gap between the old and new page positions so the new page
        // lands where the old one sat; e.g. old page at x 0 and new at 1920 move the parent by
        // -1920.
        float currentPageX = galleryPagesList[oldPageIndex].transform.localPosition.x;
        float nextPageX = galleryPagesList[currentPageIndex].transform.localPosition.x;
        float diffX = currentPageX - nextPageX;

        Vector3 newParentPosition = new Vector3(pagesParent.localPosition.x + diffX, pagesParent.localPosition.y, pagesParent.localPosition.z);
        StartCoroutine(MovePageToPosition(newParentPosition));
        UpdateArrows();
    }

    void UpdateArrows()
    {
        if (currentPageIndex == 0)
        {
            leftArrow.SetActive(false);
        }
        else
        {
            leftArrow.SetActive(true);
        }

        if (currentPageIndex == galleryPagesList.Count - 1)
        {
            rightArrow.SetActive(false);
        }
        else
        {
            rightArrow.SetActive(true);
        }
    }

    private GalleryPage GetAvailableGalleryPage()
    {
        GalleryPage availablePage = null;
        // Takes the first page whose PageHasAnAvailableRow returns true, so pages fill in creation
        // order; a new page is appended only when none has room.
        foreach (GalleryPage page in galleryPagesList)
        {
            if (page.PageHasAnAvailableRow())
            {
                availablePage = page;
                break;
            }
        }

        if (availablePage == null)
        {
            availablePage = CreateGalleryPage();
        }

        return availablePage;
    }

    private GalleryPage CreateGalleryPage()
    {
        GalleryPage page = Instantiate(galleryPagePrefab, pagesParent, false);
        page.Initialize(this);
        galleryPagesList.Add(page);

        return page;
    }

    IEnumerator MovePageToPosition(Vector3 targetPosition)
    {
        OnStartedChangingPage();
        Vector3 startPosition = pagesParent.localPosition;
        // Progress 1 - timer / pagePanTime, clamped so an overshooting last frame still gives 1,
        // is eased and used to lerp; unscaled time keeps the pan moving when the time scale is
        // zero.
        while (pagePanTimer > 0)
        {
            pagePanTimer -= Time.unscaledDeltaTime;
            pagesParent.localPosition = Vector3.Lerp(startPosition, targetPosition, EliasEase.Evaluate(0.0f,1.0f,1.0f - Mathf.Max(0.0f,pagePanTimer / pagePanTime),EliasEase.Ease.SmoothIn));
            yield return new WaitForEndOfFrame();
        }
        OnFinishedChangingPage();
    }

    void OnStartedChangingPage()
    {
        indexBeforeSlide = lastSlotIndex;
        // The new page's input flow is turned on before the pan starts, while the old page stays
        // on until OnFinishedChangingPage turns it off.
        galleryPagesList[currentPageIndex].ToggleMenuInputFlow(true, true);
        changingPage = true;
        pagePanTimer = pagePanTime;
        // Page-button slides keep the same in-page position, e.g. slot 7 on one page focuses slot
        // 7 on the next.
        if(slideFromArrows)
        {
            int focusIndex = lastSlotIndex % (maxColumns * maxRows);
            galleryPagesList[currentPageIndex].GetMenuInputFlow.SetFocus(focusIndex);
            return;
        }
        // Edge slides mirror the column: with 5 columns a right slide from in-page 9 (row 1, last
        // column) gives 9 - 4 = 5, and a left slide from 5 gives 5 + 4 = 9.
        int lastIndexInSlide = indexBeforeSlide % (maxColumns * maxRows);
        lastIndexInSlide -= (maxColumns - 1) * lastDir;
        galleryPagesList[currentPageIndex].GetMenuInputFlow.SetFocus(lastIndexInSlide);
        lastSlotIndex = lastIndexInSlide + (maxColumns * maxRows) * (currentPageIndex + 1);
    }
    void OnFinishedChangingPage()
    {
        if (oldPageIndex != currentPageIndex)
        {
            galleryPagesList[oldPageIndex].ToggleMenuInputFlow(false, false);
        }
        oldPageIndex = currentPageIndex;
        changingPage = false;
    }

    void ToggleAllPagesMenuInputFlows(bool on)
    {
        foreach (GalleryPage rPage in galleryPagesList)
        {
            rPage.ToggleMenuInputFlow(on, false);
        }
    }

    void CheckInputs()
    {
        Controllers.PollMenuWithEverything(ref gameInput);

        BufferHelp.SlicedBuffer buf = gameInput.GetBuffer();

        // Page changes are ignored while a picture is open or a pan is running; the back input
        // below is checked regardless.
        if(!seeingPicture && !changingPage)
        {
            if(Controllers.MenuOpt2(buf))
            {
                slideFromArrows = true;
                OnPressedLeftArrow();
            }
            else if(Controllers.MenuOpt3(buf))
            {
                slideFromArrows = true;
                OnPressedRightArrow();
            }
            else if(Controllers.MenuLeft(buf))
            {
                // A remainder of 0 means the left column, e.g. index 10 with 5 columns; the first
                // press there only counts, the second slides, and a press elsewhere resets the
                // count.
                if(lastSlotIndex % maxColumns == 0 )
                {
                    dirChangeCount++;
                    if(dirChangeCount > 1)
                    {
                        slideFromArrows = false;
                        OnPressedLeftArrow();
                    }
                }
                else
                {
                    dirChangeCount = 0;
                }
            }
            else if(Controllers.MenuRight(buf))
            {
                if(lastSlotIndex % maxColumns ==  maxColumns - 1)
                {
                    dirChangeCount++;
                    if(dirChangeCount > 1)
                    {
                        slideFromArrows = false;
                        OnPressedRightArrow();
                    }
                }
                else
                {
                    dirChangeCount = 0;
                }
            }
        }

        if (Controllers.MenuNo(buf))
        {
            // Runs either the back action or, while a picture is open, the close-picture action.
            onPressedNo.Happen(new MenuSystem.UpdContext(menuSystem, menuSharedState));
        }
    }

    private void Update()
    {
        CheckInputs();
    }
}
