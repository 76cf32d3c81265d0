/*
 * Describes the 4K layout and overrides the block and sector arithmetic to handle the change in
 * sector size. Sectors 0 to 31 hold 4 blocks each (blocks 0 to 127), and sectors 32 to 39 hold 16
 * each (blocks 128 to 255). sectorBreak and blockBreak mark where the second part starts, counted
 * in sectors and in blocks. Each method picks the 4-block or 16-block formula by comparing its
 * argument with one of them.
 */
using CardReaderLib.ReaderExceptions;

namespace CardReaderLib.Cards
{
    public class MifareClassic4k : MifareClassic
    {
        private byte memorySectors      = 40;
        /// <summary>
        /// Index 0 is the block count of the small sectors; index 1 is the block count of the large
        /// ones.
        /// </summary>
        private byte[] memoryBlocks     = {4, 16};
        /// <summary>
        /// 0x80 = 128 = 32 small sectors × 4 blocks, which is the first block of sector 32.
        /// </summary>
        private byte blockBreak         = 0x80;
        private byte blockBytes         = 16;
        private byte sectorBreak        = 32;

        private byte[] baATR = {0x3B, 0x8F, 0x80, 0x01, 0x80,
                                0x4F, 0x0C, 0xA0, 0x00, 0x00,
                                0x03, 0x06, 0x03, 0x00, 0x02,
                                0x00, 0x00, 0x00, 0x00, 0x6A};

        private Card.CardTypes cardType = CardTypes.MifareClassic;

        private byte[] transportConfiguration = {   0xFF, 0xFF, 0xFF,
                                                    0xFF, 0xFF, 0xFF,
                                                    0xFF, 0x07, 0x80,
                                                    0xFF, 0xFF, 0xFF,
                                                    0xFF, 0xFF, 0xFF, 0xFF};

        public MifareClassic4k(string readerName) : base(readerName)
        {
            InitializeBase();
        }
        public MifareClassic4k()
        {
        }

        private void InitializeBase()
        {
            base.memorySector = this.memorySectors;
            base.memoryBlocks = this.memoryBlocks;
            base.blockBytes = this.blockBytes;
            base.cardAtr = this.baATR;
            base.transportConfiguration = this.transportConfiguration;
            base.cardType = this.cardType;
        }

        /// <summary>
        /// Because 128 is a multiple of 16, the absolute block number modulo 16 still finds the
        /// trailer of a large sector. Block 143 gives 15, so it is a trailer, while block 3 gives 3
        /// modulo 4.
        /// </summary>
        public override bool IsSectorTrailer(byte block) 
        { 
            if(block < blockBreak)
            {
                return ((byte)(block % memoryBlocks[0]) == memoryBlocks[0] - 1);
            }
            else
            {
                return ((byte)(block % memoryBlocks[1]) == memoryBlocks[1] - 1);
            }
        }

        public override byte GetSectortrailer(byte sector)
        {
            // Sectors 0 to 39 are accepted; 40 and above throw.
            if(sector > memorySectors - 1)
            {
                throw new ReaderException("Sector is bigger than card memory.");
            }
            else if(sector < sectorBreak)
            {
                // For example, sector 31 gives 32 × 4 − 1 = 127.
                return (byte)((sector + 1 ) * memoryBlocks[0] - 1);
            }
            else
            {
                // Sector 39 gives (39 − 32 + 1) × 16 − 1 = 127, and adding 128 gives block 255,
                // the last one.
                byte trailer = (byte)((sector - sectorBreak + 1 ) * memoryBlocks[1] - 1);
                return (byte)(blockBreak + trailer);
            }
        }

        /// <summary>
        /// Sector 31 block 2 is block 126; sector 33 block 2 is 128 + 16 + 2 = 146.
        /// </summary>
        public override byte GetBlockIndexFromSector(byte sector, byte block)
        {
            if (sector < sectorBreak)
            {
                return (byte)(sector * memoryBlocks[0] + block);
            }
            // There is no range check, and the sum is cast to byte, so sector 40 block 0 would
            // give 256, which wraps to 0.
            return (byte)(blockBreak + (sector - sectorBreak) * memoryBlocks[1] + block);
        }

        /// <summary>
        /// Block 127 is in sector 31; block 146 is in sector 32 + 18 / 16 = 33.
        /// </summary>
        public override byte GetSectorIndexFromBlock(byte block)
        {
            if (block < blockBreak)
            {
                return (byte)(block / memoryBlocks[0]);
            }
            // Blocks 128 and up all map into sectors 32 to 39; block 255 gives 32 + 127 / 16 = 39.
            return (byte)(sectorBreak + (block - blockBreak) / memoryBlocks[1]);
        }

        /// <summary>
        /// Any sector from 32 upward, even beyond 39, reports 16.
        /// </summary>
        public override byte GetBlockSizeOfSector(byte sector)
        {
            if (sector < sectorBreak)
            {
                return memoryBlocks[0];
            }
            else
            {
                return memoryBlocks[1];
            }
        }
    }
}
