/*
 * Commands sent on the server's control channel (/altws/desktop). Json.NET serialises them as they
 * are: {"commandName":name} alone, or with the parameters under "data", for example
 * {"commandName":"changePort","data":{"port":13001}} or
 * {"commandName":"disconnectDriver","data":{"param1":driverId,"param2":appId}}.
 */
namespace AltTesterDesktop.Utils
{
    public class Command<T>
    {
        public T commandName;

        public Command(T commandName)
        {
            this.commandName = commandName;
        }
    }

    public class Command<T1, T2> : Command<T1>
    {
        public T2 data;

        public Command(T1 commandName, T2 data) : base(commandName)
        {
            this.data = data;
        }
    }

    public class ChallengeCommand<T1, T2> : Command<T1>
    {
        public T2 nonce;

        public ChallengeCommand(T1 commandName, T2 nonce) : base(commandName)
        {
            this.nonce = nonce;
        }
    }

    /// <summary>Two values in order; the command names what each one is.</summary>
    public class Param<T1, T2>
    {
        public T1 param1;
        public T2 param2;

        public Param(T1 param1, T2 param2)
        {
            this.param1 = param1;
            this.param2 = param2;
        }
    }

    public class PortParam<T>
    {
        public T port;

        public PortParam(T port)
        {
            this.port = port;
        }
    }

    public class AppIdParam<T>
    {
        public T appId;

        public AppIdParam(T appId)
        {
            this.appId = appId;
        }
    }
}
