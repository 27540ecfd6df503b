/*
 * Simulates a conveyor line as a Siemens S7 server where each station owns a 50-byte slot at
 * offset (code - 101) * 50 in both DB80 and DB90. Init starts the server, adds both blocks, loads
 * the station lists from JSON and resets every slot, so it must precede Run. Run then loops on a
 * background task, passing a DeviceCommand along the OutRoute stations whenever the next one is
 * empty. ClearData and WirteOutSignal rewrite one slot and are also reached from the stacker
 * through Business.
 */
using HslCommunication.Core;
using HslCommunication.Profinet.Siemens;
using Newtonsoft.Json;
using S7VirtualServerConsole;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace S7VirtualServerConsole
{
    public class ConveyorLineCommunicator
    {
        public SiemensS7Server s7NetServer;
        private string ReadDBBlock = "DB80";
        private string WriteDBBlock = "DB90";
        public List<CLStation> CLStations;
        private string name;
        public void Init(int port, string name, string fileName)
        {
            s7NetServer = new SiemensS7Server();
            s7NetServer.ServerStart(port, true);

            this.name = name;

            int readDBNumber = Convert.ToInt32(ReadDBBlock.Substring(2));
            s7NetServer.AddDbBlock(readDBNumber);
            int writeDBNumber = Convert.ToInt32(WriteDBBlock.Substring(2));
            s7NetServer.AddDbBlock(writeDBNumber);

            var FileD = ReadFile(AppDomain.CurrentDomain.BaseDirectory + fileName);
            CLStations = JsonConvert.DeserializeObject<List<CLStation>>(FileD);
           

            ClearAllData();
        }

        public void Run()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    
                    List<Task> tasks = new List<Task>();

                    // Requires an entry with Type "OutRoute"; its station order is the direction
                    // in which material moves.
                    var staions = CLStations.FirstOrDefault(x => x.Type == "OutRoute").Stations;
                    // Each pass handles the pair (i, i + 1), so n stations give n - 1 transfers.
                    for(int i = 0; i < staions.Count - 1; i++)
                    {
                        if (i==0)
                        {
                            // Station 101 maps to offset 0, and station 103 maps to offset 100.
                            var offsetSrc = (staions[0] - 101) * 50;
                            var resWriteSrc=s7NetServer.ReadCustomer<DeviceCommand>(WriteDBBlock+"."+ offsetSrc.ToString());
                            var resReadSrc=s7NetServer.ReadCustomer<DeviceCommand>(ReadDBBlock+"."+ offsetSrc.ToString());
                           var readSrc=resReadSrc.Content;
                            var writeSrc=resWriteSrc.Content;
                            // Signal 4 in both blocks at the first station starts a transfer: it
                            // becomes 5 there, the state the pair tasks move onward.
                            if (writeSrc.InteractiveSignal == 4 && readSrc.InteractiveSignal==4)
                            {
                                writeSrc.InteractiveSignal = 5;
                                s7NetServer.WriteCustomer<DeviceCommand>(ReadDBBlock + "." + offsetSrc.ToString(),writeSrc);
                                s7NetServer.WriteCustomer<DeviceCommand>(WriteDBBlock + "." + offsetSrc.ToString(), writeSrc);
                            }
                        }
                        // Copied so each closure keeps its own index instead of the loop
                        // variable's later value.
                        var temp = i;
                        //异步传递物料
                        var task=Task.Run(() =>
                        {
                            var nextOffset =(staions[temp+1]-101)*50;
                            var currentOffset = (staions[temp] - 101) * 50;
                            var dataNext = s7NetServer.ReadCustomer<DeviceCommand>(ReadDBBlock + "." + nextOffset.ToString()).Content;
                            var Srcdev = s7NetServer.ReadCustomer<DeviceCommand>(ReadDBBlock + "." + currentOffset.ToString()).Content;
                            // The tasks are not awaited, so several pairs may move in the same
                            // pass.
                            if (dataNext.InteractiveSignal == 0 && Srcdev.InteractiveSignal == 5)
                            {
                                Console.WriteLine(nextOffset);
                                DeviceCommand tartgetDev = new DeviceCommand()
                                {
                                    InteractiveSignal = 5,
                                    Barcode = Srcdev.Barcode,
                                    TargetAddress = Srcdev.TargetAddress,
                                    TaskNum = Srcdev.TaskNum
                                };
                                
                                // For the last pair, the end station gets signal 6 and is reset 8
                                // seconds later on its own task.
                                if (temp == staions.Count - 2)
                                {
                                    tartgetDev.InteractiveSignal = 6;
                                    int nextStation = staions[temp + 1];
                                    Task.Run(() =>
                                    {
                                        Thread.Sleep(8000);
                                        ClearData(nextStation);
                                    });
                                }

                                s7NetServer.WriteCustomer<DeviceCommand>(ReadDBBlock + "." + nextOffset.ToString(), tartgetDev); 
                                // After a random 500–999 ms delay, the current slot's
                                // InteractiveSignal is zeroed, and then the whole slot is reset.
                                Thread.Sleep(new Random().Next(500,1000));
                                s7NetServer.Write(ReadDBBlock + "." + currentOffset.ToString(),(short)0);
                                ClearData(staions[temp]);
                            }

                        });
                    }

                    Thread.Sleep(2000);
                    //随机等待时间
                    Random random = new Random();
                    // Next(1, 2) always returns 1 because the upper bound is exclusive, so each
                    // pass waits 2 + 1 = 3 seconds.
                    int waitTime = random.Next(1, 2);
                    Thread.Sleep(waitTime * 1000);
                }

            });
        }
        public void ClearAllData()
        {
          

            byte item = 0;
            // The 1000 bytes are 20 slots of 50 written from offset 0, so only codes 101 to 120
            // fit.
            var dataCL = Enumerable.Repeat<byte>(item, 1 * 50 * 20).ToArray();

            for(int i = 0; i < CLStations.Count; i++)
            {
                CLStation temp = CLStations[i];
                for(int j = 0; j < temp.Stations.Count; j++)
                {
                    int code = temp.Stations[j];
                    // Byte 2 begins Barcode, after the 2-byte InteractiveSignal; 26 is the string
                    // capacity that ToSource writes there.
                    dataCL[(code - 101) * 50 + 2] = 26;
                }
            }
            s7NetServer.Write(ReadDBBlock + "." + (0).ToString(), dataCL);
            s7NetServer.Write(WriteDBBlock + "." + 0.ToString(), dataCL);


        }

        public void ClearData(int code)
        {
            byte item = 0;
            var data = Enumerable.Repeat<byte>(item, 1 * 50).ToArray();
            data[2] = 26;

            // Code 105 writes at offset 200 in both blocks.
            s7NetServer.Write(ReadDBBlock + "." + ((code - 101) * 50).ToString(), data);
            s7NetServer.Write(WriteDBBlock + "." + ((code - 101) * 50).ToString(), data);

        }
        public void WirteOutSignal(int code)
        {
            byte item = 0;
            var data = Enumerable.Repeat<byte>(item, 1 * 50).ToArray();
            // Byte 1 is the low byte of the big-endian InteractiveSignal, so the slot reads back
            // with signal 4.
            data[1] = 4;
            data[2] = 26;
            s7NetServer.Write(ReadDBBlock + "." + ((code - 101) * 50).ToString(), data);
            s7NetServer.Write(WriteDBBlock + "." + ((code - 101) * 50).ToString(), data);

        }
        public static string ReadFile(string Path)
        {
            string s = "";
            // A missing file yields a fixed marker string instead of an exception, so callers must
            // compare against it.
            if (!File.Exists(Path))
                s = "不存在相应的目录";
            else
            {
                StreamReader f2 = new StreamReader(Path, Encoding.UTF8);
                s = f2.ReadToEnd();
                f2.Close();
                f2.Dispose();
            }
            return s;
        }




    }

    public class CLStation
    {
        public string Type { get; set; }
        public List<int> Stations { get; set; }

    }
    public class CLStation2
    {
        public string Type { get; set; }
        public string Stations { get; set; }

    }
}
