/*
 * Drives a startup coroutine built by create, pushing each nested IEnumerator it yields onto a
 * stack so that it runs inline, while every other yielded value passes out to the caller. expired
 * is checked before each step, and an exception, a timeout or an early stop ends the run, disposes
 * the unfinished iterators and reports once through failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RexSkinPack
{
    internal static class StartupGuard
    {
        internal static IEnumerator Run(Func<IEnumerator> create,
                                        Func<bool> expired,
                                        Action<Exception> failed)
        {
            var stack = new Stack<IEnumerator>();
            Exception failure = null;
            try { stack.Push(create()); }
            catch (Exception e) { failure = e; }
            try
            {
                while (failure == null && stack.Count > 0)
                {
                    bool advanced = false;
                    object value = null;
                    try
                    {
                        // The timeout is thrown inside the try so it takes the same path as an
                        // iterator's own exception.
                        if (expired()) throw new TimeoutException("Pineapple REX startup deadline exceeded.");
                        var iterator = stack.Peek();
                        advanced = iterator.MoveNext();
                        if (advanced) value = iterator.Current;
                        else
                        {
                            stack.Pop();
                            (iterator as IDisposable)?.Dispose();
                        }
                    }
                    catch (Exception e) { failure = e; }
                    if (failure != null) break;
                    if (advanced)
                    {
                        // A nested iterator is not yielded; its first step runs in the next loop
                        // pass, within the same outer MoveNext.
                        if (value is IEnumerator nested) stack.Push(nested);
                        else yield return value;
                    }
                }
            }
            finally
            {
                // Stopping before every iterator has finished is cancellation, not a successful load.
                if (stack.Count > 0 && failure == null)
                    failure = new OperationCanceledException("Pineapple REX startup iterator was cancelled.");

                // Disposal goes on past errors, and only the first exception is kept for
                // reporting.
                while (stack.Count > 0)
                {
                    try { (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception e) { if (failure == null) failure = e; }
                }
                if (failure != null)
                {
                    // Exceptions from the callback are swallowed so that none escapes the finally
                    // block.
                    try { failed(failure); } catch { }
                }
            }
        }
    }
}
