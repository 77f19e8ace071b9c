using System;

namespace Melvorio
{
    public class FSGrabs : FloatSource
    {
        public enum Attributes 
        { 
            hardSyncPos, allowGrabEscape, AllowedToEscape, grabbedAgentWeight, grabbedByPlayerIndex, grabbedByAttackTeam
        };
        public Attributes attr = Attributes.AllowedToEscape; 
	

		public override void WriteSerial( BulkSerialize.Writer w)
		{
            w.AddInt(9); //ID, must come first
            w.AddInt(0);
            w.AddInt((int)attr);
        }
		
		public static FSGrabs ReadSerial( BulkSerialize.Reader r )
		{				
            r.GetNextInt();	//Version
            r.GetNextInt();	//Reserved
			FSGrabs ret = new FSGrabs();
			ret.attr = (FSGrabs.Attributes)r.GetNextInt();
				
			return ret;
		}
		#if EDITOR
        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Grabs", attr, UnityEngine.GUILayout.MaxWidth(150));
		}
		#endif
        public override float GetValue(GameAgent ga)
        {
            GameAgentGrabs ggrabs;
            if (!ga.TryGetGrabs(out ggrabs))
            {
                return 0.0f;
            }
            switch (attr)
            {
                case Attributes.hardSyncPos:
                    return (ggrabs.liveconfig.hardSyncPos) ? 1.0f : 0.0f;
                    
                case Attributes.allowGrabEscape:
                    return (ggrabs.liveconfig.allowGrabEscape) ? 1.0f : 0.0f;

                case Attributes.AllowedToEscape:
                    return (ggrabs.AllowedToEscape()) ? 1.0f : 0.0f;

                case Attributes.grabbedAgentWeight:
                    return ggrabs.grabbedAgentWeight;

                case Attributes.grabbedByPlayerIndex:
                    {
                        int grabbedByOrder;
                        GameAgent grabbedBy;
                        if(ga.Context.grabindex.TryGetGrabbing(ga.addedToContextOrder, out grabbedByOrder) &&
                           ga.Context.GetAgentFromOrderAdded(grabbedByOrder, out grabbedBy))
                        {
                            return (float)grabbedBy.playerIndex;
                        }
                        return -1f;
                    }
                    
                case Attributes.grabbedByAttackTeam:
                    {
                        int grabbedByOrder;
                        GameAgent grabbedBy;
                        if(ga.Context.grabindex.TryGetGrabbing(ga.addedToContextOrder, out grabbedByOrder) &&
                           ga.Context.GetAgentFromOrderAdded(grabbedByOrder, out grabbedBy))
                        {
                            return (float)grabbedBy.attackteam;
                        }
                        return -1f;
                    }

                default:
                    return 0.0f;
            }
        }
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentGrabs ggrabs;
            if (!ga.TryGetGrabs(out ggrabs))
            {
                return;
            }
            switch (attr)
            {
                case Attributes.hardSyncPos:
                    ggrabs.liveconfig.hardSyncPos = (value > 0.0f);
                    break;

                case Attributes.allowGrabEscape:
                    ggrabs.liveconfig.allowGrabEscape = (value > 0.0f);
                    break;
            } 
        }
    }
}
