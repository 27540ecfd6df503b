/*
 * Runs the whole program in-process and tests it from outside through its two S7 servers. The
 * fixture starts it once. Crane tests write tasks through the shared StackerCommunicator, and
 * conveyor tests read and write station records in DB80 and DB90, 50 bytes per station code above
 * 101. The tests share one running program, so each hands the crane back through Reset.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using HslCommunication.Profinet.Siemens;
using Newtonsoft.Json;
using Xunit;

namespace S7VirtualServerConsole.Tests
{
    /// <summary>
    /// Starts the program once, through its entry point, with the shipped config files and an
    /// empty standard input, so that Main returns and both servers keep running.
    /// </summary>
    public class ProgramFixture
    {
        public ProgramFixture()
        {
            // Set before the entry point runs, so any read of standard input meets its end at
            // once.
            Console.SetIn(new StringReader(""));
            typeof(Business).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }
    }

    /// <summary>
    /// Drives the started program where a WCS would write over S7; each test leaves the crane
    /// reset and the line empty.
    /// </summary>
    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        private static StackerCommunicator Stacker => Business.Communicator;
        private static SiemensS7Server Line => Business.CommunicatorLine.s7NetServer;

        [Fact]
        public void StartServesBothControllersWithInitialStatus()
        {
            // Ports come from ServerConfig.json in the test output directory, so the test follows
            // whatever that file sets.
            var config = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "ServerConfig.json"));
            foreach (var port in new[] { config.StackerPort, config.ConveyorPort })
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    Assert.True(client.Connected);
                }
            }
            Assert.Equal(1, Read<byte>("StackerCraneStatus"));
            Assert.Equal(3, Read<byte>("StackerCraneAutoStatus"));
            Assert.Equal(0, Read<byte>("StackerCraneWorkStatus"));
            foreach (var code in Business.CommunicatorLine.CLStations.SelectMany(x => x.Stations))
            {
                // Station 110's record starts at (110 - 101) * 50 = 450. On both blocks, byte 2 of
                // each record already holds 26.
                Assert.Equal(26, Line.ReadByte("DB80." + ((code - 101) * 50 + 2)).Content);
                Assert.Equal(26, Line.ReadByte("DB90." + ((code - 101) * 50 + 2)).Content);
            }
        }

        [Fact]
        public void TaskCountsWorkStatusUpToSixAndWorkTypeFiveResetsIt()
        {
            WriteTask(501, "9-9-9", "9-9-9");
            // Samples about ten seconds at 100 ms intervals, so a status that lasts much less than
            // 100 ms can be missed and fail the test.
            var polled = Enumerable.Range(0, 100).Select(x =>
            {
                Thread.Sleep(100);
                return Read<byte>("StackerCraneWorkStatus");
            }).ToArray();
            // Collapses repeats and drops leading zeros, so 0,0,1,1,2,...,6,6 becomes 1,...,6. Any
            // return to 0 before Reset would add a step and fail.
            var steps = polled.Where((x, i) => i == 0 || x != polled[i - 1]).SkipWhile(x => x == 0);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, steps);
            Assert.Equal(501, Read<int>("CurrentTaskNum"));
            Reset();

            // A second task after Reset checks that work type 5 frees the crane and that
            // CurrentTaskNum follows the new number.
            WriteTask(502, "9-9-9", "9-9-9");
            Assert.True(WaitFor(() => Read<byte>("StackerCraneWorkStatus") == 6, 10));
            Assert.Equal(502, Read<int>("CurrentTaskNum"));
            Reset();
        }

        [Fact]
        public void CraneHandsGoodsToTheLineWhichMovesThemAlongTheOutRoute()
        {
            // Station 110's InteractiveSignal (DB80 offset 450) is 6 before the task from 2-1-1 to
            // 1-1-1. The test then expects 110 to clear and 101 to reach 4.
            Line.Write("DB80." + (110 - 101) * 50, (short)6);
            WriteTask(601, "2-1-1", "1-1-1");
            Assert.True(WaitFor(() => Station("DB80", 110).InteractiveSignal == 0, 10));
            Assert.True(WaitFor(() => Station("DB80", 101).InteractiveSignal == 4, 10));
            // The command goes to station 101's record in DB90 at offset 0, with 103 as target.
            // The line must then carry the goods through 102 to 103.
            Line.WriteCustomer("DB90.0", new DeviceCommand { InteractiveSignal = 4, Barcode = "BOX7", TargetAddress = 103, TaskNum = 601 });
            Assert.True(WaitFor(() => Station("DB80", 102).InteractiveSignal == 5, 10));
            // The crane is reset here while the line keeps moving.
            Reset();

            Assert.True(WaitFor(() => Station("DB80", 103).InteractiveSignal == 6, 10));
            var watch = Stopwatch.StartNew();
            var last = Station("DB80", 103);
            Assert.Equal("BOX7", last.Barcode);
            Assert.Equal(601, last.TaskNum);
            Assert.True(WaitFor(() => Station("DB80", 103).InteractiveSignal == 0, 12));
            // Station 103 must hold the goods 6 to 12 seconds after signal 6 was seen, then return
            // to 0, and 102 must be empty by then.
            Assert.InRange(watch.Elapsed.TotalSeconds, 6, 12);
            Assert.Equal(0, Station("DB80", 102).InteractiveSignal);
        }

        private static DBConfig Config(string key)
        {
            return Stacker.dBConfigs.First(x => x.Key == key);
        }

        private static T Read<T>(string key)
        {
            return Stacker.Get<T>(Config(key));
        }

        private static DeviceCommand Station(string block, int code)
        {
            return Line.ReadCustomer<DeviceCommand>(block + "." + (code - 101) * 50).Content;
        }

        /// <summary>
        /// Writes a task as a WCS does: task number and addresses first, the work type last.
        /// </summary>
        private static void WriteTask(int taskNum, string start, string end)
        {
            Stacker.Set(Config("TaskNum"), taskNum);
            var keys = new[] { "StartRow", "StartColumn", "StartLayer", "EndRow", "EndColumn", "EndLayer" };
            var values = (start + "-" + end).Split('-');
            for (int i = 0; i < keys.Length; i++)
            {
                // Addresses go in as strings, for example "2-1-1-1-1-1" split into six parts. Set
                // converts each by its config's data type.
                Stacker.Set(Config(keys[i]), values[i]);
            }
            Stacker.Set(Config("WorkType"), 1);
        }

        private static void Reset()
        {
            Stacker.Set(Config("WorkType"), 5);
            Assert.True(WaitFor(() => Read<byte>("StackerCraneWorkStatus") == 0 && Read<int>("CurrentTaskNum") == 0, 5));
        }

        /// <summary>
        /// Polls every millisecond and returns false after the limit instead of throwing, so each
        /// caller asserts the result.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }
    }
}
