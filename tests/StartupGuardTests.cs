/*
 * Checks StartupGuard.Run, which wraps a factory of iterators: nested IEnumerators run inline,
 * other values pass through, and exceptions, expiry and disposal reach the failure callback. Drive
 * pumps the wrapper to its end, collecting each value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RexSkinPack;
using Xunit;

public class StartupGuardTests
{
    static IEnumerator Seq(params object[] items) { foreach (object item in items) yield return item; }
    static IEnumerator Throws(Exception error) { yield return 1; throw error; }
    static IEnumerator Holds(Action disposed) { try { yield return 1; yield return 2; } finally { disposed(); } }

    static Exception Drive(Func<IEnumerator> create, Func<bool> expired, List<object> seen)
    {
        Exception failure = null;
        IEnumerator run = StartupGuard.Run(create, expired, e => failure = e);
        while (run.MoveNext()) seen.Add(run.Current);
        return failure;
    }

    [Fact]
    public void ValuesPassThroughAndNestedIteratorsRunInline()
    {
        var seen = new List<object>();
        // Nested iterators are walked depth first, and null passes through as a plain value.
        Assert.Null(Drive(() => Seq(1, Seq(2, Seq(3), 4), null, 5), () => false, seen));
        Assert.Equal(new object[] { 1, 2, 3, 4, null, 5 }, seen);
    }

    [Fact]
    public void FailuresAndACancelledRunReachTheCallback()
    {
        var error = new InvalidOperationException();
        var seen = new List<object>();
        Assert.Same(error, Drive(() => Seq(0, Throws(error), 2), () => false, seen));
        // Values yielded before the throw still pass through, then the error goes to the callback.
        Assert.Equal(new object[] { 0, 1 }, seen);
        Assert.Same(error, Drive(() => throw error, () => false, seen));
        // An expired run reports a TimeoutException before yielding anything, so the count stays
        // at 2.
        Assert.IsType<TimeoutException>(Drive(() => Seq(9), () => true, seen));
        Assert.Equal(2, seen.Count);

        Exception failure = null;
        bool disposed = false;
        IEnumerator run = StartupGuard.Run(() => Seq(Holds(() => disposed = true)), () => false, e => failure = e);
        Assert.True(run.MoveNext());
        ((IDisposable)run).Dispose();
        // Disposing the wrapper mid-run reports an OperationCanceledException and runs the inner
        // iterator's finally block.
        Assert.IsType<OperationCanceledException>(failure);
        Assert.True(disposed);
    }
}
