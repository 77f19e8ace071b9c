namespace Smash.Localization.Strings

{

    /// <summary>

    /// Base level context for a chain of string holders.

    /// </summary>

    public interface IStringHolderContext

    {

        /// <summary>

        /// Get the resulting string of a given key, based on context.

        /// Allow recursion based on current ctx.Recursion value, where

        /// each string holder will increment the next context passed to

        /// continue evaluation of a chain of string holders.

        /// </summary>

        string GetString(string key, IStringHolderContext ctx);



        /// <summary>
        /// GetValue and HasValue take a key without a context argument.
        /// </summary>
        string GetValue(string key);



        bool HasValue(string key);



        /// <summary>
        /// Depth of the current chain. Each holder passes on a context one deeper.
        /// </summary>
        int Recursion

        {

            get;

        }

    }

}
