// Stands in for a module of the controller node (part of the device): its place in the process
// images and its register tables.
namespace Stubs
{
    using System.Collections.Generic;

    /// <summary>
    /// A module of the node (or its coupler). Offsets are byte offsets into the node's images.
    /// </summary>
    public class NodeModule : System.MarshalByRefObject
    {
        private const int RegistersPerTable = 64;

        private readonly Dictionary<uint, ushort[]> m_Tables = new Dictionary<uint, ushort[]>();

        internal NodeModule(uint subbusId, string description, int inputByteCount, int outputByteCount)
        {
            this.SubbusId = subbusId;
            this.Description = description;
            this.InputByteCount = inputByteCount;
            this.OutputByteCount = outputByteCount;
        }

        /// <summary>
        /// Reached from a DALI module's mailbox domain for as long as the node lives.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public uint SubbusId { get; private set; }

        public string Description { get; private set; }

        public int InputByteOffset { get; internal set; }

        public int InputByteCount { get; private set; }

        public int OutputByteOffset { get; internal set; }

        public int OutputByteCount { get; private set; }

        /// <summary>
        /// Reads registers of a table (64 registers each, all 0 at first); false past its end.
        /// </summary>
        internal bool ReadRegisters(uint tableNo, uint startRegister, ushort[] registers)
        {
            lock (this.m_Tables)
            {
                if (startRegister + registers.Length > RegistersPerTable)
                    return false;
                System.Array.Copy(this.GetTable(tableNo), startRegister, registers, 0, registers.Length);
                return true;
            }
        }

        internal bool WriteRegisters(uint tableNo, uint startRegister, ushort[] registers)
        {
            lock (this.m_Tables)
            {
                if (startRegister + registers.Length > RegistersPerTable)
                    return false;
                System.Array.Copy(registers, 0, this.GetTable(tableNo), startRegister, registers.Length);
                return true;
            }
        }

        private ushort[] GetTable(uint tableNo)
        {
            ushort[] table;
            if (!this.m_Tables.TryGetValue(tableNo, out table))
            {
                table = new ushort[RegistersPerTable];
                this.m_Tables.Add(tableNo, table);
            }
            return table;
        }
    }
}
