/*
 * Checks two helpers. Waiter.WaitTillTrueOfFailed polls until its success or failure condition
 * holds and throws when cancelled. ErrorChecker keeps one error per reporter key until a passing
 * check for that key clears it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LightComposer.GlobalHelpers;
using Xunit;

public class HelpersTests
{
    [Fact]
    public void WaiterEndsOnSuccessOrOnFailure()
    {
        var calls = 0;
        // The success condition first holds on the third poll, with 5 ms between polls, so the
        // result is true after exactly 3 calls.
        Assert.True(Waiter.WaitTillTrueOfFailed(() => ++calls >= 3, () => false, TimeSpan.FromMilliseconds(5)).Result);
        Assert.Equal(3, calls);
        // A failure condition that holds on the first poll ends the wait with false.
        Assert.False(Waiter.WaitTillTrueOfFailed(() => false, () => true).Result);
    }

    [Fact]
    public void CancelledWaitThrows()
    {
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(50)))
        {
            // Neither condition ever holds, so only the token, which cancels after 50 ms, ends the
            // 10 ms polling, with an OperationCanceledException or a subclass.
            Assert.ThrowsAny<OperationCanceledException>(() =>
                Waiter.WaitTillTrueOfFailed(() => false, () => false, TimeSpan.FromMilliseconds(10), cancel.Token).GetAwaiter().GetResult());
        }
    }

    [Fact]
    public void ErrorCheckerKeepsOneErrorPerReporterUntilItsCheckPasses()
    {
        var checker = new LightComposer.ErrorChecker.ErrorChecker();
        string added = null;
        checker.ErrorAdded += (sender, e) => added = e.ErrorMessage;

        checker.CheckIfNoError(false, "REST services are malfunctioning", "REST");
        // A second failure from the same reporter "REST" does not add a second error.
        checker.CheckIfNoError(false, "REST services are malfunctioning", "REST");
        Assert.Equal(1, checker.ErrorCount);
        Assert.Equal("REST services are malfunctioning", added);
        // The combined message numbers each error, starting at "1. ".
        Assert.Equal("1. REST services are malfunctioning", checker.ErrorMessage);

        // A passing check for the same reporter removes its error; the message passed with it
        // plays no part.
        checker.CheckIfNoError(true, "", "REST");
        Assert.False(checker.AreThereAnyErrors);
    }
}
