/*
 * MonoBehaviour base holding a GameAgent and its GameInstance. AttachToAgentInContext sets both
 * together, and DereferenceAgentAndContext clears both together.
 */
using UnityEngine;

namespace Melvorio
{
	public class AttachedGameAgent : MonoBehaviour
	{
		public GameAgent Agent
		{
			get
			{
				return this.agent;
			}
		}

		public void AttachToAgentInContext(GameAgent g, GameInstance ctx)
		{
			this.agent = g;
			this.context = ctx;
		}

		public void DereferenceAgentAndContext()
		{
			this.agent = null;
			this.context = null;
		}

		protected GameAgent agent;

		protected GameInstance context;
	}
}
