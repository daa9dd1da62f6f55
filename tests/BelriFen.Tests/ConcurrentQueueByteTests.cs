/*
 * Checks that both FIFO types throw ObjectDisposedException after Dispose, and that a null item is
 * stored, dequeued and counted like any other.
 */
using BelriFen.Model;

namespace BelriFen.Tests;

public class ConcurrentQueueByteTests
{
    [Fact]
    public void DisposeEmptiesAndClosesBothFifos()
    {
        var bytes = new ConcurrentQueueByte();
        bytes.FIFOEnqueue(new byte[] { 1, 2 });
        var items = new GenericConcurrentFIFO<string>();
        items.Enqueue("a");

        bytes.Dispose();
        items.Dispose();

        Assert.Throws<ObjectDisposedException>(() => bytes.GetFIFOCount());
        Assert.Throws<ObjectDisposedException>(() => items.Dequeue());
    }

    [Fact]
    public void BatchDequeueTakesAndCountsAStoredNull()
    {
        var items = new GenericConcurrentFIFO<string?>();
        // Dequeue(2) must take the stored null as the second item, leaving only "b", so Count is
        // 1.
        items.Enqueue(new[] { "a", null, "b" });

        Assert.Equal(new[] { "a", null }, items.Dequeue(2));
        Assert.Equal(1, items.Count);
        Assert.Equal("b", items.Dequeue());
    }
}
