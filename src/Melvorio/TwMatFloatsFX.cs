using UnityEngine;

namespace Melvorio
{
	[System.Serializable]
	public class MatFloat
	{
		public string name;
		public float[] values;
	}

	public class TwMatFloatsFX : TweenFX
	{
		public MeshRenderer meshRenderer;
		public MatFloat[] matFloats;

		MaterialPropertyBlock mpb;

		public override void restart()
		{
			base.restart();

			if(mpb == null)
			{ mpb = new MaterialPropertyBlock(); }

			foreach(MatFloat mf in matFloats)
			{
				if(mf.values.Length == 0)
				{ return; }

				meshRenderer.GetPropertyBlock(mpb);
				mpb.SetFloat(mf.name, mf.values[0]);
				meshRenderer.SetPropertyBlock(mpb);
			}
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				if(mpb == null)
				{ mpb = new MaterialPropertyBlock(); }

				foreach(MatFloat mf in matFloats)
				{
					// This picks segment v from LerpVal over the Length - 1 segments, and blends it by
					// the fraction within that segment. With 4 values at LerpVal 0.5, v is 1, blending
					// values[1] to values[2] by 0.5.
					int last = mf.values.Length - 1;
					float p = LerpVal * last;
					int v = Mathf.Clamp(Mathf.FloorToInt(p), 0, Mathf.Max(last - 1, 0));
					meshRenderer.GetPropertyBlock(mpb);
					mpb.SetFloat(mf.name, Mathf.LerpUnclamped(mf.values[v], mf.values[Mathf.Min(v + 1, last)], p - v));
					meshRenderer.SetPropertyBlock(mpb);
				}
			}
		}

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);

			upd(0);
		}
	}
}
