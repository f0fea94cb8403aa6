using System;
using System.IO.Hashing;

namespace StockSubmitterEngine.Net
{
    /// <summary>
    /// 32-bit xxHash of data fed in blocks: Init sets the seed and starts over, Update adds a block
    /// and Digest gives the hash of all blocks so far.
    /// </summary>
    internal class xxHash
    {
        private XxHash32 hash = new XxHash32();

        public void Init(uint seed)
        {
            hash = new XxHash32(unchecked((int)seed));
        }

        public void Update(byte[] buf, int length)
        {
            hash.Append(new ReadOnlySpan<byte>(buf, 0, length));
        }

        public uint Digest()
        {
            return hash.GetCurrentHashAsUInt32();
        }
    }
}
