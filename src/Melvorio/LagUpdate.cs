/*
 * Tracks a lag delay that swallows incoming time steps and adds up the time that gets through.
 * Callers pass each frame delta to UpdLag and simulate by the step it returns, which is zero while
 * lag remains.
 */
using UnityEngine;

namespace Melvorio
{
	public class LagUpdate
	{
		float lagRemaining;
		float total_t_passed;

		public bool Lag
		{
			get
			{
				return lagRemaining > 0;
			}
		}

		public float LagRemain
		{
			get
			{
				return lagRemaining;
			}
		}

		public float TotalTPassed
		{
			get
			{
				return total_t_passed;
			}
		}

		public void SetLag(float lag)
		{
			lagRemaining = lag;
		}

		public void AddLag(float lag)
		{
			lagRemaining += lag;
		}

		public void MaxLag(float lag)
		{
			if(lag > lagRemaining)
			{
				lagRemaining = lag;
			}
		}

		public float UpdLag(float dt)
		{
			if(lagRemaining > 0)
			{
				lagRemaining -= dt;

				if(lagRemaining > 0 )
				{
					return 0;
				}

				// Example: lag 0.3 and dt 0.5 leave -0.2, so 0.2 is added to the total and
				// returned as the step that gets past the lag.
				total_t_passed -= lagRemaining;

				return -lagRemaining;
			}

			total_t_passed += dt;

			return dt;
		}

		public void ResetLag()
		{
			lagRemaining = 0;
			total_t_passed = 0;
		}

		public void CopyState(LagUpdate lu)
		{
			lagRemaining = lu.lagRemaining;
			total_t_passed = lu.total_t_passed;
		}
	}
}
