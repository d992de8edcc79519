/*
 * Base type for pool items, carrying the IsInPool flag that ObjectPool reads.
 */
namespace PELRILOR.Base
{
    public class PooledObject
    {
        public bool IsInPool;
        public PooledObject() {}
    }
}
