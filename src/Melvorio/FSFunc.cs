/*
 * Combines one or two child float sources with the chosen arithmetic function. PrepareFS,
 * WriteSerial and EditDraw each fill a missing child with a plain FloatSource first. PrepareFS
 * then passes preparation down to both children. GetValue evaluates a first and reads b only for
 * the functions that take two operands.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A function of one or two float sources (Abs, Negate and Sign use only a). Read-only.
    /// </summary>
    public class FSFunc : FloatSource
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum Func
        {
            Add,
            Subtract,
            Multiply,
            Divide,
            Min,
            Max,
            Abs,
            Negate,
            Sign
        }

        public Func func;
        public FloatSourceContainer a;
        public FloatSourceContainer b;

        /// <summary>
        /// A missing child becomes a default FloatSource, so a newly created or edited FSFunc
        /// always has two children to prepare, save and draw.
        /// </summary>
        void EnsureFS()
        {
            if (a == null) a = new FloatSourceContainer(new FloatSource());
            if (b == null) b = new FloatSourceContainer(new FloatSource());
        }

        /// <summary>
        /// b is prepared even for the single-operand functions, so a child stays ready if func is
        /// changed later.
        /// </summary>
        public override void PrepareFS(GameAgent ga)
        {
            EnsureFS();
            a.PrepareFS(ga);
            b.PrepareFS(ga);
        }

        /// <summary>
        /// Division by 0 gives 0.
        /// </summary>
        public override float GetValue(GameAgent ga)
        {
            // GetValue does not call EnsureFS, so a and b must already be set by ReadSerial,
            // PrepareFS or EditDraw.
            float x = a.GetValue(ga);
            switch (func)
            {
                case Func.Add: return x + b.GetValue(ga);
                case Func.Subtract: return x - b.GetValue(ga);
                case Func.Multiply: return x * b.GetValue(ga);
                case Func.Divide:
                    float y = b.GetValue(ga);
                    // A divisor of exactly 0 gives 0 instead of infinity or NaN, so 6 / 0 reads 0,
                    // while 6 / 0.001 reads 6000.
                    return y == 0f ? 0f : x / y;
                case Func.Min: return Mathf.Min(x, b.GetValue(ga));
                case Func.Max: return Mathf.Max(x, b.GetValue(ga));
                case Func.Abs: return Mathf.Abs(x);
                case Func.Negate: return -x;
                // Sign and any unknown stored value land here: -3 gives -1, 0 gives 0 and 2.5
                // gives 1.
                default: return x > 0f ? 1f : (x < 0f ? -1f : 0f);
            }
        }

        /// <summary>
        /// Writing has no effect, because a result cannot be pushed back into its operands.
        /// </summary>
        public override void SetValue(float value, GameAgent ga)
        {
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.FuncId);
            w.AddInt(0);
            w.AddInt((int)func);
            // Runs before writing the children, so the record always holds two child records, even
            // if the source was never prepared.
            EnsureFS();
            a.WriteSerial(w);
            b.WriteSerial(w);
        }

        static public FSFunc ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSFunc
            {
                func = (Func)r.GetNextInt(),
                a = FloatSourceContainer.ReadSerial(r),
                b = FloatSourceContainer.ReadSerial(r)
            };
        }

        public override void EditDraw(EditDrawer ed)
        {
            EnsureFS();
            ed.Vertical(0f, r =>
            {
                func = (Func)ed.EnumPopup("Func", func, GUILayout.MaxWidth(100f));
                a.EditDraw(ed);
                b.EditDraw(ed);
            });
        }
    }
}
