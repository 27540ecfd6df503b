/*
 * Simulates a Siemens stacker-crane PLC. An S7 server is started, its DB blocks and status values
 * are set up from two JSON files, and a background loop then steps the crane's work status through
 * a pick-and-put cycle. Init must run before Run, Get or Set, because it creates the server and
 * loads the dBConfigs and scStationConfigs that every lookup uses. Each value is addressed by key:
 * a DBConfig is found by its Key, turned into a "block.offset" address, and read or written
 * through Get and Set helpers that dispatch on type. When a pick or put completes, the matching
 * station's code is passed to the TakeFinish or PutFinish callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.Profinet.Siemens;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace S7VirtualServerConsole
{
    //S7通讯（堆垛机）

    public class StackerCommunicator
    {
        /// <summary>
        /// Created and started in Init; every Get and Set goes through it, so it is null until Init
        /// runs.
        /// </summary>
        public SiemensS7Server s7NetServer;

        /// <summary>
        /// Data-point definitions loaded in Init; lookups take the first entry whose Key matches,
        /// so later entries with a duplicate key are never used.
        /// </summary>
        public List<DBConfig> dBConfigs;
        /// <summary>
        /// Label put at the front of each console log line.
        /// </summary>
        private string name;
        /// <summary>
        /// Maps "row-column-layer" station addresses to codes; Run searches it by SCStation when a
        /// pick or put completes.
        /// </summary>
        public List<SCStationConfig> scStationConfigs;
        /// <summary>
        /// Raised from the Run loop with the station's CLCode parsed as an int, so the callbacks
        /// run on that background task.
        /// </summary>
        public Action<int> TakeFinish, PutFinish;


        /// <summary>
        /// 初始化PLC
        /// </summary>
        /// <param name="port">端口</param>
        /// <param name="name">标识名</param>
        /// <param name="fileName">DB文件名</param>
        public void Init(int port, string name, string fileName, string stationFileName)
        {
            s7NetServer = new SiemensS7Server();
            s7NetServer.ServerStart(port, true);
            this.name = name;
            string str;

       
            // Both files are resolved against the application base directory; for a missing file
            // ReadFile returns a fixed message instead of JSON, so deserialization fails here.
            str = ReadFile(AppDomain.CurrentDomain.BaseDirectory + stationFileName);
            scStationConfigs = JsonConvert.DeserializeObject<List<SCStationConfig>>(str);
            str = ReadFile(AppDomain.CurrentDomain.BaseDirectory + fileName);
            dBConfigs = JsonConvert.DeserializeObject<List<DBConfig>>(str);
            // One DB block is registered per distinct DBBlock name, numbered from the text after
            // the first two characters, so "DB12" gives 12; a shorter name or a non-numeric
            // remainder throws.
            dBConfigs.GroupBy(x => x.DBBlock).Select(x => x.Key).ToList().ForEach(x =>
            {
                var num = Convert.ToInt32(x.Substring(2));
                s7NetServer.AddDbBlock(num);
            });
            //初始化为待机
            var statusDb = dBConfigs.FirstOrDefault(x => x.Key == "StackerCraneStatus");
            // Each initial write throws ArgumentNullException if the DB file lacks the key, since
            // Set rejects a null config.
            Set(statusDb, (int)StackerCraneStatus.Normal);
            var autoDb = dBConfigs.FirstOrDefault(x => x.Key == "StackerCraneAutoStatus");
            Set(autoDb, (int)StackerCraneAutoStatus.Automatic);
            var workDb = dBConfigs.FirstOrDefault(x => x.Key == "StackerCraneWorkStatus");
            Set(workDb, (int)StackerCraneWorkStatus.Standby);
        }

        public void Run()
        {
            // The loop runs on a thread-pool task and never exits by itself; Run returns at once,
            // and calling it twice starts two loops writing the same status.
            Task.Run(async () =>
            {
                while (true)
                {
                    // Both values are re-read on every pass, so an S7 client writing WorkType or
                    // the work status steers the cycle.
                    var workTypeDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.WorkType.ToString());
                    var workType = Get<Int16>(workTypeDb);
                    var workDb = dBConfigs.FirstOrDefault(x => x.Key == "StackerCraneWorkStatus");
                    var workStatue = Get<Byte>(workDb);

                    // A WorkType of zero or less means there is no task; the pass ends without
                    // touching the status.
                    if (workType <= 0)
                    {
                        continue;
                    }

                    // WorkType 5 forces the status back to Standby and clears the current task
                    // number, and nothing else runs while it stays 5.
                    if (workType == 5)
                    {
                        if (workStatue != (byte)StackerCraneWorkStatus.Standby)
                        {
                            Set(workDb, (int)StackerCraneWorkStatus.Standby);

                            //没有交互完就被重置 有问题不处理
                            var currentTaskNumDb = dBConfigs.FirstOrDefault(x => x.Key == "CurrentTaskNum");
                            Set(currentTaskNumDb, 0);
                        }

                        continue;
                    }

                    // At WorkCompleted (6) the cycle stops advancing and waits until WorkType 5
                    // returns it to Standby.
                    if (workStatue >= (byte)StackerCraneWorkStatus.WorkCompleted)
                    {
                        continue;
                    }


                    //PLC 待机中
                    if (workStatue == (byte)StackerCraneWorkStatus.Standby)
                    {
                        // Every DBName member that has a config with the same Key is read and
                        // logged; members without one are skipped.
                        var fields = typeof(DBName).GetFields();
                        if (fields != null)
                        {
                            foreach (var item in fields)
                            {
                                var db = dBConfigs.FirstOrDefault(x => x.Key == item.Name);
                                if (db != null)
                                {
                                    var value = Get(db);
                                    Console.WriteLine($"【{name}】 Received 【{item.Name}】 Value 【{value}】，DBAddress：【{db?.DBBlock + "."+ db?.Offset}】");
                                    // The received task number is copied to CurrentTaskNum, which
                                    // the WorkType 5 reset later clears.
                                    if (item.Name == DBName.TaskNum.ToString())
                                    {
                                        var currentTaskNumDb = dBConfigs.FirstOrDefault(x => x.Key == "CurrentTaskNum");
                                        Set(currentTaskNumDb, value);
                                    }
                                }
                            }
                        }
                    }

                    // The status tested here is the one read at the top of the pass, so the
                    // callback fires once, on the pass that sees 3, before the increment below
                    // moves it to 4.
                    if (workStatue == (byte)StackerCraneWorkStatus.PickUpCompleted)
                    {
                        var startRowDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.StartRow.ToString());
                        // Get throws on a missing config, so the ?. only guards a null value.
                        var startRow = Get(startRowDb)?.ToString();
                        var startColumnDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.StartColumn.ToString());
                        var startColumn = Get(startColumnDb)?.ToString();
                        var startLayerDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.StartLayer.ToString());
                        var startLayer = Get(startLayerDb)?.ToString();
                        // Row 2, column 5, layer 1 gives "2-5-1", which must equal a station's
                        // SCStation exactly; with no match, no callback fires.
                        var startAddress = $"{startRow}-{startColumn}-{startLayer}";
                        var scConfig = scStationConfigs.FirstOrDefault(x => x.SCStation == startAddress);
                        if (scConfig != null)
                        {
                            // A CLCode that is not numeric throws FormatException, which faults
                            // the task and ends the loop.
                            TakeFinish?.Invoke(Convert.ToInt32(scConfig.CLCode));
                        }
                    }
                    else if (workStatue == (byte)StackerCraneWorkStatus.PutCompleted)
                    {
                        var endRowDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.EndRow.ToString());
                        var endRow = Get(endRowDb)?.ToString();
                        var endColumnDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.EndColumn.ToString());
                        var endColumn = Get(endColumnDb)?.ToString();
                        var endLayerDb = dBConfigs.FirstOrDefault(x => x.Key == DBName.EndLayer.ToString());
                        var endLayer = Get(endLayerDb)?.ToString();
                        // Built the same way as the start address, from the end coordinates.
                        var endAddress = $"{endRow}-{endColumn}-{endLayer}";
                        var scConfig = scStationConfigs.FirstOrDefault(x => x.SCStation == endAddress);
                        if (scConfig != null)
                        {
                            PutFinish?.Invoke(Convert.ToInt32(scConfig.CLCode));
                        }
                    }

                    // Each pass advances the status by one, 0→1→2→3→4→5→6; value 2 has no named
                    // member, and the take and put callbacks fire on the passes that leave 3 and
                    // 5.
                    Set(workDb, ++workStatue);
             
                    //delay
                    Random randomA = new Random();
                    // Next(1, 1) returns 1 because its exclusive upper bound equals the lower one,
                    // so each advancing pass sleeps one second.
                    int result = randomA.Next(1, 1);
                    Thread.Sleep(result * 1000);
                }

            });
        }

        /// <summary>
        /// Reads a value as the boxed type that DataType names, matched case-insensitively; an
        /// unlisted type throws a plain Exception.
        /// </summary>
        public object? Get(DBConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // Offset keeps its decimal text, so block DB1 with offset 4 gives "DB1.4" and with
            // offset 0.3 gives "DB1.0.3".
            var address = config.DBBlock + "." + config.Offset;

            return config.DataType.ToLower() switch
            {
                "dint" => Get<Int32>(address),
                "dw" => Get<UInt32>(address),
                "int" => Get<Int16>(address),
                "w" => Get<UInt16>(address),
                "float" => Get<Single>(address),
                "bool" => Get<Boolean>(address),
                "byte" => Get<Byte>(address),
                "bytearray" => Get<Byte[]>(address),
                "string" => Get<string>(address),
                _ => throw new Exception()
            };
        }

        /// <summary>
        /// Picks the server read by T's TypeCode and returns its Content unboxed as T; a T outside
        /// the listed primitives and string throws.
        /// </summary>
        public T Get<T>(string address)
        {
            var type = typeof(T);

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32:
                    return (T)(object)s7NetServer.ReadInt32(address).Content;
                case TypeCode.UInt32:
                    return (T)(object)s7NetServer.ReadUInt32(address).Content;
                case TypeCode.Int16:
                    return (T)(object)s7NetServer.ReadInt16(address).Content;
                case TypeCode.UInt16:
                    return (T)(object)s7NetServer.ReadUInt16(address).Content;
                case TypeCode.Single:  //float
                    return (T)(object)s7NetServer.ReadFloat(address).Content;
                case TypeCode.Boolean:
                    return (T)(object)s7NetServer.ReadBool(address).Content;
                case TypeCode.Byte:
                    return (T)(object)s7NetServer.ReadByte(address).Content;
                case TypeCode.String:
                    return (T)(object)s7NetServer.ReadString(address).Content;
                default:
                    throw new Exception();
            }
        }

        /// <summary>
        /// Builds the same "block.offset" address as Get(DBConfig) but reads with the caller's T,
        /// ignoring DataType.
        /// </summary>
        public T Get<T>(DBConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var address = config.DBBlock + "." + config.Offset;
            return Get<T>(address);
        }

        /// <summary>
        /// Writes the value converted to the config's DataType and then logs it; a null config
        /// throws before anything is written.
        /// </summary>
        public void Set(DBConfig config, object value)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var address = config.DBBlock + "." + config.Offset;

            Set(address, config.DataType, value);
            Console.WriteLine($"【{name}】 Set 【{config.Key}】 Value To 【{value}】，DBAddress：【{address}】");
        }

        /// <summary>
        /// Converts the value to the width DataType names, so 40000 for "int" throws
        /// OverflowException and a numeric string is parsed; "char", "chararray" and unknown types
        /// write nothing and raise no error.
        /// </summary>
        public void Set(string address, string dataType, object value)
        {
            switch (dataType.ToLower())
            {
                case "dint":
                    var valDint = Convert.ToInt32(value);
                    Set<Int32>(address, valDint);
                    break;
                case "dw":
                    var valDw = Convert.ToUInt32(value);
                    Set<UInt32>(address, valDw);
                    break;
                case "int":
                    var valInt = Convert.ToInt16(value);
                    Set<Int16>(address, valInt);
                    break;
                case "w":
                    var valW = Convert.ToUInt16(value);
                    Set<UInt16>(address, valW);
                    break;
                case "float":
                    var valFloat = Convert.ToSingle(value);
                    Set<Single>(address, valFloat);
                    break;
                case "bool":
                    var valBool = Convert.ToBoolean(value);
                    Set<Boolean>(address, valBool);
                    break;
                case "byte":
                    var valByte = Convert.ToByte(value);
                    Set<Byte>(address, valByte);
                    break;
                case "bytearray":
                    // A direct cast, so the value must already be a byte array.
                    var valByteArray = (Byte[])value;
                    Set<Byte[]>(address, valByteArray);
                    break;
                case "string":
                    var valString = value.ToString();
                    Set<string>(address, valString);
                    break;
                case "char":
                    break;
                case "chararray":
                    break;
            }
        }


        /// <summary>
        /// Dispatches on the runtime type of the value, not on T, so a null value throws at GetType
        /// and an unlisted type such as double writes nothing.
        /// </summary>
        public void Set<T>(string address, T value)
        {
            var type = value.GetType();
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32:
                    s7NetServer.Write(address, Convert.ToInt32(value));
                    break;
                case TypeCode.UInt32:
                    s7NetServer.Write(address, Convert.ToUInt32(value));
                    break;
                case TypeCode.Int16:
                    s7NetServer.Write(address, Convert.ToInt16(value));
                    break;
                case TypeCode.UInt16:
                    s7NetServer.Write(address, Convert.ToUInt16(value));
                    break;
                case TypeCode.Single:
                    s7NetServer.Write(address, Convert.ToSingle(value));
                    break;
                case TypeCode.Boolean:
                    s7NetServer.Write(address, Convert.ToBoolean(value));
                    break;
                case TypeCode.Byte:
                    s7NetServer.Write(address, Convert.ToByte(value));
                    break;
                case TypeCode.String:
                    s7NetServer.Write(address, Convert.ToString(value));
                    break;
                case TypeCode.Char:
                    // A char is written as its 16-bit code.
                    s7NetServer.Write(address, (UInt16)Convert.ToChar(value));
                    break;
                case TypeCode.Object when value is Byte[] bytes:
                    s7NetServer.Write(address, bytes);
                    break;

            }
        }


        /// <summary>
        /// Returns the whole file as UTF-8 text, or a fixed message when the path does not exist,
        /// so a caller cannot tell a missing file from its content by the return type.
        /// </summary>
        public static string ReadFile(string Path)
        {
            string s = "";
            if (!File.Exists(Path))
            {
                s = "不存在相应的目录";
            }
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

    /// <summary>
    /// One row of the station JSON: SCStation is matched against the "row-column-layer" text built
    /// in Run, and CLCode is passed as an int to the finish callbacks.
    /// </summary>
    public class SCStationConfig
    {
        public string SCNo { get; set; }
        public string SCStation { get; set; }
        public string CLCode { get; set; }
    }

    /// <summary>
    /// Member names double as DBConfig keys, since Run looks each one up by ToString or by the
    /// reflected field name, so renaming a member breaks its match with the DB file.
    /// </summary>
    public enum DBName
    {
        /// <summary>
        /// Copied to CurrentTaskNum while the crane is in Standby.
        /// </summary>
        TaskNum,
        /// <summary>
        /// Read as Int16: 5 resets the cycle, and 0 or less leaves it idle.
        /// </summary>
        WorkType,
        TrayType,
        StartRow,
        StartColumn,
        StartLayer,
        EndRow,
        EndColumn,
        EndLayer,
        Barcode
    }

    //堆垛机状态
    public enum StackerCraneStatus
    {
        /// <summary>
        /// 未知
        /// </summary>
        [Description("未知")]
        Unkonw = 0,
        /// <summary>
        /// 正常
        /// </summary>
        [Description("正常")]
        Normal = 1,

        /// <summary>
        /// 故障
        /// </summary>
        [Description("故障")]
        Fault = 2,

        /// <summary>
        /// 急停
        /// </summary>
        [Description("急停")]
        EmergencyStop = 3
    }

    //堆垛机 自动、半自动、手动、维修
    public enum StackerCraneAutoStatus
    {
        /// <summary>
        /// 维修
        /// </summary>
        [Description("维修")]
        Maintenance = 0,
        /// <summary>
        /// 手动
        /// </summary>
        [Description("手动")]
        Manual,
        /// <summary>
        /// 半自动
        /// </summary>
        [Description("半自动")]
        SemiAutomatic,
        /// <summary>
        /// 自动
        /// </summary>
        [Description("自动")]
        Automatic
    }

    //堆垛机 工作
    public enum StackerCraneWorkStatus
    {
        /// <summary>
        /// 待机
        /// </summary>
        [Description("待机")]
        Standby = 0,
        /// <summary>
        /// 取货中
        /// </summary>
        [Description("取货中")]
        PickUp = 1,

        /// <summary>
        /// 取货完成
        /// </summary>
        [Description("取货完成")]
        PickUpCompleted = 3,

        /// <summary>
        /// 放货中
        /// </summary>
        [Description("放货中")]
        Putting = 4,

        /// <summary>
        /// 放货完成
        /// </summary>
        [Description("放货完成")]
        PutCompleted = 5,

        /// <summary>
        /// 任务完成
        /// </summary>
        [Description("任务完成")]
        WorkCompleted,
    }

}
