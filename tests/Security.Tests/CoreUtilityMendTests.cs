/*
 * Covers the failure paths of the core's utility classes. A failing encrypt or decrypt run must
 * still raise its completion event, and ThreadWorker must survive a completion listener that
 * throws. FileHandler must resolve bare file names, throw on short reads and report a full disk.
 * The service client's ping must close its socket when the other side hangs up. The ping test
 * swaps a private static port by reflection, so its class belongs to the MSOPServiceTests
 * collection, whose tests xUnit runs one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AddInCoreAPI.BusinessLogic;
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.Model;
using AddInCoreAPI.Utility;
using Xunit;

namespace Security.Tests
{
    public class CoreUtilityMendTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EncryptServiceManagerTellsItsListenersOfARunThatFails(bool decrypt)
        {
            var manager = new EncryptServiceManager();
            var completed = new ManualResetEventSlim();
            // Both events set the same handle, so the test passes whichever completion event the
            // failing run raises.
            manager.DecryptCompleted += document => completed.Set();
            manager.EncryptCompleted += document => completed.Set();
            DocumentMetaData metaData = CoreTests.NewMetaData();

            if (decrypt)
            {
                // Three bytes are no whole AES block, as in a corrupt document.
                manager.AddDocumentDecrypt(new DocumentModel { MetaData = metaData, EncryptedData = new byte[] { 1, 2, 3 } });
            }
            else
            {
                // The model has no PlainData, which gives the encrypt run nothing to encrypt.
                manager.AddDocumentEncrypt(new DocumentModel { MetaData = metaData });
            }

            // A run that failed without raising its event would leave the handle unset and time
            // out after five seconds.
            Assert.True(completed.Wait(5000));
        }

        [Fact]
        public void ThreadWorkerTakesTheNextRunAfterACompletionListenerThrew()
        {
            var worker = new ThreadWorker();
            var second = new ManualResetEventSlim();
            int runs = 0;
            worker.WorkerCompleted += (sender, eventArg) =>
            {
                // Interlocked keeps the count exact while the handler runs on the worker's thread
                // and the test thread reads it.
                if (Interlocked.Increment(ref runs) == 1)
                {
                    throw new InvalidOperationException("listener failed");
                }
                // A null Error shows the first listener's exception was not carried into the next
                // run's result.
                Assert.Null(eventArg.Error);
                second.Set();
            };

            worker.RunAsyncWorker(1);
            // Waits until the first run has been reported and the worker is idle again, so the
            // second call starts a fresh run instead of overlapping the first. The wait gives up
            // after five seconds either way.
            SpinWait.SpinUntil(() => runs == 1 && !worker.IsBusy, 5000);
            worker.RunAsyncWorker(2);

            Assert.True(second.Wait(5000));
        }

        [Fact]
        public void FileHandlerOpensABareFileNameInTheCurrentFolder()
        {
            // The name has no folder part, so it resolves against the current directory; the
            // finally block deletes the file there.
            string name = "CoreUtilityMend" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var handler = new FileHandler(name, FileMode.Create, FileAccess.ReadWrite))
                {
                    handler.Write(new byte[] { 1, 2, 3 }, 0, 3);
                }
                // Reading the file back through File shows the handler wrote to the same relative
                // path.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(name));
            }
            finally
            {
                File.Delete(name);
            }
        }

        [Fact]
        public void FileHandlerReadOfMoreThanTheFileHoldsThrows()
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "short.bin");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            using (var handler = new FileHandler(path, FileMode.Open, FileAccess.Read))
            {
                // The file holds three bytes but eight are asked for, so the handler throws
                // instead of returning a short count.
                Assert.Throws<EndOfStreamException>(() => handler.Read(new byte[8], 0, 8));
            }
        }

        [Fact]
        public void FileHandlerWriteToAFullDiskThrows()
        {
            // /dev/full answers every write with "no space left on device".
            using (var handler = new FileHandler("/dev/full", FileMode.Open, FileAccess.Write))
            {
                // Every write to /dev/full fails, and a 64 KiB buffer must surface that failure as
                // an IOException.
                Assert.Throws<IOException>(() => handler.Write(new byte[65536], 0, 65536));
            }
        }
    }

    [Collection(MSOPServiceTests.Collection)]
    public class CoreUtilityMendPingTests
    {
        [Fact]
        public void PingWhoseCallFailsClosesItsConnection()
        {
            // A listener on the helper's port that ends the talk before answering.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            listener.Start();
            // tcpPort is a private static field of MSOPServiceClient. Its old value is saved and
            // restored in finally because other tests of the collection read it.
            FieldInfo tcpPort = typeof(MSOPServiceClient).GetField("tcpPort", BindingFlags.Static | BindingFlags.NonPublic);
            object savedPort = tcpPort.GetValue(null);
            try
            {
                tcpPort.SetValue(null, ((IPEndPoint)listener.LocalEndpoint).Port);
                MethodInfo pingService = typeof(MSOPServiceClient).GetMethod("PingService", BindingFlags.Instance | BindingFlags.NonPublic);
                // PingService blocks until the exchange ends, so it runs on a pool thread while
                // this thread plays the server.
                Task<object> ping = Task.Run(() => pingService.Invoke(MSOPServiceTests.NewClient(), null));
                using (Socket accepted = listener.AcceptSocket())
                {
                    accepted.ReceiveTimeout = 5000;
                    // The client's request is read and discarded. Shutdown(Send) then ends the
                    // stream without any answer.
                    accepted.Receive(new byte[4096]);
                    accepted.Shutdown(SocketShutdown.Send);
                    Assert.True(ping.Wait(10000));
                    // A ping whose call failed returns an empty string.
                    Assert.Equal("", ping.Result);
                    // 0 bytes: the client closed its side.
                    Assert.Equal(0, accepted.Receive(new byte[4096]));
                }
            }
            finally
            {
                tcpPort.SetValue(null, savedPort);
                listener.Stop();
            }
        }
    }
}
