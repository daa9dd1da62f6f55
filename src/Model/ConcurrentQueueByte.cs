/*
 * Five separate first-in-first-out containers that share no state with each other.
 * ConcurrentQueueByte and GenericConcurrentFIFO wrap a ConcurrentQueue and keep their own
 * Interlocked counter, so a dequeue of several items can check first whether enough are held.
 * CircularBufferByte and GenericCircularBuffer keep a fixed array under a lock. The byte ring
 * drops input when it is full, and the generic ring overwrites its oldest item.
 * GenericBlockingFIFO waits on a BlockingCollection instead of returning nothing. The two
 * ConcurrentQueue-based types can return a shorter array if another consumer takes items after
 * their count check.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BelriFen.Model
{
    /// <summary>
    /// The counter is updated after each queue operation, so while another thread is partway
    /// through a call it can briefly differ from the queue's real size. After Dispose, every public
    /// member except Dispose throws ObjectDisposedException.
    /// </summary>
    public class ConcurrentQueueByte : IDisposable
    {
        private int FIFOByteCount;
        private ConcurrentQueue<byte> FIFODataQueue = new ConcurrentQueue<byte>();
        private bool disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConcurrentQueueByte()
        {
            FIFODataQueue = new ConcurrentQueue<byte>();
            FIFOByteCount = 0;
        }

        /// <summary>
        /// Method untuk memasukkan data ke dalam Config.FIFO
        /// </summary>
        /// <param name="data">Data array Byte</param>
        public void FIFOEnqueue(byte[] data)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ConcurrentQueueByte));
                
            foreach (var b in data)
            {
                FIFODataQueue.Enqueue(b);
            }
            // The count is added once, after the loop, so a concurrent FIFODequeue counts these
            // bytes only after all of them are in the queue. A null data throws before anything is
            // queued.
            Interlocked.Add(ref FIFOByteCount, data.Length);
        }

        /// <summary>
        /// Queues only the first length bytes, for a buffer that is only partly filled. length must
        /// lie between 0 and data.Length, and 0 queues nothing.
        /// </summary>
        public void FIFOEnqueue(byte[] data, int length)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ConcurrentQueueByte));
                
            for (int i = 0; i < length; i++)
            {
                FIFODataQueue.Enqueue(data[i]);
            }
            Interlocked.Add(ref FIFOByteCount, length);
        }

        /// <summary>
        /// Method untuk mengambil data pada Config.FIFO
        /// Data yang sudah diambil akan dihapus dari FIFO
        /// </summary>
        /// <param name="length">Berupa jumlah byte yang akan diambil</param>
        /// <returns></returns>
        public byte[] FIFODequeue(int length)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ConcurrentQueueByte));
                
            // CompareExchange with 0 and 0 is an atomic read. It writes 0 only when the field
            // already holds 0, so the value never changes, and it returns the current count.
            int currentCount = Interlocked.CompareExchange(ref FIFOByteCount, 0, 0);
            
            // A request larger than the held count takes nothing and returns an empty array, so
            // the caller can retry later with the same length. For example, 10 bytes held and a
            // length of 16 gives an empty result and leaves all 10 queued. A length of 0 passes
            // this check and yields a zero-length array.
            if (currentCount < length)
            {
                return Array.Empty<byte>();
            }
            
            byte[] result = new byte[length];
            int successfulDequeues = 0;
            for (int i = 0; i < length; i++)
            {
                if (!FIFODataQueue.TryDequeue(out byte data))
                {
                    // Jika TryDequeue gagal, queue kosong atau rusak
                    break;
                }
                result[successfulDequeues++] = data;
            }
            // Update count hanya untuk byte yang berhasil di-dequeue
            Interlocked.Add(ref FIFOByteCount, -successfulDequeues);
            
            // Trim array jika tidak semua data berhasil di-dequeue
            if (successfulDequeues != length)
            {
                return result.Take(successfulDequeues).ToArray();
            }
            
            return result;
        }

        /// <summary>
        /// Method untuk mendapatkan informasi jumlah data dalam Config.FIFO
        /// </summary>
        /// <returns>jumlah byte dalam Config.FIFO</returns>
        public int GetFIFOCount()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ConcurrentQueueByte));
                
            return Interlocked.CompareExchange(ref FIFOByteCount, 0, 0);
        }

        /// <summary>
        /// Method melakukan flush memory FIFO
        /// </summary>
        public void ClearFIFO()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ConcurrentQueueByte));
                
            // Each byte taken lowers the count, so bytes an enqueuer adds meanwhile stay counted.
            while (FIFODataQueue.TryDequeue(out _))
                Interlocked.Decrement(ref FIFOByteCount);
        }

        /// <summary>
        /// Dispose method untuk cleanup resources
        /// </summary>
        public void Dispose()
        {
            // ClearFIFO has to run before the flag is set, because it throws once disposed is
            // true. Calling Dispose a second time does nothing.
            if (!disposed)
            {
                ClearFIFO();
                disposed = true;
            }
        }
    }



    /// <summary>
    /// head is the next slot to read, tail the next slot to write, and count the number of bytes
    /// held, so tail equals (head + count) mod capacity. Capacity must be at least 1, because every
    /// index step takes a remainder by buffer.Length.
    /// </summary>
    public class CircularBufferByte
    {
        private readonly byte[] buffer;
        private int head;
        private int tail;
        private int count;
        private readonly object lockObj = new object();

        public CircularBufferByte(int capacity)
        {
            buffer = new byte[capacity];
        }

        public void Enqueue(byte[] data)
        {
            lock (lockObj)
            {
                foreach (var b in data)
                {
                    // When the buffer is full, the rest of data is dropped and the bytes already
                    // copied stay. For example, capacity 8 with 6 bytes held and a 5-byte array
                    // stores 2 bytes and discards 3. The caller is not told how many bytes were
                    // stored.
                    if (count == buffer.Length)
                        return; // Buffer penuh, tidak bisa enqueue
                    
                    buffer[tail] = b;
                    tail = (tail + 1) % buffer.Length;
                    count++;
                }
            }
        }

        public void Enqueue(byte[] data, int length)
        {
            lock (lockObj)
            {
                for (int i = 0; i < length; i++)
                {
                    if (count == buffer.Length)
                        return; // Buffer penuh, tidak bisa enqueue
                    
                    buffer[tail] = data[i];
                    tail = (tail + 1) % buffer.Length;
                    count++;
                }
            }
        }

        public byte[] Dequeue(int length)
        {
            lock (lockObj)
            {
                // Unlike the other containers in this file, a buffer holding too few bytes returns
                // null rather than an empty array, and nothing is removed.
                if (count < length)
                    return null; // Jumlah byte tidak cukup
                
                byte[] result = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    result[i] = buffer[head];
                    head = (head + 1) % buffer.Length;
                    count--;
                }
                return result;
            }
        }

        public int GetCount()
        {
            lock (lockObj)
            {
                return count;
            }
        }

        public void Clear()
        {
            lock (lockObj)
            {
                // Only the indices are reset. The old bytes stay in the array until they are
                // overwritten, but count 0 keeps any read from reaching them.
                head = tail = count = 0;
            }
        }
    }



    /// <summary>
    /// The counter moves by one right after each queue operation. Dequeue() returns default(T) when
    /// the queue is empty, which for value types looks the same as a real item, so check Count to
    /// tell the two apart.
    /// </summary>
    public class GenericConcurrentFIFO<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        private int count;
        private readonly int capacity;
        private bool disposed = false;

        public GenericConcurrentFIFO() : this(10) { }

        public GenericConcurrentFIFO(int capacity)
        {
            this.capacity = capacity;
        }

        public int Count => count;

        public void Enqueue(T item)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(GenericConcurrentFIFO<T>));
            queue.Enqueue(item);
            Interlocked.Increment(ref count);
        }

        public void Enqueue(T[] items)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(GenericConcurrentFIFO<T>));
            foreach (var item in items)
            {
                queue.Enqueue(item);
                Interlocked.Increment(ref count);
            }
        }

        public T Dequeue()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(GenericConcurrentFIFO<T>));
            if (queue.TryDequeue(out T result))
            {
                Interlocked.Decrement(ref count);
                return result;
            }
            return default;
        }

        public T[] Dequeue(int length)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(GenericConcurrentFIFO<T>));
            
            // Check if there are enough items in the queue (best-effort check)
            int currentCount = count;
            // With too few items, nothing is taken and an empty array is returned; a length of 0
            // returns a zero-length array.
            if (currentCount < length)
            {
                return Array.Empty<T>();
            }
            
            var result = new T[length];
            int dequeued = 0;
            for (int i = 0; i < length; i++)
            {
                // Another consumer may have drained the queue since the count check; the array is
                // then trimmed to the items actually taken.
                if (!queue.TryDequeue(out T item))
                    break;
                result[dequeued++] = item;
                Interlocked.Decrement(ref count);
            }
            return dequeued == length ? result : result.Take(dequeued).ToArray();
        }

        public void Clear()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(GenericConcurrentFIFO<T>));
            while (queue.TryDequeue(out _))
                Interlocked.Decrement(ref count);
        }

        public void Dispose()
        {
            if (!disposed)
            {
                Clear();
                disposed = true;
            }
        }
    }



    /// <summary>
    /// BlockingCollection uses a ConcurrentQueue by default, so items come out first-in-first-out.
    /// Enqueue waits while capacity items are held, and Dequeue waits until an item arrives.
    /// Neither takes a timeout or a cancellation token.
    /// </summary>
    public class GenericBlockingFIFO<T>
    {
        private readonly BlockingCollection<T> queue;

        public int Count => queue.Count;

        public GenericBlockingFIFO(int capacity = int.MaxValue)
        {
            // BlockingCollection rejects a capacity below 1 with ArgumentOutOfRangeException. The
            // default of int.MaxValue leaves the queue effectively unbounded.
            queue = new BlockingCollection<T>(capacity);
        }

        public void Enqueue(T item)
        {
            queue.Add(item);
        }

        public void Enqueue(T[] items)
        {
            foreach (var item in items)
            {
                queue.Add(item);
            }
        }

        public T Dequeue()
        {
            return queue.Take();
        }

        public T[] Dequeue(int length)
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++)
            {
                // Each Take waits on its own, so this returns only after length items have
                // arrived. Other consumers can take items in between, so the items returned need
                // not have been next to each other in the queue.
                result[i] = queue.Take();
            }
            return result;
        }

        public void Clear()
        {
            while (queue.TryTake(out _)) { }
        }
    }



    /// <summary>
    /// Holds the last Capacity items enqueued: when the buffer is full, each Enqueue overwrites the
    /// oldest item. Every member except Count and Capacity takes the same lock, and Capacity must
    /// be at least 1 for the index arithmetic.
    /// </summary>
    public class GenericCircularBuffer<T>
    {
        private readonly T[] buffer;
        private int head;
        private int tail;
        private int count;

        public int Capacity => buffer.Length;
        public int Count => count;

        private readonly object lockObj = new object();
        
        public GenericCircularBuffer(int capacity)
        {
            buffer = new T[capacity];
        }

        public void Enqueue(T item)
        {
            lock (lockObj)
            {
                buffer[tail] = item;
                tail = (tail + 1) % buffer.Length;
                
                // Worked example: capacity 3 holding A, B, C (head 0, tail 0). Enqueuing D writes
                // slot 0, tail becomes 1 and head moves to 1, so the contents read from head are
                // B, C, D.
                if (count < buffer.Length)
                {
                    count++;
                }
                else
                {
                    // Buffer penuh, overwrite item tertua
                    head = (head + 1) % buffer.Length;
                }
            }
        }

        public void Enqueue(T[] items)
        {
            lock (lockObj)
            {
                foreach (var item in items)
                {
                    // The whole array is added under one lock, so readers never see it half added.
                    buffer[tail] = item;
                    tail = (tail + 1) % buffer.Length;
                    
                    if (count < buffer.Length)
                    {
                        count++;
                    }
                    else
                    {
                        // Buffer penuh, overwrite item tertua
                        head = (head + 1) % buffer.Length;
                    }
                }
            }
        }
        
        public bool TryPeek(out T item)
        {
            lock (lockObj)
            {
                if (count == 0)
                {
                    item = default;
                    return false;
                }
                item = buffer[head];
                return true;
            }
        }

        /// <summary>
        /// Peek item terakhir (recent) tanpa menghapusnya. Return false jika buffer kosong.
        /// </summary>
        public bool TryPeekLast(out T item)
        {
            lock (lockObj)
            {
                if (count == 0)
                {
                    item = default;
                    return false;
                }
                // The newest item sits just before tail. For example, capacity 5, head 3 and count
                // 3 give (3 + 3 - 1) % 5 = 0.
                int lastIndex = (head + count - 1) % buffer.Length;
                item = buffer[lastIndex];
                return true;
            }
        }

        public T Dequeue()
        {
            lock (lockObj)
            {
                if (count == 0)
                    return default;
                
                T item = buffer[head];
                head = (head + 1) % buffer.Length;
                count--;
                return item;
            }
        }

        public T[] Dequeue(int length)
        {
            lock (lockObj)
            {
                if (count < length)
                    return Array.Empty<T>();
                
                T[] result = new T[length];
                for (int i = 0; i < length; i++)
                {
                    result[i] = buffer[head];
                    head = (head + 1) % buffer.Length;
                    count--;
                }
                return result;
            }
        }

        public void Clear()
        {
            lock (lockObj)
            {
                // Only the indices are reset. The array slots keep referring to the old items
                // until they are overwritten.
                head = tail = count = 0;
            }
        }
        
        // Method untuk mendapatkan semua item dari buffer
        public T[] ToArray()
        {
            lock (lockObj)
            {
                // Copies from oldest to newest by walking from head and wrapping around. For
                // example, capacity 4, head 2 and count 3 read slots 2, 3 and 0.
                T[] result = new T[count];
                for (int i = 0; i < count; i++)
                {
                    int index = (head + i) % buffer.Length;
                    result[i] = buffer[index];
                }
                return result;
            }
        }
        
        // Method untuk melihat sample tertentu dari buffer
        public T[] PeekLength(int length)
        {
            lock (lockObj)
            {
                // Uses the same walk as ToArray but stops after the first length items and removes
                // nothing. With too few items it returns an empty array.
                if (count < length)
                    return Array.Empty<T>();
                
                T[] result = new T[length];
                for (int i = 0; i < length; i++)
                {
                    int index = (head + i) % buffer.Length;
                    result[i] = buffer[index];
                }
                return result;
            }
        }
        
        // Method untuk melihat semua data tanpa menghapus (nama lebih jelas)
        public T[] PeekAll()
        {
            return ToArray();
        }
    }
}
