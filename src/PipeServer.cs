/*
 * Listens on a background thread for commands from PipeClient on the local named pipe and shuts
 * the application down on "shutdown" with a matching identity. Start launches the thread once per
 * started state; Listen repeats DoListen, serving one connection at a time, and sleeps a second
 * after any error before retrying. Stop clears _started and closes the current stream so a blocked
 * wait ends and the loop exits. _started and _serverStream are shared between the caller's thread
 * and the listener thread.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace TakeCareConnector
{
    class PipeServer
    {
        private const string SecretIdentity = "PIPE-SECRET-PLACEHOLDER";
        private Thread _serverThread;
        /// <summary>
        /// Stream of the current DoListen cycle, kept in a field so Stop can close it from another
        /// thread.
        /// </summary>
        private NamedPipeServerStream _serverStream;

        private bool _started;
        
        public void Start()
        {
            if (_started)
                return;
            _started = true;
            try
            {
                _serverThread = new Thread(Listen);
                _serverThread.IsBackground = true;
                _serverThread.Start();
            }
            catch (ThreadStateException)
            {
            }
            catch (System.OutOfMemoryException)
            {
            }
        }

        public void Stop()
        {
            if (!_started)
                return;
            _started = false;


            _serverStream?.Close();
        }

        private void Listen(object data)
        {
            while (_started)
            {
                try
                {
                    DoListen();
                }
                catch (System.Exception)
                {
                    // Covers errors such as another process already holding the single pipe
                    // instance, or Stop closing the stream mid-wait; the loop retries only while
                    // _started is true.
                    Thread.Sleep(1000);
                }

            }
        }

        private void DoListen()
        {
            // maxNumberOfServerInstances of 1 allows only one server end with this name at a time.
            var s = _serverStream = new NamedPipeServerStream("takecareconnector", PipeDirection.In, 1);
            try
            {
                _serverStream.WaitForConnection();

                using (var sr = new StreamReader(_serverStream, Encoding.UTF8))
                {
                    // Reads until the client closes its end, so one connection carries one
                    // message: "ID;shutdown;\r\n" splits into "ID", "shutdown" and "\r\n".
                    var content = sr.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(content))
                        return;
                    var args = content.Split(';');
                    if (args.Length < 2)
                    {
                        return;
                    }

                    var secret = args[0];
                    // Content whose first item does not equal the identity constant is dropped
                    // without a reply.
                    if (!string.Equals(secret, SecretIdentity, System.StringComparison.InvariantCulture))
                        return;

                    var message = args[1];
                    
                    if (string.Equals("shutdown", message, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Cleared before the shutdown call so Listen exits after this cycle
                        // instead of opening a new pipe.
                        _started = false;
                        ConnectorApplication.Instance.Shutdown();
                    }
                }
            }
            finally
            {
                s?.Dispose();
            }
        }
    }
}
