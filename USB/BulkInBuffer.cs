/*
 * Holds one packet slot with a two-semaphore handshake. The filler calls Acquire, fills
 * RequestBuffer and calls SignalProcessTask; the consumer awaits WaitBulkInTask, handles the data
 * and calls Release, which frees the slot and clears both flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace CALVOLOR.D2xx.WinRT.USB {
   class BulkInBuffer : IDisposable {
      byte[] requestBuffer;
      SemaphoreSlim inUseSem = new SemaphoreSlim(1, 1);
      /// <summary>
      /// This starts at 0 with a maximum of 1, so the consumer waits for a signalled fill, and a
      /// second signal before the first is taken throws.
      /// </summary>
      SemaphoreSlim processDataSem = new SemaphoreSlim(0, 1);

      public BulkInBuffer(uint maxPacketSize) {
         this.requestBuffer = new byte[maxPacketSize];
         this.MaxPacketSize = maxPacketSize;
      }
      public byte[] RequestBuffer { get => requestBuffer; set => requestBuffer = value; }

      public uint MaxPacketSize { get; private set; }

      public Task Acquire() {
         var task = this.inUseSem.WaitAsync();
         return task;
      }

      public void Release() {
         this.inUseSem.Release();
         this.InUse = false;
         this.RequiresPurge = false;
      }

      public bool InUse { get; set; }

      public bool RequiresPurge { get; set; }

      public Task WaitBulkInTask() {
         return this.processDataSem.WaitAsync();
      }

      public void SignalProcessTask() {
         this.processDataSem.Release();
      }

      public void Dispose() {
         this.inUseSem.Dispose();
         this.processDataSem.Dispose();
      }
   }
}
