using System;

namespace Melvorio
{
    public class FSRootAnim : FloatSource
    {
        public enum Attributes { rootRate, rootFrame };
        public Attributes attr; 
	

		public override void WriteSerial( BulkSerialize.Writer w)
		{
            w.AddInt(29); //ID, must come first
            w.AddInt(0);
            w.AddInt((int)attr);
        }
		
		public static FSRootAnim ReadSerial( BulkSerialize.Reader r )
		{				
            r.GetNextInt();	//Version
            r.GetNextInt();	//Reserved
			FSRootAnim ret = new FSRootAnim();
			ret.attr = (FSRootAnim.Attributes)r.GetNextInt();
				
			return ret;
		}
		#if EDITOR
        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Root Anim", attr, UnityEngine.GUILayout.MaxWidth(150));
		}
		#endif
        public override float GetValue(GameAgent ga)
        {
            GameAgentAnimation ganim;
            if (!ga.TryGetAnim(out ganim))
            {
                return 0;
            }
    
            switch (attr)
            {
                case Attributes.rootRate:
                    return ganim.RootRate;

                case Attributes.rootFrame:
                    return ganim.RootFrame;

                default:
                    return 0.0f;
            }
        }
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentAnimation ganim;
            if (!ga.TryGetAnim(out ganim))
            {
                return;
            }
    
            switch (attr)
            {
                case Attributes.rootRate:
                    ganim.SetRootRate(value);
                    break;
                
                case Attributes.rootFrame:
                    ganim.SetRootFrame(value);
                    break;
            }
        }
    }
}
