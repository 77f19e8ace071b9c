/*
 * Holds a moveset's hurtbox list and moves it between a flat serial stream and an editor form.
 * WriteSerial and ReadSerial must list the same fields in the same order after a leading version
 * int and a count, because the reader has no field names to go by. EditDraw edits the array in
 * place through immediate-mode GUI calls, one row per capsule.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
    /// <summary>
    /// A hurtbox layout in the moveset: one capsule per entry, tracking one bone or spanning two.
    /// </summary>
    public class HurtSetSetup
    {
        /// <summary>
        /// Every field here is written by WriteSerial, so adding one needs matching changes in
        /// ReadSerial and EditDraw.
        /// </summary>
        public class HurtBone
        {
            public string bone_a = string.Empty;
            public string bone_b = string.Empty;
            public HurtBox.HurtType type;
            public int armor;
            public int knockbackarmor;
            public float radius = 1f;
            public bool forceZ0;
            public Vector3 localOffset_a;
            public Vector3 worldOffset_a;
            public Vector3 localOffset_b;
            public Vector3 worldOffset_b;
        }

        public HurtBone[] hurtbones;

        public void WriteSerial(Writer w)
        {
            // ReadSerial consumes this value and ignores it.
            w.AddInt(0); // version
            // A null array writes a count of 0, so it reads back as an empty array, not null.
            int n = hurtbones == null ? 0 : hurtbones.Length;
            w.AddInt(n);
            for (int i = 0; i < n; i++)
            {
                HurtBone hb = hurtbones[i];
                w.AddString(hb.bone_a);
                w.AddString(hb.bone_b);
                w.AddInt((int)hb.type);
                w.AddInt(hb.armor);
                w.AddInt(hb.knockbackarmor);
                w.AddFloat(hb.radius);
                // ReadSerial treats any positive int as true, so the value written for true only
                // needs to be positive.
                w.AddInt(hb.forceZ0 ? 7 : 0);
                w.AddVector3(hb.localOffset_a);
                w.AddVector3(hb.worldOffset_a);
                w.AddVector3(hb.localOffset_b);
                w.AddVector3(hb.worldOffset_b);
            }
        }

        public static HurtSetSetup ReadSerial(Reader r)
        {
            r.GetNextInt(); // version
            HurtSetSetup hss = new HurtSetSetup();
            // The array size is taken straight from the stream's count.
            hss.hurtbones = new HurtBone[r.GetNextInt()];
            for (int i = 0; i < hss.hurtbones.Length; i++)
            {
                // The object initializer runs in source order, which is the read order, matching
                // WriteSerial field for field.
                hss.hurtbones[i] = new HurtBone()
                {
                    bone_a = r.GetNextString(),
                    bone_b = r.GetNextString(),
                    type = (HurtBox.HurtType)r.GetNextInt(),
                    armor = r.GetNextInt(),
                    knockbackarmor = r.GetNextInt(),
                    radius = r.GetNextFloat(),
                    forceZ0 = r.GetNextInt() > 0,
                    localOffset_a = r.GetNextVector3(),
                    worldOffset_a = r.GetNextVector3(),
                    localOffset_b = r.GetNextVector3(),
                    worldOffset_b = r.GetNextVector3()
                };
            }
            return hss;
        }

        public void EditDraw(EditDrawer ed)
        {
            // Removal waits until after the loop so the array is not resized while rows are still
            // being drawn; if several rows set it, the last one wins.
            int remove = -1;
            for (int i = 0; i < hurtbones.Length; i++)
            {
                HurtBone hb = hurtbones[i];
                // at copies i so the closure keeps this row's index. hb is the element object
                // itself, so field edits write straight into the array.
                int at = i;
                ed.Horizontal(0f, (r) =>
                {
                    ed.Vertical(150f, (rr) =>
                    {
                        hb.bone_a = ed.TextFieldPick("Bone A", hb.bone_a, EditDrawer.IdDataBones, GUILayout.MaxWidth(150));
                        hb.bone_b = ed.TextFieldPick("Bone B", hb.bone_b, EditDrawer.IdDataBones, GUILayout.MaxWidth(150));
                        hb.type = (HurtBox.HurtType)ed.EnumPopup("Type", hb.type);
                        hb.radius = ed.FloatField("Radius", hb.radius);
                        hb.armor = ed.IntField("Armor", hb.armor);
                        hb.knockbackarmor = ed.IntField("KB Armor", hb.knockbackarmor);
                        hb.forceZ0 = ed.Toggle("Force Z 0", hb.forceZ0);
                    });
                    ed.Vertical(100f, (rr) =>
                    {
                        hb.localOffset_a = ed.Vector3Field("Local A", hb.localOffset_a, true);
                        hb.worldOffset_a = ed.Vector3Field("World A", hb.worldOffset_a, true);
                    });
                    ed.Vertical(100f, (rr) =>
                    {
                        hb.localOffset_b = ed.Vector3Field("Local B", hb.localOffset_b, true);
                        hb.worldOffset_b = ed.Vector3Field("World B", hb.worldOffset_b, true);
                    });
                    if (GUILayout.Button(ed.Del, GUILayout.Width(20)))
                    {
                        remove = at;
                    }
                });
            }
            if (GUILayout.Button(ed.Add))
            {
                ArrayUtility.AddObjectToArray(new HurtBone(), hurtbones, out hurtbones);
            }
            if (remove >= 0)
            {
                ArrayUtility.RemoveIndexFromArray(remove, hurtbones, out hurtbones);
            }
        }
    }
}
