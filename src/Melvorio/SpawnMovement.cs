using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// One step of a spawn path: towards a bone's offset point (or just the world offset when the
    /// bone is missing), moved through the stage with cfg.
    /// </summary>
    public class SpawnMovement
    {
        public string toBone = string.Empty;
        public Vector3 localoffset = Vector3.zero;
        public Vector3 worldoffset = Vector3.zero;
        public GameStage.MovementConfig cfg = new GameStage.MovementConfig();

        public void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt(0); // version
            w.AddString(toBone);
            w.AddVector3(localoffset);
            w.AddVector3(worldoffset);
            cfg.WriteSerial(w);
        }

        public void ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt(); // version
            toBone = r.GetNextString();
            localoffset = r.GetNextVector3();
            worldoffset = r.GetNextVector3();
            cfg.ReadSerial(r);
        }

        public void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0f, (r) =>
            {
                ed.Horizontal(0f, (rr) =>
                {
                    toBone = ed.TextFieldPick("To Bone", toBone, EditDrawer.IdDataBones, GUILayout.MaxWidth(150));
                    localoffset = ed.Vector3Field("Local offset", localoffset, true);
                    worldoffset = ed.Vector3Field("World offset", worldoffset, true);
                });
                cfg.EditDraw(ed);
            });
        }
    }
}
