/*
 * Connects a USB bulk in and out pipe pair to a byte queue. A fetch loop loads each packet into a
 * ring of eight slots, and a processing loop takes them in the same order. It stores the first two
 * bytes of each packet as ModemStatus and appends the rest to a 32768-byte queue, blocking while
 * the queue lacks room. Read waits until the requested byte count is queued or its timeout passes,
 * and Write stores bytes to the out pipe under its own timeout. Nothing is fetched until
 * StartInTask runs.
 */
using CALVOLOR.D2xx;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Usb;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System.Threading;
using ThreadPool = Windows.System.Threading.ThreadPool;
using Windows.UI.Core;


namespace CALVOLOR.D2xx.WinRT.USB {

   sealed class CalvolorBulkChannel : IDisposable, IBulkRequestClass {

      /// <summary>
      /// This is the capacity of the main queue in bytes. A Read asking for more than this is never
      /// satisfied and returns 0 after its timeout.
      /// </summary>
      private const int BUFFER_SIZE = 32768;
      private const int NUMBER_OF_BUFFERS = 8;
      /// <summary>
      /// Each incoming packet starts with this many status bytes, which become ModemStatus rather
      /// than data.
      /// </summary>
      private const int STATUS_PCT_LEN = 2;
      private const int DEADMAN_TIMEOUT = 5000;

      private uint modemStatus;
      private readonly object MainBufferLock = new object();
      private readonly object BulkInLock = new object();

      private bool bulkInFullFlag;
      readonly private UsbBulkInPipe usbBulkIn;
      readonly private UsbBulkOutPipe usbBulkOut;

      readonly private BufferQueue mainBuffer = new BufferQueue(BUFFER_SIZE);
      private CancellationTokenSource cancellationTokenSourceBulkIn = new CancellationTokenSource();
      private CancellationTokenSource cancellationTokenSourceBulkOut = new CancellationTokenSource();
      /// <summary>
      /// Cancelling this ends both loops. Because it is linked into every write's token source, it
      /// also cancels a write in progress.
      /// </summary>
      private CancellationTokenSource cancellationTokenTasks = new CancellationTokenSource();

      /// <summary>
      /// Both loops walk this ring in the same index order, so packets are handled in arrival order
      /// and the fetch loop can run at most eight packets ahead.
      /// </summary>
      BulkInBuffer[] buffers = new BulkInBuffer[NUMBER_OF_BUFFERS];

      /// <summary>
      /// With a maximum count of 1, the processing loop waits on this when the queue is full, and
      /// the BulkInFull setter releases it.
      /// </summary>
      Semaphore bulkInFullSem = new Semaphore(0, 1);

      private Task bulkInTask;
      private Task processBulkInTask;

      private readonly DataReader reader;
      /// <summary>
      /// Auto-reset, and set after each processed packet, so a waiting Read checks the queue again
      /// at once instead of after its 16 ms wait.
      /// </summary>
      EventWaitHandle inRequestComplete = new AutoResetEvent(false);

      public CalvolorBulkChannel([In] UsbBulkInPipe usbBulkIn, [In] UsbBulkOutPipe usbBulkOut) {

         this.usbBulkIn = usbBulkIn;
         this.usbBulkOut = usbBulkOut;

         var inStream = usbBulkIn.InputStream;
         this.reader = new DataReader(inStream);
         // Each load ends with the packet that arrived, so the status bytes of the next packet
         // are not taken as data.
         this.reader.InputStreamOptions = InputStreamOptions.Partial;

         this.ResetBulkInBuffers(usbBulkIn.EndpointDescriptor.MaxPacketSize);

         ushort defTimeout = DEADMAN_TIMEOUT;
         this.ReadTimeout = defTimeout;
         this.WriteTimeout = defTimeout;
      }

      void ResetMainBufferPointers() {

         bool lockTaken = false;

         try {

            Monitor.Enter(this.MainBufferLock, ref lockTaken);

            for(int i = 0; i < NUMBER_OF_BUFFERS; ++i) {
               this.buffers[i] = new BulkInBuffer(this.usbBulkIn.EndpointDescriptor.MaxPacketSize);
            }
         }
         finally {
            if(lockTaken) Monitor.Exit(this.MainBufferLock);
         }
      }

      void ResetBulkInBuffers(uint maxPacketSize) {

         this.ResetMainBufferPointers();

         for(int i = 0; i < NUMBER_OF_BUFFERS; ++i) {
            this.buffers[i] = new BulkInBuffer(maxPacketSize);
         }

      }

      private void BulkInTask() {

         try {
            // Runs on the WinRT thread pool at low priority. The returned IAsyncAction is turned
            // into a Task that observes cancellationTokenTasks.
            this.bulkInTask = ThreadPool.RunAsync(async (source) => {

               int i = 0;

               this.usbBulkIn.FlushBuffer();

               while(!this.cancellationTokenTasks.Token.IsCancellationRequested) {
                  var buf = this.buffers[i];
                  // Waits until the processing loop has released this slot, which happens only
                  // after the slot's previous packet was handled.
                  await buf.Acquire();

                  // StopInTask pauses the loop by holding BulkInLock; it is held around each
                  // fetch, never across an await. Dispose releases it once the tasks are cancelled.
                  // A fetched packet counts as in use until it is processed, so an rx purge marks it.
                  bool fetched;
                  lock(this.BulkInLock) {
                     fetched = !this.cancellationTokenTasks.Token.IsCancellationRequested && IssueBulkIn(buf);
                     buf.InUse = fetched;
                  }

                  if(fetched) {
                     buf.SignalProcessTask();

                     ++i;
                     i %= NUMBER_OF_BUFFERS;
                  }
                  else {
                     // A failed or cancelled fetch ends the loop, with the current slot still
                     // acquired.
                     break;
                  }
               }

            }, WorkItemPriority.Low).AsTask(this.cancellationTokenTasks.Token);
         }
         catch(Exception) {

         }
      }

      private bool IssueBulkIn(BulkInBuffer buf) {

         try {
            // Blocks this pool thread on the load. Partial input lets the load complete with fewer
            // bytes than one maximum packet.
            Task<uint> loadAsyncTask = this.reader.LoadAsync(buf.MaxPacketSize).AsTask(this.cancellationTokenSourceBulkIn.Token);
            uint lenInBuf = loadAsyncTask.Result;

            // A load of 0 or 1 bytes is treated as fatal and returns false, which ends the fetch
            // loop.
            if(lenInBuf < STATUS_PCT_LEN) {
               throw new Exception("Fatal error in bulk in thread.");
            }

            // RequestBuffer is replaced by a new array holding exactly the bytes received, so its
            // length later gives the packet size.
            buf.RequestBuffer = reader.ReadBuffer(lenInBuf).ToArray();
            return true;
         }
         catch(Exception) {
            return false;
         }
      }

      private void ProcessBulkInTask() {
         try {
            this.processBulkInTask = ThreadPool.RunAsync(async (source) => {

               int i = 0;
               while(!this.cancellationTokenTasks.Token.IsCancellationRequested) {
                  var buf = this.buffers[i];
                  await buf.WaitBulkInTask();

                  buf.InUse = true;
                  this.ProcessBulkIn(buf);

                  inRequestComplete.Set();
                  // Releasing the slot after the Set hands it back to the fetch loop. If
                  // ProcessBulkIn is waiting for queue space, neither step happens until Read or
                  // Purge clears BulkInFull.
                  buf.Release();

                  ++i;
                  i %= NUMBER_OF_BUFFERS;
               }

            }, WorkItemPriority.Low).AsTask(this.cancellationTokenTasks.Token);

         }
         catch(Exception) {

         }
      }

      private void ProcessBulkIn(BulkInBuffer buf) {

         try {

            int lenInBuf = buf.RequestBuffer.Length;

            byte[] data = buf.RequestBuffer;

            if(buf.RequiresPurge) {
               buf.RequiresPurge = false;
               return;
            }

            // The first byte is the high byte: status bytes 0x01 and 0x60 give ModemStatus 0x0160.
            this.ModemStatus = (uint)data[0] << 8 | data[1];

            // For example, a 64-byte packet carries 62 data bytes, while a packet holding only the
            // two status bytes updates the status and appends nothing.
            lenInBuf -= STATUS_PCT_LEN;
            if(lenInBuf > 0) {
               ExtractBulkInData(buf, data, (uint)lenInBuf);
            }
         }
         catch(Exception) {
         }
      }

      private void ExtractBulkInData(BulkInBuffer buf, byte[] data, uint count) {
         try {
            // When the queue has no room, this loop waits for a Read or an rx purge to free space
            // and then tries again, unless the purge marked the packet. Only the packet data is
            // appended, starting at offset 2.
            if(this.mainBuffer.FreeSpace < count) {
               this.BulkInFull = true;
               this.bulkInFullSem.WaitOne();
               if(!buf.RequiresPurge) this.ExtractBulkInData(buf, data, count);
            }
            else {
               this.mainBuffer.Append(data, STATUS_PCT_LEN, count);
            }
         }
         catch {
         }
      }

      private uint IssueBulkOut(byte[] data, uint count) {
         try {
            var outStream = usbBulkOut.OutputStream;
            var writer = new DataWriter(outStream);

            var buffer = data.AsBuffer();
            writer.WriteBuffer(buffer, 0, count);

            // Each write gets its own token source, so an earlier timeout or tx purge does not
            // cancel it; Dispose still does.
            this.cancellationTokenSourceBulkOut = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationTokenTasks.Token);
            Task<uint> lenOutBufTask = writer.StoreAsync().AsTask(this.cancellationTokenSourceBulkOut.Token);
            // The write timeout only starts counting after the store has begun. A tx purge
            // cancels the same token source.
            this.cancellationTokenSourceBulkOut.CancelAfter((int)this.WriteTimeout);

            // Blocks until the store ends. A cancel from the timeout, a tx purge or Dispose
            // surfaces as an AggregateException and returns 0 bytes written.
            return lenOutBufTask.Result;
         }
         catch(AggregateException) {
            return 0;
         }
      }

      /// <summary>
      /// The processing loop sets this when the queue lacks room. Read and an rx purge clear it,
      /// which wakes that loop.
      /// </summary>
      private bool BulkInFull {
         get {
            bool lockTaken = false;
            bool ret;

            try {
               Monitor.Enter(this.MainBufferLock, ref lockTaken);

               ret = this.bulkInFullFlag;
            }
            finally {
               if(lockTaken) Monitor.Exit(this.MainBufferLock);
            }

            return ret;
         }

         set {
            bool lockTaken = false;

            try {
               Monitor.Enter(this.MainBufferLock, ref lockTaken);
               // Clearing a set flag releases the semaphore once, so two Reads that both clear it
               // do not release it twice.
               if(!value && this.bulkInFullFlag) this.bulkInFullSem.Release();
               this.bulkInFullFlag = value;
            }
            finally {
               if(lockTaken) Monitor.Exit(this.MainBufferLock);
            }
         }
      }

      public bool StartInTask() {
         this.BulkInTask();
         this.ProcessBulkInTask();
         return true;
      }

      /// <summary>
      /// Enters BulkInLock on the calling thread and returns still holding it, so the fetch loop
      /// waits before its next fetch. RestartInTask must be called on that same thread, because a
      /// Monitor lock is owned by one thread.
      /// </summary>
      public bool StopInTask() {
         Monitor.Enter(this.BulkInLock);

         return true;
      }

      public bool RestartInTask() {

         Monitor.Exit(this.BulkInLock);

         return true;
      }

      public uint QueueStatus {
         get {
            return this.mainBuffer.Count;
         }
      }

      /// <summary>
      /// Polls the queue until length bytes are there or ReadTimeout milliseconds pass. It
      /// therefore returns either length or 0, never a partial count.
      /// </summary>
      public IAsyncOperation<uint> Read([WriteOnlyArray] byte[] buf, uint length) {

         try {
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter((int)this.ReadTimeout);

            return Task<uint>.Run(() => {

               uint bytesRead = 0;

               while(!cts.IsCancellationRequested) {
                  if(this.mainBuffer.Count >= length) {
                     bytesRead = this.mainBuffer.Read(buf, 0, length);
                     break;
                  }
                  // Waits at most 16 ms, or less if a packet is processed meanwhile, before
                  // checking the queue again.
                  this.inRequestComplete.WaitOne(16);
               }

               // After each Read, whether it succeeded or not, a processing loop blocked on a full
               // queue is woken to try again.
               if(this.BulkInFull) {
                  this.BulkInFull = false;
               }

               return bytesRead;
            }, cts.Token).AsAsyncOperation();
         }
         catch {
            return null;
         }
      }

      public IAsyncOperation<uint> Write([ReadOnlyArray] byte[] buf, uint length) {
         // Runs the blocking write on a pool thread. The result is the number of bytes stored, or
         // 0 on a cancel or timeout.
         return Task<uint>.Run(() => this.IssueBulkOut(buf, length)).AsAsyncOperation();
      }

      public uint ModemStatus {
         get {
            bool lockTaken = false;
            uint ret;

            try {
               Monitor.Enter(this.MainBufferLock, ref lockTaken);
               ret = this.modemStatus;

            }
            finally {
               if(lockTaken) Monitor.Exit(this.MainBufferLock);
            }

            return ret;
         }
         private set {
            bool lockTaken = false;

            try {
               Monitor.Enter(this.MainBufferLock, ref lockTaken);
               this.modemStatus = value;

            }
            finally {
               if(lockTaken) Monitor.Exit(this.MainBufferLock);
            }
         }
      }

      /// <summary>
      /// An rx purge marks buffers whose packets are fetched but not yet queued, so their data is
      /// dropped, then empties the main queue. A tx purge cancels a write that is in progress.
      /// </summary>
      public bool Purge(bool rx, bool tx) {

         if(rx) {
            // Waits for any fetch in progress to finish, then keeps further fetches from starting
            // while the slots are marked and the queue is cleared.
            this.StopInTask();

            for(int i = 0; i < NUMBER_OF_BUFFERS; ++i) {
               if(this.buffers[i].InUse) {
                  this.buffers[i].RequiresPurge = true;
               }
            }

            this.mainBuffer.Clear();
            // A processing loop waiting for room is let go; it drops its marked packet.
            this.BulkInFull = false;
            this.RestartInTask();
         }

         if(tx) {
            try {
               this.cancellationTokenSourceBulkOut.Cancel();
            }
            catch(Exception) {
               //Extraneous exception
            }

         }

         return true;
      }

      public bool SetTimeouts(ushort readTimeout, ushort writeTimeout) {

         // Values are in milliseconds. The read timeout applies to Reads started afterwards, and
         // the write timeout applies to each later write.
         this.ReadTimeout = readTimeout;
         this.WriteTimeout = writeTimeout;
         return true;
      }

      private ushort ReadTimeout { get; set; }

      private ushort WriteTimeout { get; set; }

      public void Dispose() {
         // Holding BulkInLock keeps the fetch loop from starting another fetch while everything is
         // cancelled and disposed.
         this.StopInTask();
         this.cancellationTokenSourceBulkIn.Cancel();
         this.cancellationTokenSourceBulkOut.Cancel();
         this.cancellationTokenTasks.Cancel();

         this.mainBuffer.Dispose();
         this.bulkInFullSem.Dispose();
         // Releasing the lock lets the fetch loop reach the cancelled token and end.
         this.RestartInTask();
      }

   }
}
