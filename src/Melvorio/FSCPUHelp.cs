/*
 * Reads or writes one chosen flag of the agent's CPU help info as a float, so moves can treat it
 * like any other number source. GetValue and SetValue look up the CPU on each call and branch on
 * attr to pick the one field they touch. The serial form is the type id, a 0 and attr as an int,
 * and ReadSerial rebuilds the source from that same order.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A flag that the agent's CPU publishes to other CPUs (GameAgentCPU.help), so moves can say
    /// what they are doing. Reads 1 or 0; any value above 0 sets the flag. No CPU: 0, writes ignored.
    /// </summary>
    public class FSCPUHelp : FloatSource
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum Attributes
        {
            AntiMixup,
            AntiHang,
            AntiBlock,
            AntiDown,
            AntiVulnerable,
            AntiStun,
            QuirkOpportunity,
            Dead,
            Helpless,
            Launched,
            DoingAttack,
            DoingStrongAttack,
            DoingSpecialAttack,
            DoingAttackUp,
            DoingAttackMid,
            DoingAttackDown
        }

        /// <summary>
        /// Selects the single help field this source reads and writes; it is the only setting that
        /// is saved and edited.
        /// </summary>
        public Attributes attr;

        public override float GetValue(GameAgent ga)
        {
            // TryGetCPU runs FindComponentsOnce first, so this also works on an agent whose Awake
            // has not run yet.
            if (!ga.TryGetCPU(out GameAgentCPU cpu))
            {
                return 0f;
            }
            // Reads go through this local; SetValue writes straight to cpu.help instead.
            GameAgentCPU.CPUHelpInfo h = cpu.help;
            bool b;
            // Each case maps one enum entry to the field of the same name, so adding an entry
            // means adding a case here and in SetValue.
            switch (attr)
            {
                case Attributes.AntiMixup: b = h.AntiMixup; break;
                case Attributes.AntiHang: b = h.AntiHang; break;
                case Attributes.AntiBlock: b = h.AntiBlock; break;
                case Attributes.AntiDown: b = h.AntiDown; break;
                case Attributes.AntiVulnerable: b = h.AntiVulnerable; break;
                case Attributes.AntiStun: b = h.AntiStun; break;
                case Attributes.QuirkOpportunity: b = h.QuirkOpportunity; break;
                case Attributes.Dead: b = h.Dead; break;
                case Attributes.Helpless: b = h.Helpless; break;
                case Attributes.Launched: b = h.Launched; break;
                case Attributes.DoingAttack: b = h.DoingAttack; break;
                case Attributes.DoingStrongAttack: b = h.DoingStrongAttack; break;
                case Attributes.DoingSpecialAttack: b = h.DoingSpecialAttack; break;
                case Attributes.DoingAttackUp: b = h.DoingAttackUp; break;
                case Attributes.DoingAttackMid: b = h.DoingAttackMid; break;
                // The default case serves DoingAttackDown and also any stored int outside the
                // enum, so an unknown value reads that field.
                default: b = h.DoingAttackDown; break;
            }
            return b ? 1f : 0f;
        }

        public override void SetValue(float value, GameAgent ga)
        {
            if (!ga.TryGetCPU(out GameAgentCPU cpu))
            {
                return;
            }
            // Any positive value sets the flag: 0.5 gives true, while 0 and -1 give false.
            bool b = value > 0f;
            switch (attr)
            {
                case Attributes.AntiMixup: cpu.help.AntiMixup = b; break;
                case Attributes.AntiHang: cpu.help.AntiHang = b; break;
                case Attributes.AntiBlock: cpu.help.AntiBlock = b; break;
                case Attributes.AntiDown: cpu.help.AntiDown = b; break;
                case Attributes.AntiVulnerable: cpu.help.AntiVulnerable = b; break;
                case Attributes.AntiStun: cpu.help.AntiStun = b; break;
                case Attributes.QuirkOpportunity: cpu.help.QuirkOpportunity = b; break;
                case Attributes.Dead: cpu.help.Dead = b; break;
                case Attributes.Helpless: cpu.help.Helpless = b; break;
                case Attributes.Launched: cpu.help.Launched = b; break;
                case Attributes.DoingAttack: cpu.help.DoingAttack = b; break;
                case Attributes.DoingStrongAttack: cpu.help.DoingStrongAttack = b; break;
                case Attributes.DoingSpecialAttack: cpu.help.DoingSpecialAttack = b; break;
                case Attributes.DoingAttackUp: cpu.help.DoingAttackUp = b; break;
                case Attributes.DoingAttackMid: cpu.help.DoingAttackMid = b; break;
                // As in GetValue, an unknown attr value writes DoingAttackDown.
                default: cpu.help.DoingAttackDown = b; break;
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // The record is type id, then 0, then attr; ReadSerial must read the same three ints
            // in the same order.
            w.AddInt((int)TypeId.CPUHelpId);
            w.AddInt(0);
            w.AddInt((int)attr);
        }

        static public FSCPUHelp ReadSerial(BulkSerialize.Reader r)
        {
            // Skips the type id and the 0 that WriteSerial puts first, so the reader must sit at
            // the start of this record.
            r.GetNextInt();
            r.GetNextInt();
            return new FSCPUHelp { attr = (Attributes)r.GetNextInt() };
        }

        public override void EditDraw(EditDrawer ed)
        {
            // The popup casts back through the enum, so whatever is chosen here is what
            // WriteSerial stores as an int.
            attr = (Attributes)ed.EnumPopup("CPU help", attr, GUILayout.MaxWidth(150f));
        }
    }
}
