/*
 * Creates the simulated stacker and conveyor-line S7 servers as shared static instances, starts
 * each one, and wires the conveyor's station-reset methods into the stacker's completion
 * callbacks.
 */
using HslCommunication.Profinet.Siemens;

namespace S7VirtualServerConsole
{
    public class Business
    {
        public static StackerCommunicator Communicator;
        public static ConveyorLineCommunicator CommunicatorLine;

        public static void InitStacker(int port,string name,string fileName, string stationFileName)
        {
            Communicator = new StackerCommunicator();
            Communicator.Init(port, name, fileName, stationFileName);
            Communicator.Run();
        }

        public static void InitConveyorLine(int port, string name, string fileName)
        {
            CommunicatorLine = new ConveyorLineCommunicator();
            CommunicatorLine.Init(port, name, fileName);
            CommunicatorLine.Run();
            // Requires InitStacker to run first, because Communicator is dereferenced here;
            // stacker take and put completions then reset or flag conveyor station slots.
            Communicator.TakeFinish = CommunicatorLine.ClearData;
            Communicator.PutFinish = CommunicatorLine.WirteOutSignal;
        }

        
    }
}
