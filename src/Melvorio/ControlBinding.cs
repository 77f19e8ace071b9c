using System.Collections.Generic;

namespace Melvorio
{
    /// <summary>
    /// One device button (slot) bound to a game action.
    /// </summary>
    public class ControlBinding
    {
        public string slotName;
        public GIA action;

        public ControlBinding(string slotName, GIA action)
        {
            this.slotName = slotName;
            this.action = action;
        }
    }

    /// <summary>
    /// The slots bound to one action, in binding order, as the rebinding screen edits them.
    /// </summary>
    public class ControlBindingList
    {
        public GIA action;
        public List<string> slots = new List<string>();
    }
}
