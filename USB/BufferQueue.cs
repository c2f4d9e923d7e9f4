/*
 * Keeps a fixed-size circular byte queue. Append writes at tail and Read takes from head, both
 * wrapping modulo size, while count holds the number of bytes stored. Appends and reads lock
 * separate mutexes, so one of each can run at once, and only the shared count update takes the
 * third mutex. Both calls are all or nothing: Append throws if the data does not fit, and Read
 * returns 0 unless the whole length is queued.
 */
using System;
using System.Threading;


namespace CALVOLOR.D2xx.WinRT.USB {

   class BufferQueue : IDisposable {

      byte[] buff;
      uint head;
      uint tail;
      uint size;
      /// <summary>
      /// This is needed besides head and tail, because those two are equal both when the queue is
      /// empty and when it is full.
      /// </summary>
      volatile uint count;

      Mutex appendMutex;
      Mutex readMutex;
      Mutex countMutex;

      public BufferQueue(uint size) {

         this.appendMutex = new Mutex();
         this.readMutex = new Mutex();
         this.countMutex = new Mutex();

         this.buff = new byte[size];
         this.size = size;
         this.head = this.tail = this.count = 0;
      }

      public uint Count {
         get => count;
      }

      public uint Size {
         get => size;
      }

      public uint FreeSpace {
         get => size - count;
      }

      public void Append(byte[] data) {
         this.Append(data, 0, (uint)data.Length);
      }

      public void Append(byte[] data, uint offset, uint length) {

         this.appendMutex.WaitOne();

         // The check runs before any byte is copied, so unread data is never overwritten, and
         // the mutex is let go before it throws.
         if(length > this.FreeSpace) {
            this.appendMutex.ReleaseMutex();
            throw new Exception("Buffer overflow error.");
         }

         // Indexes wrap modulo size. For example, with size 8, tail 6 and length 4, the loop
         // writes slots 6, 7, 0 and 1 and leaves tail at 2.
         for(int i = 0; i < length; ++i) {
            this.buff[(i + this.tail) % this.size] = data[i + offset];
         }
         this.tail = (length + this.tail) % this.size;

         // count changes only under countMutex, because Read subtracts from it while this writer
         // adds to it.
         this.countMutex.WaitOne();
         this.count += length;
         this.countMutex.ReleaseMutex();

         this.appendMutex.ReleaseMutex();
      }

      public uint Read(byte[] data) {
         return this.Read(data, 0, (uint)data.Length);
      }

      public uint Read(byte[] data, uint offset, uint length) {

         bool locked = false;
         try {
            uint cnt = 0;
            locked = this.readMutex.WaitOne();

            // Asking for more than is queued returns 0 and changes nothing. A length of 0 also
            // returns 0.
            if(length > this.count) {
               this.readMutex.ReleaseMutex();
               return 0;
            }

            cnt = length;

            for(int i = 0; i < length; ++i) {
               data[i + offset] = this.buff[(i + this.head) % this.size];
            }
            this.head = (cnt + this.head) % this.size;

            this.countMutex.WaitOne();
            this.count -= cnt;
            this.countMutex.ReleaseMutex();

            this.readMutex.ReleaseMutex();

            return cnt;
         }
         catch {
            // A failed copy lets the mutex go, so later reads are not blocked.
            if(locked) this.readMutex.ReleaseMutex();
            return 0;
         }
      }

      public void Clear() {
         // All three mutexes are taken in the same order as in Dispose, so any Append or Read in
         // progress finishes before the indexes are reset.
         this.readMutex.WaitOne();
         this.appendMutex.WaitOne();
         this.countMutex.WaitOne();

         this.head = 0;
         this.tail = 0;
         this.count = 0;

         this.countMutex.ReleaseMutex();
         this.appendMutex.ReleaseMutex();
         this.readMutex.ReleaseMutex();
      }

      public void Dispose() {
         try {
            this.readMutex.WaitOne();
            this.appendMutex.WaitOne();
            this.countMutex.WaitOne();

            this.countMutex.ReleaseMutex();
            this.appendMutex.ReleaseMutex();
            this.readMutex.ReleaseMutex();

            this.readMutex.Dispose();
            this.appendMutex.Dispose();
            this.countMutex.Dispose();
         }
         catch {
         }
      }

   }
}
