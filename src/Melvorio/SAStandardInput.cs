/*
 * A state action that, when it happens, starts the agent's standard input with the stored config,
 * frame duration and force-check flag; agents without standard input are skipped. WriteSerial and
 * ReadSerial share one field order: header, frames, flag, then the config's own serial data.
 */
using UnityEngine;
using Melvorio.BulkSerialize;
namespace Melvorio
{
    public class SAStandardInput : StateAction
    {
        public float frames;
        public bool forceCheck;
        public GameAgentStandardInput.StandardInputTrigger.Config cfg;
        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStandardInput(out var gas))
            {
                gas.ActivateStandardInput(cfg, frames, forceCheck);
            }
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(5); //base SAStandardInput
            w.AddInt(0);
            w.AddFloat(frames);
            // The flag is stored as 7 or 0. ReadSerial treats any value above 0 as true, so 7
            // reads back as true.
            w.AddInt(forceCheck ? 7 : 0);

            // A null config is replaced with a default one before writing, so config data is
            // always there for ReadSerial to consume.
            if (cfg == null)
            {
                cfg = new GameAgentStandardInput.StandardInputTrigger.Config();
            }

            cfg.WriteSerial(w);
        }

        public static SAStandardInput ReadSerial(Reader r)
        {
            r.GetNextInt(); //base id
            r.GetNextInt(); //serial version

            SAStandardInput newI = new SAStandardInput
            {
                frames = r.GetNextFloat(),
                forceCheck = r.GetNextInt() > 0,
                cfg = new GameAgentStandardInput.StandardInputTrigger.Config()
            };

            newI.cfg.ReadSerial(r);
            return newI;
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                ed.Horizontal(0, rr =>
                {
                    frames = ed.FloatField("Duration frames", frames, GUILayout.MaxWidth(100));
                    forceCheck = ed.Toggle("Force Check", forceCheck);
                });
                if (cfg == null)
                {
                    cfg = new GameAgentStandardInput.StandardInputTrigger.Config();
                }
                cfg.EditDraw(ed);
            });
        }
    }
}
