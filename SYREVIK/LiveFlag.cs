/*
 * Provides flags that stay raised for a set time. Rise stores an expiry moment per key in a static
 * dictionary, and IsExpire tells whether that moment has passed. Each type argument T gets its own
 * dictionary. UniqueName turns the caller's file path and line into a key, so a call site can act
 * as its own flag name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SYREVIK
{
    public static class LiveNamedFlag
    {
        /// <summary>
        /// 呼び出し元 (ファイルと行) ごとの名前: 同じ行なら毎回同じ
        /// </summary>
        public static string UniqueName([CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            return file + ":" + line;
        }
    }

    /// <summary>
    /// 一定時間だけ立つフラグ
    /// </summary>
    public static class LiveFlagGeneric<T>
    {
        /// <summary>
        /// Shared by every caller that uses the same T and guarded by locking the dictionary
        /// itself. Rise overwrites entries and nothing removes them.
        /// </summary>
        private static readonly Dictionary<T, DateTime> expires = new Dictionary<T, DateTime>();

        public static void Rise(T name, int milliseconds)
        {
            lock (expires)
            {
                expires[name] = DateTime.UtcNow.AddMilliseconds(milliseconds);
            }
        }

        /// <summary>
        /// 期限切れ、または立てたことがなければtrue
        /// </summary>
        public static bool IsExpire(T name)
        {
            lock (expires)
            {
                DateTime expire;
                // Example: Rise(k, 500) at time t stores t + 500 ms, so IsExpire(k) is false until
                // then and true from that instant on. A key that was never raised counts as
                // expired.
                return !expires.TryGetValue(name, out expire) || DateTime.UtcNow >= expire;
            }
        }
    }
}
