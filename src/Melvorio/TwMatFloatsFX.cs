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
					// This picks segment v from elapsed/length, and clamping to Length - 2 keeps v
					// + 1 in range. With 4 values at half length, v is 2, blending values[2] to
					// values[3] by LerpVal.
					int v = Mathf.Clamp(Mathf.FloorToInt(elapsed / length * mf.values.Length), 0, mf.values.Length - 2);
					meshRenderer.GetPropertyBlock(mpb);
					mpb.SetFloat(mf.name, Mathf.LerpUnclamped(mf.values[v], mf.values[v + 1], LerpVal));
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
