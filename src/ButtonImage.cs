using UnityEngine;
using UnityEngine.UI;
using static Melvorio.MenuButtonGraphics;

/// <summary>
/// Draws the prompt texture for one button, chosen for the type of the current controller, every
/// frame.
/// </summary>
[RequireComponent(typeof(RawImage))]
public class ButtonImage : MonoBehaviour
{
    [SerializeField] RawImage buttonImage;
    [SerializeField] RequestButton buttonType;
    [SerializeField] bool usesFirstController = true;

    public Melvorio.GameController controller { get; set; }

    void Update()
    {
        UpdateButtonImage();
    }

    void UpdateButtonImage()
    {
        Melvorio.GameController.ctrlType ctrl;
        // Zero stays as the subtype when no controller is known and the console default is used.
        int subtype = 0;
        //we check if controller is null because this object might not have a controller set but should listen to our player1/first controller
        var currMenuSysCtrller = Melvorio.MenuSystem.CurrentSystem.LastController;
        //if last controller is Disconnected, set to console type
        if (controller == null && usesFirstController && currMenuSysCtrller != null && currMenuSysCtrller.type != Melvorio.GameController.ctrlType.Disconnected)
        {
            // Set only once; after a controller is assigned it is kept even if the menu later sees
            // a different last controller.
            controller = Melvorio.MenuSystem.CurrentSystem.LastController;
        }
        // if controller is null still (which is ok), set to host console type
        if (controller == null)
        {
            ctrl = Melvorio.MenuSystem.CurrentSystem.buttonGraphics.GetDefaultControllerForConsole();
        }
        else
        {
            ctrl = controller.type;
            if (controller != null)
            {
                subtype = controller.ControllerSubType();
            }
        }
        buttonImage.enabled = true;
        buttonImage.texture = Melvorio.MenuSystem.CurrentSystem.buttonGraphics.GetButton(ctrl, buttonType, subtype);
        // Hides the image when no texture exists for this controller and button, instead of
        // drawing an empty box.
        if(buttonImage.texture == null)
        {
            buttonImage.enabled = false;
        }
    }
}
