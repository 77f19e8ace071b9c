/*
 * Hover-in, hover-out and click callbacks, each receiving the acting CursorMovement.
 */
namespace Melvorio

{

    public interface ICursorEvent

    {

        void OnHoverOver(CursorMovement cursor);



        void OnHoverOut(CursorMovement cursor);



        void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor);

    }

}
