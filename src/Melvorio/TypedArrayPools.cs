// The game's pool of arrays of one element type, kept by exact length.
using System;
using System.Collections.Generic;

namespace Melvorio
{
    public class TypedArrayPools<T>
    {
        readonly Dictionary<int, Stack<T[]>> pools = new Dictionary<int, Stack<T[]>>();

        public T[] GetArray(int length)
        {
            Stack<T[]> stack;
            if (pools.TryGetValue(length, out stack) && stack.Count > 0)
            {
                return stack.Pop();
            }
            return new T[length];
        }

        // Clears the array (so it holds no references) and keeps it for the next GetArray of its length.
        public void PutArrayClear(T[] array)
        {
            Array.Clear(array, 0, array.Length);
            Stack<T[]> stack;
            if (!pools.TryGetValue(array.Length, out stack))
            {
                stack = new Stack<T[]>();
                pools[array.Length] = stack;
            }
            stack.Push(array);
        }
    }
}
