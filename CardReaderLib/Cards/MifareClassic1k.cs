/*
 * Describes the 1K card layout of 16 sectors, each with 4 blocks of 16 bytes. The reader-name
 * constructor copies this layout, the card's ATR and its transport configuration into the
 * inherited MifareClassic fields.
 */
namespace CardReaderLib.Cards
{
    public class MifareClassic1k : MifareClassic
    {
        private byte memorySectors       = 16;
        /// <summary>
        /// A single entry means every sector has the same block count: 16 × 4 × 16 = 1024 bytes.
        /// </summary>
        private byte[] memoryBlocks      = { 4 };
        private byte blockBytes          = 16;
        private byte blockBreak          = 0;

        private byte[] baATR = {0x3B, 0x8F, 0x80, 0x01, 0x80,
                                   0x4F, 0x0C, 0xA0, 0x00, 0x00,
                                   0x03, 0x06, 0x03, 0x00, 0x01,
                                   0x00, 0x00, 0x00, 0x00, 0x6A};

        private byte[] transportConfiguration = {   0xFF, 0xFF, 0xFF,
                                                    0xFF, 0xFF, 0xFF,
                                                    0xFF, 0x07, 0x80,
                                                    0xFF, 0xFF, 0xFF,
                                                    0xFF, 0xFF, 0xFF, 0xFF};

        private Card.CardTypes cardType   = CardTypes.MifareClassic;

        public MifareClassic1k(string readerName) : base(readerName)
        {
            InitializeBase();
        }

        /// <summary>
        /// Unlike the reader-name constructor, this one does not call InitializeBase, so the
        /// inherited layout, ATR and card type are not set from this class.
        /// </summary>
        public MifareClassic1k() 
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
    }
}
