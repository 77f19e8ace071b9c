using System;

namespace Melvorio
{
    public class FSCameraInfo : FloatSource
    {
        public enum Attributes 
        { 
            activeInclude, dontIncludeVertical = 14, centerRadius = 1, trackLastGrounded, addXMovement, addYUpMovement, addYDownMovement, clampAddYDownByFloor,
            addUp, addDown, addRight, addLeft, includeRespawnPoint, includeLaunchDestination, moveResultsCamToFixedPos
        };
        public Attributes attr; 
	

		public override void WriteSerial( BulkSerialize.Writer w)
		{
            w.AddInt(22); //ID, must come first
            w.AddInt(0);
            w.AddInt((int)attr);
        }
		
		public static FSCameraInfo ReadSerial( BulkSerialize.Reader r )
		{				
            r.GetNextInt();	//Version
            r.GetNextInt();	//Reserved
			FSCameraInfo ret = new FSCameraInfo();
			ret.attr = (FSCameraInfo.Attributes)r.GetNextInt();
				
			return ret;
		}
		#if EDITOR
        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Camera Info", attr, UnityEngine.GUILayout.MaxWidth(150));
		}
		#endif
        public override float GetValue(GameAgent ga)
        {
            GameAgentCameraInfo ginfo;
            if (!ga.TryGetCameraInfo(out ginfo))
            {
                return 0.0f;
            }
            switch (attr)
            {
                case Attributes.activeInclude:
                    return (ginfo.liveconfig.activeInclude) ? 1.0f : 0.0f;

                case Attributes.dontIncludeVertical:
                    return (ginfo.liveconfig.dontIncludeVertical) ? 1.0f : 0.0f;

                case Attributes.centerRadius:
                    return (ginfo.liveconfig.centerRadius);

                case Attributes.trackLastGrounded:
                    return (ginfo.liveconfig.trackLastGrounded) ? 1.0f : 0.0f;

                case Attributes.addXMovement:
                    return (ginfo.liveconfig.addXMovement);
                    
                case Attributes.addYUpMovement:
                    return (ginfo.liveconfig.addYUpMovement);
                    
                case Attributes.addYDownMovement:
                    return (ginfo.liveconfig.addYDownMovement);

                case Attributes.clampAddYDownByFloor:
                    return (ginfo.liveconfig.clampAddYDownByFloor) ? 1.0f : 0.0f;

                case Attributes.addUp:
                    return (ginfo.liveconfig.addUp);
                    
                case Attributes.addDown:
                    return (ginfo.liveconfig.addDown);
                    
                case Attributes.addRight:
                    return (ginfo.liveconfig.addRight);
                    
                case Attributes.addLeft:
                    return (ginfo.liveconfig.addLeft);
                    
                case Attributes.includeRespawnPoint:
                    return (ginfo.liveconfig.includeRespawnPoint) ? 1.0f : 0.0f;
                    
                case Attributes.includeLaunchDestination:
                    return (ginfo.liveconfig.includeLaunchDestination);

                case Attributes.moveResultsCamToFixedPos:
                    return (ginfo.liveconfig.moveResultsCamToFixedPos) ? 1.0f : 0.0f;

                default:
                    return 0.0f;
            }
        }
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentCameraInfo ginfo;
            if (!ga.TryGetCameraInfo(out ginfo))
            {
                return;
            }
            switch (attr)
            {
                case Attributes.activeInclude:
                    ginfo.liveconfig.activeInclude = (value > 0.0f);
                    break;

                case Attributes.dontIncludeVertical:
                    ginfo.liveconfig.dontIncludeVertical = (value > 0.0f);
                    break;

                case Attributes.centerRadius:
                    ginfo.liveconfig.centerRadius = value;
                    break;

                case Attributes.trackLastGrounded:
                    ginfo.liveconfig.trackLastGrounded = (value > 0.0f);
                    break;

                case Attributes.addXMovement:
                    ginfo.liveconfig.addXMovement = value;
                    break;
                    
                case Attributes.addYUpMovement:
                    ginfo.liveconfig.addYUpMovement = value;
                    break;
                    
                case Attributes.addYDownMovement:
                    ginfo.liveconfig.addYDownMovement = value;
                    break;

                case Attributes.clampAddYDownByFloor:
                    ginfo.liveconfig.clampAddYDownByFloor = (value > 0.0f);
                    break;

                case Attributes.addUp:
                    ginfo.liveconfig.addUp = value;
                    break;
                    
                case Attributes.addDown:
                    ginfo.liveconfig.addDown = value;
                    break;
                    
                case Attributes.addRight:
                    ginfo.liveconfig.addRight = value;
                    break;
                    
                case Attributes.addLeft:
                    ginfo.liveconfig.addLeft = value;
                    break;
                    
                case Attributes.includeRespawnPoint:
                    ginfo.liveconfig.includeRespawnPoint = (value > 0.0f);
                    break;
                    
                case Attributes.includeLaunchDestination:
                    ginfo.liveconfig.includeLaunchDestination = value;
                    break;

                case Attributes.moveResultsCamToFixedPos:
                    ginfo.liveconfig.moveResultsCamToFixedPos = (value > 0.0f);
                    break;
            }
        }
    }
}
