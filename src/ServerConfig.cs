/*
 * Holds the listening ports for the stacker and conveyor S7 servers.
 */
namespace S7VirtualServerConsole
{
    public class ServerConfig
    {
        public int StackerPort { get; set; }
        public int ConveyorPort { get; set; }
    }
}
