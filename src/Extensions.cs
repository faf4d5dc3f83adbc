using System;

namespace Think.PDAServer.Client
{
    /// <summary>
    /// Small helpers that keep the client's error and null handling on one line.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> on <paramref name="obj"/> and hands any exception to <paramref name="onError"/>.
        /// </summary>
        public static void TryCatch<T>(this T obj, Action<T> action, Action<T, Exception> onError)
        {
            try
            {
                action(obj);
            }
            catch (Exception ex)
            {
                onError(obj, ex);
            }
        }

        /// <summary>
        /// Gives <paramref name="fallback"/> where <paramref name="obj"/> is null, else <paramref name="func"/>(obj).
        /// </summary>
        public static TResult NullOr<T, TResult>(this T obj, Func<T, TResult> func, TResult fallback)
            => obj == null ? fallback : func(obj);
    }
}
