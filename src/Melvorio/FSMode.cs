using System;

namespace Melvorio
{
    public class FSMode : FloatSource
    {
        public enum Attributes { inputAllowed };
        public Attributes attr; 
	

		public override void WriteSerial( BulkSerialize.Writer w)
		{
            w.AddInt(27); //ID, must come first
            w.AddInt(0);
            w.AddInt((int)attr);
        }
		
		public static FSMode ReadSerial( BulkSerialize.Reader r )
		{
            r.GetNextInt();	//Version
            r.GetNextInt();	//Reserved
			FSMode ret = new FSMode();
			ret.attr = (FSMode.Attributes)r.GetNextInt();
				
			return ret;
		}
		#if EDITOR
        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Mode", attr, UnityEngine.GUILayout.MaxWidth(150));
		}
		#endif
        public override float GetValue(GameAgent ga)
        {
            if (attr == Attributes.inputAllowed)
            {
                return (ga.Context.allowControl) ? 1.0f : 0.0f;
            }
            return 0;
        }
        public override void SetValue(float value, GameAgent ga)
        {
            
        }
    }
}
