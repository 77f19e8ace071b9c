using System.Collections.Generic;

namespace Smash.Localization.Strings
{
    /// <summary>
    /// Layers local variables over a base context. Value lookups check the local dictionary first,
    /// then the base.
    /// </summary>
    public class SuperContext : IStringHolderContext
    {
        private IStringHolderContext baseCtx;
        private Dictionary<string, string> vars;
        private int level;
        public SuperContext(IStringHolderContext baseCtx, Dictionary<string, string> vars)
        {
            this.baseCtx = baseCtx;
            this.vars = vars;
            // Each nesting adds one, so Recursion counts the layers above the root context.
            this.level = baseCtx.Recursion + 1;
        }

        /// <summary>
        /// The incoming ctx is ignored. Passing this lets the base's expressions see the local
        /// variables.
        /// </summary>
        string IStringHolderContext.GetString(string key, IStringHolderContext ctx)
        {
            //We have to defer lookups so that variables are visible
            return baseCtx.GetString(key, this);
        }

        string IStringHolderContext.GetValue(string key)
        {
            //If we have a value, use it over the default
            string value;
            // A local entry shadows the base's value even when the local value is empty.
            if(vars.TryGetValue(key, out value))
            {
                return value;
            }
            //Otherwise, defer to the base context
            return baseCtx.GetValue(key);
        }

        bool IStringHolderContext.HasValue(string key)
        {
            //We may have a value or defer to the base context's value
            return vars.ContainsKey(key) || baseCtx.HasValue(key);
        }

        int IStringHolderContext.Recursion => level;
    }
}
