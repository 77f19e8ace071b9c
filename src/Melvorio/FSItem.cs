using System;

namespace Melvorio
{
    public class FSItem : FloatSource
    {
        public enum Attributes 
        { 
            activatedByHit, activatedByGrab, activatedByThrow, weapon, avoid, beneficial, interestWeight
        };
        public Attributes attr = Attributes.interestWeight; 
	

		public override void WriteSerial( BulkSerialize.Writer w)
		{
            w.AddInt(26); //ID, must come first
            w.AddInt(0);
            w.AddInt((int)attr);
        }
		
		public static FSItem ReadSerial( BulkSerialize.Reader r )
		{				
            r.GetNextInt();	//Version
            r.GetNextInt();	//Reserved
			FSItem ret = new FSItem();
			ret.attr = (FSItem.Attributes)r.GetNextInt();
				
			return ret;
		}
		#if EDITOR
        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Item", attr, UnityEngine.GUILayout.MaxWidth(150));
		}
		#endif
        public override float GetValue(GameAgent ga)
        {
            GameAgentItemInfo ginfo;
            if (!ga.TryGetItemInfo(out ginfo))
            {
                return 0.0f;
            }
            switch (attr)
            {
                case Attributes.activatedByHit:
                    return (ginfo.info.activatedByHit) ? 1.0f : 0.0f;
                    
                case Attributes.activatedByGrab:
                    return (ginfo.info.activatedByGrab) ? 1.0f : 0.0f;
                    
                case Attributes.activatedByThrow:
                    return (ginfo.info.activatedByThrow) ? 1.0f : 0.0f;
                    
                case Attributes.weapon:
                    return (ginfo.info.weapon) ? 1.0f : 0.0f;
                    
                case Attributes.avoid:
                    return (ginfo.info.avoid) ? 1.0f : 0.0f;
                    
                case Attributes.beneficial:
                    return (ginfo.info.beneficial) ? 1.0f : 0.0f;
                    
                case Attributes.interestWeight:
                    return (ginfo.info.interestWeight);

                default:
                    return 0.0f;
            }
        }
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentItemInfo ginfo;
            if (!ga.TryGetItemInfo(out ginfo))
            {
                return;
            }
            Melvorio.GameCPUInfo.ItemInfo clonedinfo = ginfo.info;
            switch (attr)
            {
                case Attributes.activatedByHit:
                    clonedinfo.activatedByHit = (value > 0.0f);
                    break;
                    
                case Attributes.activatedByGrab:
                    clonedinfo.activatedByGrab = (value > 0.0f);
                    break;
                    
                case Attributes.activatedByThrow:
                    clonedinfo.activatedByThrow = (value > 0.0f);
                    break;
                    
                case Attributes.weapon:
                    clonedinfo.weapon = (value > 0.0f);
                    break;
                    
                case Attributes.avoid:
                    clonedinfo.avoid = (value > 0.0f);
                    break;
                    
                case Attributes.beneficial:
                    clonedinfo.beneficial = (value > 0.0f);
                    break;
                    
                case Attributes.interestWeight:
                    clonedinfo.interestWeight = value;
                    break;
            }
            ginfo.info = clonedinfo;
        }
    }
}
