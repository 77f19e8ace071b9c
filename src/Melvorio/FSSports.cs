using System;

namespace Melvorio
{
    public class FSSports : FloatSource
    {
        public enum Attributes 
        { 
            activeBall, bounceOnGoalEdge, goalScore, respawnBall, inheritPush, lastBallPushX, lastBallPushY
        };
        public Attributes attr; 
	

		public override void WriteSerial( BulkSerialize.Writer w)
		{
            w.AddInt(23); //ID, must come first
            w.AddInt(0);
            w.AddInt((int)attr);
        }
		
		public static FSSports ReadSerial( BulkSerialize.Reader r )
		{				
            r.GetNextInt();	//Version
            r.GetNextInt();	//Reserved
			FSSports ret = new FSSports();
			ret.attr = (FSSports.Attributes)r.GetNextInt();
				
			return ret;
		}
		#if EDITOR
        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Sports", attr, UnityEngine.GUILayout.MaxWidth(150));
		}
		#endif
        public override float GetValue(GameAgent ga)
        {
            GameAgentSports gsports;
            if (!ga.TryGetSports(out gsports))
            {
                return 0.0f;
            }
            switch (attr)
            {
                case Attributes.activeBall:
                    return (gsports.liveconfig.activeBall) ? 1.0f : 0.0f;

                case Attributes.bounceOnGoalEdge:
                    return (gsports.liveconfig.bounceOnGoalEdge) ? 1.0f : 0.0f;

                case Attributes.goalScore:
                    return (gsports.liveconfig.goalScore);

                case Attributes.respawnBall:
                    return (gsports.liveconfig.respawnBall) ? 1.0f : 0.0f;

                case Attributes.inheritPush:
                    return (gsports.liveconfig.inheritPush);

                case Attributes.lastBallPushX:
                    return (gsports.lastBallPush.x);

                case Attributes.lastBallPushY:
                    return (gsports.lastBallPush.y);

                default:
                    return 0.0f;
            }
        }
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentSports gsports;
            if (!ga.TryGetSports(out gsports))
            {
                return;
            }
            switch (attr)
            {
                case Attributes.activeBall:
                    gsports.liveconfig.activeBall = (value > 0.0f);
                    break;

                case Attributes.bounceOnGoalEdge:
                    gsports.liveconfig.bounceOnGoalEdge = (value > 0.0f);
                    break;

                case Attributes.goalScore:
                    gsports.liveconfig.goalScore = UnityEngine.Mathf.RoundToInt(value);
                    break;

                case Attributes.respawnBall:
                    gsports.liveconfig.respawnBall = (value > 0.0f);
                    break;

                case Attributes.inheritPush:
                    gsports.liveconfig.inheritPush = (value);
                    break;

                case Attributes.lastBallPushX:
                    gsports.lastBallPush.x = value;
                    break;

                case Attributes.lastBallPushY:
                    gsports.lastBallPush.y = value;
                    break;
            }
        }
    }
}
