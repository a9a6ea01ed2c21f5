/*
 * Wraps one LNConnection, sends typed request objects to named remote DLL functions and reads a
 * typed response back, and downloads files from the server. Every call counts itself busy for its
 * whole run, opening the connection included, and CloseConnectionAsync waits until no call is busy
 * before closing. DLLParameter turns its Value into XML with XmlSerializer and back. CallInfo and
 * CallResult only fix the root element names of the request and the reply.
 */
using System;
using System.Threading.Tasks;
using Dorveren.LN.WebClient.Dll;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using log4net;

namespace Dorveren.Cloud.Printing.LN
{
    public class LNMessageHandler : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LNMessageHandler));

        private static XmlSerializerNamespaces namespaces;

        public static XmlSerializerNamespaces Namespaces
        {
            get { return LNMessageHandler.namespaces; }
        }

        /// <summary>
        /// Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding its
        /// default xsi and xsd namespace declarations to each serialized value.
        /// </summary>
        static LNMessageHandler()
        {
            namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
        }

        private XmlNode connectionConfig;
        private LNConnection connection;

        /// <summary>
        /// True while a close is waiting or running. A second close call in that time returns at
        /// once, before the first one has finished.
        /// </summary>
        private bool closing = false;
        /// <summary>
        /// Number of calls in progress, changed only through Interlocked so that concurrent calls
        /// can start and end without a lock.
        /// </summary>
        private int busyCounter = 0;

        public LNMessageHandler(XmlNode connectionConfig)
        {
            this.connectionConfig = connectionConfig;
            this.connection = new LNConnection(connectionConfig);
        }

        /// <summary>
        /// This constructor uses an existing connection and leaves connectionConfig null.
        /// </summary>
        public LNMessageHandler(LNConnection connection)
        {
            this.connection = connection;
        }

        public bool IsBusy
        { get { return busyCounter > 0; } }

        public LNConnection Connection
        { get { return connection; } }

        public void StartBusy()
        { System.Threading.Interlocked.Increment(ref busyCounter); }

        public void EndBusy()
        { System.Threading.Interlocked.Decrement(ref busyCounter); }

        /// <summary>
        /// Sends a print message through the remote DLL function; the reply comes back in the
        /// INOUT result parameter.
        /// </summary>
        public virtual async Task<V> SendMessageAsync<T, V>(T request)
            where T : LNRequest
            where V : LNResponse
        {
            // The call is marked busy before the connection is opened, so a close started
            // meanwhile waits for this call.
            StartBusy();
            try
            {
                CallInfo<T> callInfo = new CallInfo<T>(request);
                CallResult<V> callResult = new CallResult<V>() { Scope = ParameterScope.INOUT };
                await connection.OpenConnectionAsync();

                await connection.ExecuteDLLFunctionAsync(
                    "ottrpidllprtitm", "ttrpi.dllprtitm.execute.method",
                    null,
                    callInfo, callResult);
                return callResult.Value;
            }
            finally
            { EndBusy(); }
        }

        /// <summary>
        /// Same flow as SendMessageAsync, but it calls the file-transfer function instead of the
        /// print function.
        /// </summary>
        public virtual async Task<V> SendFileTransferMessageAsync<T, V>(T request)
            where T : LNRequest
            where V : LNResponse
        {
            StartBusy();
            try
            {
                CallInfo<T> callInfo = new CallInfo<T>(request);
                CallResult<V> callResult = new CallResult<V>() { Scope = ParameterScope.INOUT };
                await connection.OpenConnectionAsync();

                await connection.ExecuteDLLFunctionAsync(
                    "ottdllsvcfilexf", "ttdll.svcfilexf.handle.request",
                    null,
                    callInfo, callResult);
                return callResult.Value;
            }
            finally
            { EndBusy(); }
        }

        public async Task<Stream> DownloadFromServerAsync(string filename)
        {
            StartBusy();
            try
            {
                await connection.OpenConnectionAsync();

                // Busy ends once the stream is returned, not when the caller finishes reading it,
                // so a close may proceed while the stream is still in use.
                return await connection.DownloadFromServerAsync(filename);
            }
            finally
            { EndBusy(); }
        }

        public async Task CloseConnectionAsync()
        {
            if (closing) return;
            closing = true;

            // The loop polls every 100 ms with no limit, so a call that never ends keeps the close
            // waiting.
            try
            {
                // wait until busy status is gone
                while (IsBusy)
                { await Task.Delay(100); }

                await connection.CloseConnectionAsync();
            }
            finally
            {
                // Reset, also after a failed close, so that a later close can run again.
                closing = false;
            }
        }

        #region IDisposable

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call has any effect. It does not wait for busy calls the way
        /// CloseConnectionAsync does, and with disposing false only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing && connection != null)
            {
                connection.Dispose();
                connection = null;
            }
            disposed = true;
        }

        #endregion
    }

    public class DLLParameter<T> : XmlParameter
    {
        public T Value { get; set; }

        public DLLParameter(T obj)
        { this.Value = obj; }

        public DLLParameter()
        { }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // A null Value writes only the base parameter content.
            if (this.Value != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T), "");
                serializer.Serialize(writer, this.Value, LNMessageHandler.Namespaces);
            }
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            // Consumes the opening tag of the wrapper element so the serializer starts at the
            // inner value. The matching end tag is not read here.
            reader.ReadStartElement();
            XmlSerializer serializer = new XmlSerializer(typeof(T), "");
            this.Value = (T)serializer.Deserialize(reader);
        }
    }

    [XmlRoot("callInfo")]
    public class CallInfo<T> : DLLParameter<T>
        where T : LNRequest
    {
        public CallInfo()
        { }

        public CallInfo(T obj)
            : base(obj)
        { }
    }

    [XmlRoot("callResult")]
    public class CallResult<T> : DLLParameter<T>
        where T : LNResponse
    {
        public CallResult()
        { }

        public CallResult(T obj)
            : base(obj)
        { }
    }
}
