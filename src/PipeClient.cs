/*
 * Sends one command to a running instance over the local named pipe that PipeServer reads,
 * prefixed with the identity constant the server compares. It returns true once the line has been
 * written, and false if no server accepts the connection within 5 seconds or any write fails.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace TakeCareConnector
{
    internal class PipeClient
    {
        private const string SecretIdentity = "PIPE-SECRET-PLACEHOLDER";

        public static bool TrySend( string message)
        {
            NamedPipeClientStream pipe = null;
            try
            {
                pipe = new NamedPipeClientStream(".", "takecareconnector",
                    PipeDirection.Out, PipeOptions.None,
                    TokenImpersonationLevel.None);

                pipe.Connect(5000);
                using (var sw = new StreamWriter(pipe, Encoding.UTF8))
                {
                    // Written as identity;message; so that after the server splits on ';' the
                    // message is the second item, free of the line break WriteLine adds after the
                    // final ';'. Disposing the writer closes the pipe, which lets the server's
                    // ReadToEnd finish.
                    sw.WriteLine(SecretIdentity + ";" + message + ";");
                }
                return true;
            }
            catch (Exception)
            {
                
            }
            finally
            {
                pipe?.Close();
            }
            return false;
        }
    }
}
