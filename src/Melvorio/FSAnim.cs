/*
 * Exposes one property of a named animation on a game agent as a float, read and written through
 * the agent's animator. Reads give 0 and writes do nothing when the agent has no animation part.
 * Otherwise the clip is looked up among the animations currently playing. WriteSerial and
 * ReadSerial store the clip name and the chosen property after a type id and a version. EditDraw
 * shows a name field with a picker next to a property popup.
 */
using UnityEngine;

namespace Melvorio
{
    public class FSAnim : FloatSource
    {
        public string anim;
        public AnimAttr attr;
        /// <summary>
        /// Saved as an integer after the name, so the member order is part of the stored format.
        /// </summary>
        public enum AnimAttr
        {
            rate,
            weight,
            atTime,
            atFrame,
            realWeight,
            exists,
            frameLength,
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // Type id 12 and version 0 come before the name and attribute; ReadSerial reads all
            // four values in this same order and discards the two ids.
            w.AddInt(12);
            w.AddInt(0);
            w.AddString(anim);
            w.AddInt((int)attr);
        }
        public static FSAnim ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt(); // type id
            r.GetNextInt(); // version id
            return new FSAnim()
            {
                anim = r.GetNextString(),
                attr = (FSAnim.AnimAttr)r.GetNextInt(),
            };
        }
        public override void EditDraw(EditDrawer ed)
        {
            // The name field and the attribute popup are laid out side by side on one row.
            ed.Horizontal(
                0f,
                (r) => {
                    this.anim = ed.TextFieldPick(
                        "Anim",
                        this.anim,
                        "anim",
                        GUILayout.MaxWidth(150f)
                    );
                    this.attr = (FSAnim.AnimAttr)ed.EnumPopup(
                        this.attr,
                        GUILayout.MaxWidth(100f)
                    );
                }
            );
        }

        public override float GetValue(GameAgent ga)
        {
            GameAgentAnimation gaa;
            if (ga.TryGetAnim(out gaa))
            {
                GameAnimator.AnimPlaying playing;
                if (gaa.ganim.TryGetAnimPlaying(this.anim, out playing))
                {
                    switch(this.attr)
                    {
                        case AnimAttr.rate:
                            return playing.cfg.rate;
                        case AnimAttr.weight:
                            return playing.cfg.weight;
                        case AnimAttr.atTime:
                            return playing.atTime;
                        case AnimAttr.atFrame:
                            return playing.atFrame;
                        case AnimAttr.realWeight:
                            return playing.currentWeight;
                        case AnimAttr.exists:
                            // A clip that is found playing must exist, so no separate clip lookup
                            // is needed here.
                            return 1f;
                        case AnimAttr.frameLength:
                            return gaa.ganim.LengthFrames(anim);
                    }
                }
                else
                {
                    // When the clip is not playing, only exists and frameLength have an answer,
                    // taken from the animator's clips; every other attribute falls through and
                    // reads 0.
                    switch(this.attr)
                    {
                        case AnimAttr.exists:
                            if (!gaa.ganim.HasAnimClip(this.anim))
                            {
                                return 0f;
                            }
                            return 1f;

                        case AnimAttr.frameLength:
                            return gaa.ganim.LengthFrames(this.anim);
                        
                    }
                }
            }
            return 0f;
        }
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentAnimation gaa;
            if (ga.TryGetAnim(out gaa))
            {
                GameAnimator.AnimPlaying playing;
                int index;
                // Nothing happens unless the clip is currently playing, so a write to a stopped
                // clip is dropped and does not start it.
                if (gaa.ganim.TryGetAnimPlayingAndIndex(this.anim, out playing, out index))
                {
                    switch(this.attr)
                    {
                        case AnimAttr.rate:
                            playing.cfg.rate = value;
                            break;
                        case AnimAttr.weight:
                            playing.cfg.weight = value;
                            break;
                        case AnimAttr.atTime:
                            playing.atTime = value;
                            break;
                        case AnimAttr.atFrame:
                            playing.atFrame = value;
                            break;
                        case AnimAttr.realWeight:
                            playing.currentWeight = value;
                            break;
                    }
                    // The edited record is handed back at the index where it was found, which is
                    // how the change reaches the animator. For exists and frameLength the record
                    // is left unchanged but is still written back.
                    gaa.ganim.SetAnimPlaying(index, playing);
                }
            }
        }
    }
}
