/*
 * Checks three things about SingleInstanceCoordinator: the first holder of a key owns it, a later
 * holder of the same key can pass its arguments to the first one's server, and the key is free
 * again once the first is disposed. A random key keeps runs from clashing with a real copy or an
 * earlier run.
 */
namespace PmsCustomTopmostDisplay.Tests;

public class SingleInstanceCoordinatorTests
{
    [Fact]
    public void ASecondStartOfACopyHandsItsArgumentsToTheFirst()
    {
        var key = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var received = new System.Collections.Concurrent.BlockingCollection<CustomDisplayRequest>();
        using (var first = new SingleInstanceCoordinator(key))
        {
            Assert.True(first.IsFirstInstance);
            // Requests land in a blocking collection and are taken with a 5-second timeout,
            // because they arrive asynchronously.
            first.StartServer(received.Add);
            using (var other = new SingleInstanceCoordinator(key + "x"))
            {
                // A different key is independent, so its coordinator is first as well.
                Assert.True(other.IsFirstInstance);
            }

            using (var second = new SingleInstanceCoordinator(key))
            {
                Assert.False(second.IsFirstInstance);
                Assert.True(second.TrySendToFirstInstance(new[] { "--copy", key, "--title", "Counter 2", "Qty=5" }));
                // Two sends in a row both arrive, in the order sent, as parsed requests.
                Assert.True(second.TrySendToFirstInstance(new[] { "--close" }));
            }

            Assert.True(received.TryTake(out var request, 5000));
            Assert.Equal(("Counter 2", "Qty", "5"), (request!.Title, request.Values[0].Label, request.Values[0].Value));
            Assert.True(received.TryTake(out request, 5000));
            Assert.True(request!.CloseRequested);
        }

        // With the first coordinator disposed, a new one for the same key is first again.
        using var again = new SingleInstanceCoordinator(key);
        Assert.True(again.IsFirstInstance);
        using var unreachable = new SingleInstanceCoordinator(key);
        // "again" owns the key but never started a server, so a send to it returns false.
        Assert.False(unreachable.TrySendToFirstInstance(new[] { "A=1" }));
    }
}
