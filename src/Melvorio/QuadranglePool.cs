/*
 * Wraps one static ObjectPool of Quadrangle objects that all callers share. The static constructor
 * builds it once, and QuadrangleMaker supplies new instances to it.
 */
using Pool;
using UnityEngine;

namespace Melvorio
{
	public class QuadranglePool
	{
		private static ObjectPool<Quadrangle> _pool;

		static QuadranglePool()
		{
			_pool = new ObjectPool<Quadrangle>(new QuadrangleMaker(), 128);
		}

		public static Quadrangle GetObject()
		{
			return _pool.GetObject();
		}

		public static void PutObject(Quadrangle o)
		{
			_pool.PutObject(o);
		}

		public class QuadrangleMaker : ObjectGenerator<Quadrangle>
		{
			public override Quadrangle MakeObject()
			{
				return new Quadrangle();
			}
		}
	}
}
