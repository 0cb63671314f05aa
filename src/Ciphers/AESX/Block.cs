/*
 * Holds one block-sized slice of input for AAES.MapBlockBytes, with its absolute block index for
 * seeding and its position in the current call for placing output; Dispose releases the data
 * through Utils.Dispose.
 */
using System;

namespace System.Security.CryptographyX.Ciphers.AESX
{
    internal class Block:IDisposable
    {
        public byte[] Data;
        public int Index;
        public long BlockIndex;
        public Block(byte[] Data, long BlockIndex, int Index)
        {
            this.Data = Data;
            this.BlockIndex = BlockIndex;
            this.Index = Index;
        }
        public void Dispose()
        {
            Utils.Dispose(Data);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected bool Disposed { get; private set; } = false;
        protected virtual void Dispose(bool disposing) { Disposed = true; }
    }
}
