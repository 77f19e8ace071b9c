/*
 * Animates a texture offset on the renderer's material, either lerping offset0 to offset1 by
 * LerpVal or, in frameMode, stepping through offsets by elapsed time, optionally reversing after
 * each pass.
 */
using UnityEngine;

namespace Melvorio
{
	public class TwMatOffsetFX : TweenFX
	{
		public MeshRenderer meshRenderer;
		public string textureName;
		public Vector2 offset0;
		public Vector2 offset1;
		public Vector2[] offsets;
		public bool frameMode;
		public bool pingPong;

		int frame;
		bool rewind;

		MaterialPropertyBlock mpb;

		public override void restart()
		{
			base.restart();

			if(mpb == null)
			{ mpb = new MaterialPropertyBlock(); }

			if(!frameMode)
			{
				meshRenderer.material.SetTextureOffset(textureName, offset0);
			}
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				if(mpb == null)
				{ mpb = new MaterialPropertyBlock(); }

				if(frameMode)
				{
					// Frame index is the elapsed fraction times the frame count; half the length
					// with 4 offsets gives frame 2.
					int nextFrame = Mathf.FloorToInt(elapsed / length * offsets.Length);

					if(nextFrame != frame && nextFrame < offsets.Length)
					{
						frame = nextFrame;
						int id = rewind ? offsets.Length - nextFrame - 1 : nextFrame;
						meshRenderer.material.SetTextureOffset(textureName, offsets[id]);

						// In pingPong mode, reaching the last frame flips rewind, so the next pass
						// reads offsets backward.
						if(pingPong && frame == offsets.Length - 1)
						{
							rewind = !rewind;
						}
					}	
				}
				else
				{
					meshRenderer.material.SetTextureOffset(textureName, Vector2.LerpUnclamped(offset0, offset1, LerpVal));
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
