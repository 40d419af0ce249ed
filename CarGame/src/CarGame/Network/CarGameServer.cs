/*
 * Implements a client for a length-prefixed JSON protocol over TLS, run as a Unity component.
 * Connect opens a TCP connection, authenticates TLS on a pool thread and publishes the stream.
 * SendObject and ReceiveObject then frame and unframe messages, each with a 4-byte big-endian
 * length header. Network completions run on background threads and never call user code directly:
 * they push actions into a locked queue that Update drains on the main thread. Disconnect tears
 * down the stream and socket and discards any queued callbacks.
 */
using UnityEngine;
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Boomlagoon.JSON;

namespace CarGame.Network
{
    /// <summary>
    /// This implementation of the server sends all requests on background threads.
    /// Callbacks are always invoked on the main thread.
    /// </summary>
    public class CarGameServer : MonoBehaviour, ICarGameServer
    {
        /// <summary>
        /// As public fields of a MonoBehaviour these are serialized by Unity; Connect and the TLS
        /// handshake both read Hostname, and Port is passed to BeginConnect.
        /// </summary>
        public string Hostname;
        public int Port;
        private const int DefaultTimeoutInMilliseconds = 100000;
        /// <summary>
        /// Read when a new SslStream is created in Connect, so a value set by SetTimeout also
        /// applies to later connections.
        /// </summary>
        private int currentTimeoutInMilliseconds = DefaultTimeoutInMilliseconds;

        private TcpClient tcpClient = null;
        private SslStream sslStream = null;
        /// <summary>
        /// Chooses the address family for the next TcpClient; Connect flips it after a failure so
        /// that attempts alternate between IPv4 and IPv6 before an error is reported.
        /// </summary>
        private bool useIpV6 = false;
        /// <summary>
        /// Tail of a chain of continuations; each SendObject appends one write, so frames go out
        /// one at a time in call order.
        /// </summary>
        private Task writeChain = Task.CompletedTask;

        private enum ReadingState { Header, Content };

        /// <summary>
        /// Filled from background threads through QueueOnMainThread and drained by Update; every
        /// access takes workLock.
        /// </summary>
        private Queue<Action> work;
        private readonly object workLock = new object();

        public CarGameServer()
        {

        }

        /// <summary>
        /// Frames a message as its UTF-8 bytes preceded by their length in big-endian order, e.g. a
        /// 300-byte body gets header bytes 0, 0, 1, 44.
        /// </summary>
        public static byte[] CreateProtocolMessage(JSONObject obj)
        {
            var messageAsString = obj.ToString();
            var byteData = Encoding.UTF8.GetBytes(messageAsString);

            //prepend the message with a 4 byte header giving the message length
            var toSend = new byte[byteData.Length + 4];
            toSend[0] = (byte)(byteData.Length >> 24);
            toSend[1] = (byte)(byteData.Length >> 16);
            toSend[2] = (byte)(byteData.Length >> 8);
            toSend[3] = (byte)(byteData.Length);
            Buffer.BlockCopy(byteData, 0, toSend, 4, byteData.Length);

            return toSend;
        }

        /// <summary>
        /// Used as the SslStream validation callback; it starts from whether any error other than
        /// chain errors is present, and if the chain has a status other than unknown revocation, it
        /// rebuilds the chain with online revocation checks and fails when that rebuild fails.
        /// </summary>
        public static Boolean ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A missing certificate or a name that does not match is never accepted; chain errors
            // other than an unknown revocation status must also fail a rebuilt chain.
            var valid = (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                for (var index = 0; index < chain.ChainStatus.Length; index++)
                {
                    if (chain.ChainStatus[index].Status != X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        // These settings change the chain passed in before it is rebuilt, and they
                        // are set again for each status entry that qualifies.
                        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreEndRevocationUnknown;

                        // Build needs an X509Certificate2, so a plain X509Certificate is wrapped
                        // in one.
                        var certificate2 = certificate as X509Certificate2;
                        if (certificate2 == null)
                        {
                            certificate2 = new X509Certificate2(certificate);
                        }
                        var isValid = chain.Build(certificate2);
                        if (!isValid)
                        {
                            valid = false;
                        }
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Shared AsyncCallback for the Begin/End calls: each call site passes its closure as the
        /// async state, and this method invokes it with the completed result.
        /// </summary>
        private static void ResultCallback(IAsyncResult result)
        {
            ((Action<IAsyncResult>)result.AsyncState)(result);
        }

        public void Awake()
        {
            work = new Queue<Action>();
        }

        /// <summary>
        /// Runs once per frame on the main thread and is the only place where queued callbacks run.
        /// </summary>
        public void Update()
        {
            Action[] queuedActions;
            lock (workLock)
            {
                if (work.Count == 0)
                {
                    return;
                }

                // The queue is copied and emptied under the lock, and the actions then run outside
                // it; this means a callback can queue more work without deadlocking, and that work
                // runs on the next frame.
                queuedActions = new Action[work.Count];
                work.CopyTo(queuedActions, 0);
                try
                {
                    work.Clear();
                }
                catch (Exception e)
                {
                    Debug.LogError("Unexpected error while clearing car game server queue. Will reset the queue. Error was: " + e);
                    work = new Queue<Action>();
                }
            }

            //dispatch back to the unity thread
            foreach (var action in queuedActions)
            {
                // Each action is isolated so that one failing callback does not stop the rest of
                // the batch.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogError("CarGameServer callback failed: " + e);
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Creates the socket synchronously and then connects and authenticates asynchronously;
        /// callback or errorCallback is delivered on the main thread once Update runs.
        /// </summary>
        public void Connect(Action callback, Action<Exception> errorCallback)
        {
            // Loops only while the IPv4 constructor fails; after one IPv4 failure it tries IPv6,
            // and an IPv6 failure reports the error at once and resets the flag.
            while (tcpClient == null)
            {
                if (!useIpV6)
                {
                    try
                    {
                        tcpClient = new TcpClient(AddressFamily.InterNetwork);
                        tcpClient.NoDelay = true;
                    }
                    catch (SocketException se)
                    {
                        Debug.LogWarning("Failed instantiating TCP client for IPv4. Trying IPv6. Error was: " + se);
                        useIpV6 = true;
                    }
                }
                else
                {
                    try
                    {
                        tcpClient = new TcpClient(AddressFamily.InterNetworkV6);
                        tcpClient.NoDelay = true;
                    }
                    catch (SocketException se)
                    {
                        useIpV6 = false;
                        Debug.LogWarning("Failed instantiating TCP client for IPv6. Giving up. Error was: " + se);
                        errorCallback(se);
                        return;
                    }
                }
            }
            // Captured so that the completion works on the client it started with even if
            // tcpClient is replaced or cleared meanwhile.
            var currentTcpClient = tcpClient;

            // Runs on a thread-pool thread, so the blocking TLS handshake below does not hold up
            // the main thread.
            Action<IAsyncResult> resultCallback = delegate (IAsyncResult result)
            {
                try {
                    if (currentTcpClient != tcpClient)
                    {
                        QueueOnMainThread(() =>
                        {
                            Debug.LogWarning("connection callback was triggered with another tcpClient than it was created for.");
                        });
                    }
                    currentTcpClient.EndConnect(result);

                    var newSslStream = new SslStream(currentTcpClient.GetStream(), false, ValidateRemoteCertificate, null);
                    
                    newSslStream.ReadTimeout = currentTimeoutInMilliseconds;
                    newSslStream.WriteTimeout = 5000;
                    
                    newSslStream.AuthenticateAsClient(Hostname);

                    // The stream is published only on the main thread, just before the caller is
                    // told the connection is ready.
                    QueueOnMainThread(() =>
                    {
                        sslStream = newSslStream;
                        callback();
                    });
                }
                catch (Exception e)
                {
                    // On the first failure the whole connect is retried with the other address
                    // family; a failure after the switch reports the error and leaves the next
                    // attempt on IPv4.
                    Disconnect();
                    if (!useIpV6)
                    {
                        useIpV6 = true;
                        QueueOnMainThread(delegate ()
                        {
                            Connect(callback, errorCallback);
                        });
                    }
                    else
                    {
                        useIpV6 = false;
                        QueueOnMainThread(() =>
                        {
                            errorCallback(e);
                        });
                    }
                }
            };
            try
            {
                Debug.LogFormat("Connecting to server {0}:{1}.", Hostname, Port);
                currentTcpClient.BeginConnect(Hostname, Port, ResultCallback, resultCallback);
            }
            catch (Exception e)
            {
                errorCallback(e);
            }
        }

        /// <summary>
        /// Clearing the queue drops every callback not yet delivered, including results of sends,
        /// reads or connects still in flight.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Debug.LogFormat("Disconnecting from server {0}:{1}.", Hostname, Port);
                lock (workLock)
                {
                    work.Clear();
                }

                if (sslStream != null)
                {
                    sslStream.Close();
                    sslStream = null;
                }

                if (tcpClient != null)
                {
                    // Inform server that we intend to disconnect
                    if (tcpClient.Connected)
                    {
                        var stream = tcpClient.GetStream();
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }

                    tcpClient.Close();
                    tcpClient = null;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Could not disconnect from " + Hostname + ": " + e);
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Fails at once if no connection has been published; otherwise the frame is built on the
        /// caller's thread and written later on a pool thread.
        /// </summary>
        public void SendObject(JSONObject obj, Action callback, Action<Exception> errorCallback)
        {
            var currentSslStream = sslStream;
            if (currentSslStream == null)
            {
                errorCallback(new IOException("Could not send network message because connection is down."));
                return;
            }
            var toSend = CreateProtocolMessage(obj);

            // Always writes to the stream captured at call time; if the connection was reset
            // meanwhile it only logs a warning and still attempts the write.
            Action<IAsyncResult> resultCallback = delegate (IAsyncResult result)
            {
                try
                {
                    if (sslStream != currentSslStream)
                    {
                        QueueOnMainThread(() =>
                        {
                            Debug.LogWarning("sslStream har been reset since SendObject call was made.");
                        });
                    }
                    // This synchronous write throws if another write is still pending on the
                    // stream, so it must only run from within writeChain.
                    currentSslStream.Write(toSend, 0, toSend.Length);
                    QueueOnMainThread(callback);
                }
                catch (Exception e)
                {
                    QueueOnMainThread(() =>
                    {
                        errorCallback(e);
                    });
                }
            };
            try
            {
                // SslStream refuses a write while another is pending, so each frame is written after the one before.
                writeChain = writeChain.ContinueWith(resultCallback);
            }
            catch (Exception e)
            {
                QueueOnMainThread(() =>
                {
                    errorCallback(e);
                });
            }
        }


        /// <summary>
        /// Reads exactly one frame: first the 4-byte header, then a buffer of the length it gives;
        /// it must be called again for each further message.
        /// </summary>
        public void ReceiveObject(Action<JSONObject> callback, Action<Exception> errorCallback)
        {
            var readBuffer = new byte[4];
            ReadData(readBuffer, 0, ReadingState.Header, callback, errorCallback);
        }

        /// <summary>
        /// Issues a read for the bytes still missing from readBuffer and calls itself until the
        /// buffer is full, e.g. a header read that returns 3 bytes sets the offset to 3 and asks
        /// for 1 more.
        /// </summary>
        private void ReadData(byte[] readBuffer, int readBufferOffset, ReadingState state, Action<JSONObject> callback, Action<Exception> errorCallback)
        {
            var currentSslStream = sslStream;
            Action<IAsyncResult> resultCallback = delegate (IAsyncResult result)
            {
                try
                {
                    if (sslStream != currentSslStream)
                    {
                        QueueOnMainThread(() =>
                        {
                            Debug.LogWarning(new Exception("sslStream har been reset since ReadData call was made."));
                        });
                    }
                    if (currentSslStream == null)
                    {
                        QueueOnMainThread(() =>
                        {
                            errorCallback(new Exception("sslStream is null, probably disconnected."));
                        });
                        return;
                    }
                    var totalRead = currentSslStream.EndRead(result);
                    // A read that returns zero bytes is reported to the caller as a read timeout,
                    // and reading stops.
                    if (totalRead == 0)
                    {
                        QueueOnMainThread(() =>
                        {
                            errorCallback(new TimeoutException("Server read timeout"));
                        });
                        return;
                    }
                    readBufferOffset += totalRead;
                    if (readBufferOffset < readBuffer.Length)
                    {
                        ReadData(readBuffer, readBufferOffset, state, callback, errorCallback);
                    }
                    else
                    {
                        switch (state)
                        {
                            case ReadingState.Header:
                                // Rebuilds the big-endian length that CreateProtocolMessage wrote;
                                // header bytes 0, 0, 1, 44 give 300, so 300 more bytes are read
                                // into a new buffer.
                                var contentLength = (readBuffer[0] << 24) | (readBuffer[1] << 16) | (readBuffer[2] << 8) | (readBuffer[3]);
                                var contentReadBuffer = new byte[contentLength];
                                ReadData(contentReadBuffer, 0, ReadingState.Content, callback, errorCallback);
                                break;
                            case ReadingState.Content:
                                var jsonString = System.Text.UTF8Encoding.UTF8.GetString(readBuffer, 0, readBuffer.Length);
                                JSONObject readObject = null;
                                // An empty body passes a null object to the callback, while
                                // unparseable text is reported through errorCallback.
                                if (!string.IsNullOrEmpty(jsonString))
                                {
                                    readObject = JSONObject.Parse(jsonString);
                                    if (readObject == null)
                                    {
                                        throw new ArgumentException("Could not parse JSON string for content in CarGameServer.ReadData. JSON string was: " + jsonString);
                                    }
                                }
                                QueueOnMainThread(() =>
                                {
                                    callback(readObject);
                                });
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    QueueOnMainThread(() =>
                    {
                        Debug.Log("Error reading data. Going to call error callback. Error was: " + e);
                        errorCallback(e);
                    });
                }
            };
            try
            {
                // A missing stream stops reading with only a log message; errorCallback is not
                // called on this path.
                if (currentSslStream == null)
                {
                    QueueOnMainThread(() =>
                    {
                        Debug.Log("Stopped reading, probably disconnected.");
                    });
                    return;
                }
                // Only the unfilled part of the buffer is requested, so partial reads accumulate
                // in place.
                currentSslStream.BeginRead(readBuffer, readBufferOffset, readBuffer.Length - readBufferOffset, ResultCallback, resultCallback);
            }
            catch (Exception e)
            {
                QueueOnMainThread(() =>
                {
                    errorCallback(e);
                });
            }
        }

        /// <summary>
        /// The only way background code reaches the main thread; the queued action runs on the next
        /// Update.
        /// </summary>
        private void QueueOnMainThread(Action action)
        {
            lock (workLock)
            {
                work.Enqueue(action);
            }
        }

        /// <summary>
        /// Saved for streams created later and also applied to the current stream, so an
        /// in-progress connection picks it up at once.
        /// </summary>
        public void SetTimeout(int timeoutInMilliseconds)
        {
            currentTimeoutInMilliseconds = timeoutInMilliseconds;
            if (sslStream != null)
            {
                sslStream.ReadTimeout = timeoutInMilliseconds;
            }
        }

        /// <summary>
        /// Undoes SetTimeout for both the live stream and future connections.
        /// </summary>
        public void RestoreDefaultTimeout()
        {
            currentTimeoutInMilliseconds = DefaultTimeoutInMilliseconds;
            if (sslStream != null)
            {
                sslStream.ReadTimeout = DefaultTimeoutInMilliseconds;
            }
        }
    }
}
