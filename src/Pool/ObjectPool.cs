// The game's object pool: objects come back for reuse through PutObject; new ones are made by the generator.
using System.Collections.Generic;

namespace Pool
{
    public abstract class ObjectGenerator<T>
    {
        public abstract T MakeObject();
    }

    public class ObjectPool<T>
    {
        readonly ObjectGenerator<T> generator;
        readonly Stack<T> free;

        public ObjectPool(ObjectGenerator<T> generator, int capacity)
        {
            this.generator = generator;
            free = new Stack<T>(capacity);
        }

        public T GetObject()
        {
            return free.Count > 0 ? free.Pop() : generator.MakeObject();
        }

        public void PutObject(T obj)
        {
            free.Push(obj);
        }
    }
}
