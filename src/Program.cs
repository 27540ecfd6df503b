/*
 * Reads the two listening ports from ServerConfig.json, then starts the stacker server before the
 * conveyor server, which hooks into it.
 */
using System;
using Newtonsoft.Json;
using HslCommunication.Profinet.Siemens;
using HslCommunication.Core;
using HslCommunication;

namespace S7VirtualServerConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            string ConfigJson = StackerCommunicator.ReadFile(AppDomain.CurrentDomain.BaseDirectory + "ServerConfig.json");
            // An empty read or the missing-file marker is only reported; parsing is still
            // attempted below.
            if (string.IsNullOrEmpty(ConfigJson))
            {
                Console.WriteLine("ServerConfig.json文件未读取到信息");

            }else if (ConfigJson == "不存在相应的目录")
            {
                Console.WriteLine("ServerConfig.json文件未找到");
            }
            try
            {
                var ServerConfig = JsonConvert.DeserializeObject<ServerConfig>(ConfigJson);
               

                Business.InitStacker(ServerConfig.StackerPort, "SC1", "SCDBConfig.json", "SCStationConfig.json");
                Business.InitConveyorLine(ServerConfig.ConveyorPort, "CL1", "CLStationConfig.json");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // Blocks the main thread so the servers' background tasks keep running until Enter is
            // pressed.
            Console.ReadLine();
        }

    }
}
