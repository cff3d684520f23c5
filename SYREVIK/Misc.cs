/*
 * Disposes an object only when the reference is not null, so callers skip the null check.
 */
using System;

namespace SYREVIK
{
    public static class Misc
    {
        /// <summary>
        /// nullでなければ破棄
        /// </summary>
        public static void Dispose(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
            }
        }
    }
}
