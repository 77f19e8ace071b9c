/*
 * A menu action carrying a single-player flag; its Happen body runs nothing.
 */
namespace Melvorio
{
	public class ShowSwitchControllerApplet : MenuAction
	{
		public bool singlePlayerMode;

		public override void Happen(MenuSystem.UpdContext upd)
		{
		}
	}
}
