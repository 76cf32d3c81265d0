/*
 * Groups a sector's Block objects in the array it was given; GetBlock throws for a position
 * outside that array.
 */
using System;

namespace CardReaderLib.Cards.Memory
{
    public class Sector
    {
        Block[] block;

        public Sector(Block[] block)
        {
            this.block = block;
        }

        public Block[] GetBlocks()
        {
            return block;
        }

        public Block GetBlock(int pos)
        {
            return block[pos];
        }
    }
}
