// Stand-in for the Core daemon, the server that starts and commands the workers, which can't be had
// here. It serves IRemoteMessage on the IPC port SelmevexCoreDaemon and prints each message; given a
// pipe name, it serves that named pipe too and prints each progress line.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.RemotingSupport;

namespace CoreDaemonStandIn
{
    public class MessagePrinter : MarshalByRefObject, IRemoteMessage
    {
        public void RunMessage(Guid processId, ProcessStatusMessage topic, string message)
        {
            Console.WriteLine("RunMessage {0} {1}: {2}", processId, topic, message);
        }

        public void LogMessage(Guid runId, LoggingLevel level, string topic, string message)
        {
            Console.WriteLine("LogMessage {0} {1} {2}: {3}", runId, level, topic, message);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            ChannelServices.RegisterChannel(new IpcServerChannel("SelmevexCoreDaemon"), false);
            RemotingServices.Marshal(new MessagePrinter(), "ProcessMessage.rem");
            Console.WriteLine("Serving ipc://SelmevexCoreDaemon/ProcessMessage.rem");
            while (args.Length == 0)
                Thread.Sleep(Timeout.Infinite);

            while (true)
            {
                using (var pipe = new NamedPipeServerStream(args[0]))
                {
                    pipe.WaitForConnection();
                    using (var reader = new StreamReader(pipe))
                    {
                        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                            Console.WriteLine("Progress " + line);
                    }
                }
            }
        }
    }
}
