/*
 * Places gallery slots into a fixed list of row layout groups, filling rows in list order up to
 * maxSlotsPerRow children each. It also switches the page's menu input flow on and off in the menu
 * screen of the owning GalleryScreen. Initialize must run before ToggleMenuInputFlow, because that
 * method reads the gallery screen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Melvorio;

public class GalleryPage : MonoBehaviour
{
    [SerializeField] int maxSlotsPerRow;
    [SerializeField] HorizontalLayoutGroup[] rowsList;
    [SerializeField] MenuInputFlow menuInputFlow;

    GalleryScreen galleryScreen;

    public MenuInputFlow GetMenuInputFlow { get { return menuInputFlow; } }

    public void Initialize(GalleryScreen galleryScreen)
    {
        this.galleryScreen = galleryScreen;
    }
    
    // Will add gallery slot into any available row of this page
    public void AddGallerySlot(GallerySlot gallerySlot)
    {
        HorizontalLayoutGroup pageAvailableRow = GetPageAvailableRow();
        if (pageAvailableRow)
        {
            AddGallerySlotToRow(gallerySlot, pageAvailableRow);
        }
    }

    void AddGallerySlotToRow(GallerySlot gallerySlot, HorizontalLayoutGroup row)
    {
        gallerySlot.transform.SetParent(row.transform, false);
        gallerySlot.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Returns the first row whose child count is below maxSlotsPerRow, or null when all rows are
    /// full. AddGallerySlot then leaves the slot where it is, and PageHasAnAvailableRow reports
    /// false. Every child object of a row counts, not only slots.
    /// </summary>
    HorizontalLayoutGroup GetPageAvailableRow()
    {
        HorizontalLayoutGroup availableRow = null;
        foreach (var galleryRow in rowsList)
        {
            if (galleryRow.transform.childCount < maxSlotsPerRow)
            {
                availableRow = galleryRow;
                break;
            }
        }
        return availableRow;
    }

    public bool PageHasAnAvailableRow()
    {
        bool hasAvailableRow = false;
        if (GetPageAvailableRow() != null)
        {
            hasAvailableRow = true;
        }

        return hasAvailableRow;
    }

    /// <summary>
    /// Turning on adds the input flow to the menu screen's updatables and, unless customFocus is
    /// set, focuses item 0. Turning off removes it from the updatables.
    /// </summary>
    public void ToggleMenuInputFlow(bool on, bool customFocus = false)
    {
        menuInputFlow.gameObject.gameObject.SetActive(on);
        if (on)
        {
            galleryScreen.MenuScreen.AddUpdatable(menuInputFlow);
            if (!customFocus)
            {
                menuInputFlow.SetFocus(0);
            }
        }
        else
        {
            galleryScreen.MenuScreen.RemoveUpdatable(menuInputFlow);
        }
    }
}
