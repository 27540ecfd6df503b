/*
 * Describes one data point of the simulated PLC: its DB block, offset, data type name and lookup
 * key.
 */
using System;

namespace S7VirtualServerConsole
{
    public class DBConfig
    {
        public string DBBlock { get; set; }

        public decimal Offset { get; set; }

        public string DataType { get; set; }
        public string GroupKey { get; set; }
        public string Key { get; set; }
        public string CNDescription { get; set; }
    }
}
