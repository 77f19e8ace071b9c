/*
 * Builds the credits roll from a CreditsMetaData asset when the menu opens, then scrolls it upward
 * every frame. MenuOpen instantiates header, entry and logo prefabs under one holder, forces a
 * layout pass and parks the holder below view. MenuStateUpdate moves it toward the mirrored
 * position above and switches to the extras screen once it arrives.
 */
using Melvorio;
using UnityEngine;
using UnityEngine.UI;

public class CreditsScreen : MenuUpdatable
{
    [SerializeField] private RectTransform _canvasTransform;
    [SerializeField] private RectTransform _creditsHolder;
    
    [SerializeField] private HeaderText _headerPrefab;
    [SerializeField] private CreditText _creditPrefab;
    [SerializeField] private CreditText _msgPrefab;
    [SerializeField] private CreditLogo _logoPrefab;
    
    public CreditsMetaData creditsMetaData;
    
    private Vector3 originalPos;
    public float creditsSpeed = 400;

    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
    {
        Instantiate(_headerPrefab, _creditsHolder).Initialize("Developed by:", false);
        Instantiate(_logoPrefab, _creditsHolder).Initialize(creditsMetaData.startLogos);
        
        foreach (var company in creditsMetaData.credits)
        {
            HeaderText headerText = Instantiate(_headerPrefab, _creditsHolder);
            
            // A company with an exactly empty role gets a name-only header; any other role gets
            // the two-text company header.
            if (company.role == "")
            {
                headerText.Initialize(company.name, true);
            }
            else
            {
                headerText.Initialize(company.name, company.role, true);
            }
            
            foreach (var worker in company.credits)
            {
                Instantiate(_creditPrefab, _creditsHolder).Initialize(worker.name, worker.role);
            }
        }

        Instantiate(_headerPrefab, _creditsHolder).Initialize("Special Thanks", true);
        
        foreach (var worker in creditsMetaData.specialThanks)
        {
            Instantiate(_msgPrefab, _creditsHolder).Initialize(worker.name, worker.role, true);
        }
        
        Instantiate(_logoPrefab, _creditsHolder).Initialize(creditsMetaData.endLogo);
        
        // Forcing the canvas update and toggling the layout group makes the holder's rect height
        // include all the new children before it is read below.
        Canvas.ForceUpdateCanvases();
        _creditsHolder.GetComponent<VerticalLayoutGroup>().enabled = false;
        _creditsHolder.GetComponent<VerticalLayoutGroup>().enabled = true;
        
        // Starts half the list height plus two and a half canvas heights below centre; e.g. height
        // 4000 and canvas 1080 give y = -2000 - 2700 = -4700, so the end point is +4700.
        originalPos = new Vector3(0, -(_creditsHolder.rect.height / 2) - (_canvasTransform.rect.height * 2.5f));
        _creditsHolder.localPosition = originalPos;
    }
    
    public override void MenuStateUpdate(MenuSystem.UpdContext upd)
    {
        // MoveTowards returns the exact target once it is within one step, so this equality is
        // reached; at 400 units per second a 9400-unit trip takes 23.5 seconds.
        if (_creditsHolder.localPosition == -originalPos)
        {
            upd.sys.RequestSwitchScreen("extras", null, true, false);
        }
        else
        {
            float step = creditsSpeed * Time.deltaTime;
            _creditsHolder.localPosition = Vector3.MoveTowards(_creditsHolder.localPosition, -originalPos, step);
        }
    }
}
