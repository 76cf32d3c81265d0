/*
 * Wraps one block's bytes. The int constructor creates a zero-filled array, while the array
 * constructor and SetBlock store the given array by reference without copying it, so later changes
 * to it show through GetBlock.
 */
using System;

namespace CardReaderLib.Cards.Memory
{
    public class Block
    {
        byte[] blockBytes;

        public Block(int bytesLen)
        {
            blockBytes = new byte[bytesLen];
        }

        public Block(byte[] blockBytes)
        {
            this.blockBytes = blockBytes;
        }

        public void SetBlock(byte[] bytes)
        {
            blockBytes = bytes;
        }

        public byte[] GetBlock()
        {
            return blockBytes;
        }
    }
}
