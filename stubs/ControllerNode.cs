// Stands in for the fieldbus controller (a device): a coupler with a few modules, among them two
// 753-647 DALI modules, and the node's input and output process images.
namespace Stubs
{
    using System.Collections.Generic;

    /// <summary>
    /// A controller node: the coupler, the modules in node order and the process images. Word n of
    /// an image is its bytes 2n (low) and 2n+1 (high). The WBC stand-in reaches the node of an
    /// address through Get; the Modbus server serves the node it is given.
    /// </summary>
    public class ControllerNode
    {
        private static readonly Dictionary<string, ControllerNode> s_Nodes = new Dictionary<string, ControllerNode>();

        /// <summary>
        /// The input process image (module to controller). Lock the array while changing it.
        /// </summary>
        public readonly byte[] InputImage;

        /// <summary>
        /// The output process image (controller to module). Lock the array while changing it.
        /// </summary>
        public readonly byte[] OutputImage;

        /// <summary>
        /// The coupler, at position 0. It has no process data.
        /// </summary>
        public NodeModule Coupler { get; private set; }

        /// <summary>
        /// The modules in node order; Modules[0] is at position 1.
        /// </summary>
        public IList<NodeModule> Modules { get; private set; }

        /// <summary>
        /// The 753-647 DALI modules among Modules, in node order.
        /// </summary>
        public IList<DaliModule> DaliModules { get; private set; }

        /// <summary>
        /// Builds the node and starts the module side of each DALI module's mailbox. Process data
        /// is mapped in node order, each image starting at byte 0.
        /// </summary>
        public ControllerNode()
        {
            this.Coupler = new NodeModule(0, "Fieldbus coupler (stand-in)", 0, 0);
            var dali1 = new DaliModule();
            var dali2 = new DaliModule();
            this.Modules = new List<NodeModule>
            {
                dali1,
                new NodeModule(550, "2-channel analog output (stand-in)", 0, 4),
                dali2,
                new NodeModule(400, "8-channel digital input (stand-in)", 1, 0)
            }.AsReadOnly();
            this.DaliModules = new List<DaliModule> { dali1, dali2 }.AsReadOnly();

            int inputBytes = 0;
            int outputBytes = 0;
            foreach (NodeModule module in this.Modules)
            {
                module.InputByteOffset = inputBytes;
                module.OutputByteOffset = outputBytes;
                inputBytes += module.InputByteCount;
                outputBytes += module.OutputByteCount;
            }
            // Whole words, so every byte can be reached as a register.
            this.InputImage = new byte[(inputBytes + 1) & ~1];
            this.OutputImage = new byte[(outputBytes + 1) & ~1];

            foreach (DaliModule module in this.DaliModules)
            {
                module.Start(this);
            }
        }

        /// <summary>
        /// The node of an address, created on first use.
        /// </summary>
        public static ControllerNode Get(string address)
        {
            lock (s_Nodes)
            {
                ControllerNode node;
                if (!s_Nodes.TryGetValue(address, out node))
                {
                    node = new ControllerNode();
                    s_Nodes.Add(address, node);
                }
                return node;
            }
        }

        /// <summary>
        /// The coupler at 0, the modules from 1; null past the last module.
        /// </summary>
        internal NodeModule AtPosition(uint position)
        {
            if (position == 0)
                return this.Coupler;
            return position <= this.Modules.Count ? this.Modules[(int)position - 1] : null;
        }

        /// <summary>
        /// Reads words from the part of an image that starts at byteBase and is byteCount long;
        /// false if they do not all lie within it.
        /// </summary>
        internal bool ReadWords(byte[] image, int byteBase, int byteCount, uint wordOffset, ushort[] words)
        {
            if (2L * (wordOffset + words.Length) > byteCount)
                return false;
            lock (image)
            {
                for (int i = 0; i < words.Length; i++)
                {
                    int b = byteBase + 2 * ((int)wordOffset + i);
                    words[i] = (ushort)(image[b] | (image[b + 1] << 8));
                }
            }
            return true;
        }

        internal bool WriteWords(byte[] image, int byteBase, int byteCount, uint wordOffset, ushort[] words)
        {
            if (2L * (wordOffset + words.Length) > byteCount)
                return false;
            lock (image)
            {
                for (int i = 0; i < words.Length; i++)
                {
                    int b = byteBase + 2 * ((int)wordOffset + i);
                    image[b] = (byte)words[i];
                    image[b + 1] = (byte)(words[i] >> 8);
                }
            }
            return true;
        }

        internal void ReadBytes(byte[] image, int byteOffset, byte[] bytes)
        {
            lock (image)
            {
                System.Array.Copy(image, byteOffset, bytes, 0, bytes.Length);
            }
        }

        internal void WriteBytes(byte[] image, int byteOffset, byte[] bytes)
        {
            lock (image)
            {
                System.Array.Copy(bytes, 0, image, byteOffset, bytes.Length);
            }
        }
    }
}
