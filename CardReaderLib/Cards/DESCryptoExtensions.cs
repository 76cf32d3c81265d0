/*
 * Wraps Bouncy Castle's DES and DES-EDE engines as ICryptoTransform, so callers that expect the
 * framework's transforms can use keys the framework rejects. The extension methods choose the
 * engine and pass on the provider's Mode. The private transform sets its cipher up once in the
 * constructor and then encrypts or decrypts whole 8-byte blocks straight through. Nothing is
 * padded or unpadded, so input lengths are expected to be multiples of 8.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace CardReaderLib.Cards
{
    /// <summary>
    /// DES and Triple DES transforms that also take weak keys (a new DESFire card has the all-zero
    /// key), which the framework's providers refuse. The cipher mode of the given provider is kept;
    /// an 8-byte key is single DES. As with the framework's transforms, each TransformFinalBlock
    /// starts again from the IV.
    /// </summary>
    public static class DESCryptoExtensions
    {
        public static ICryptoTransform CreateWeakEncryptor(this TripleDESCryptoServiceProvider provider, byte[] key, byte[] iv)
        {
            // A key of 8 bytes gets single DES. Any other length goes to DesEdeEngine, for example
            // a 16-byte two-key Triple DES key.
            return new WeakDesTransform(key.Length == 8 ? new DesEngine() : new DesEdeEngine(), provider.Mode, key, iv, true);
        }

        public static ICryptoTransform CreateWeakDecryptor(this TripleDESCryptoServiceProvider provider, byte[] key, byte[] iv)
        {
            return new WeakDesTransform(key.Length == 8 ? new DesEngine() : new DesEdeEngine(), provider.Mode, key, iv, false);
        }

        /// <summary>
        /// Always single DES, whatever the key length, so this is meant for 8-byte keys.
        /// </summary>
        public static ICryptoTransform CreateWeakDESDecryptor(this DESCryptoServiceProvider provider, byte[] key, byte[] iv)
        {
            return new WeakDesTransform(new DesEngine(), provider.Mode, key, iv, false);
        }

        private class WeakDesTransform : ICryptoTransform
        {
            private readonly IBlockCipher cipher;
            private readonly ICipherParameters parameters;
            private readonly bool encrypt;

            public WeakDesTransform(IBlockCipher engine, CipherMode mode, byte[] key, byte[] iv, bool encrypt)
            {
                // Only ECB uses the bare engine. Every other CipherMode the provider reports is
                // run as CBC.
                cipher = mode == CipherMode.ECB ? engine : new CbcBlockCipher(engine);
                this.encrypt = encrypt;
                parameters = new KeyParameter(key);
                // Only CBC is given the IV. ECB has no chaining value, so it is initialised with
                // the bare key.
                if (mode != CipherMode.ECB)
                {
                    parameters = new ParametersWithIV(parameters, iv);
                }
                // Init runs here once. From then on CBC carries its chaining value from block to
                // block, so consecutive TransformBlock calls continue the same chain.
                cipher.Init(encrypt, parameters);
            }

            public int InputBlockSize { get { return 8; } }
            public int OutputBlockSize { get { return 8; } }
            public bool CanTransformMultipleBlocks { get { return true; } }
            public bool CanReuseTransform { get { return false; } }

            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                // Steps 8 bytes at a time. With inputCount 16 it processes offsets 0 and 8,
                // writing to the same offsets in the output.
                for (int i = 0; i < inputCount; i += 8)
                {
                    cipher.ProcessBlock(inputBuffer, inputOffset + i, outputBuffer, outputOffset + i);
                }
                // With no padding, the bytes written always equal the bytes read.
                return inputCount;
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // The output is exactly as long as the input; for example, 24 bytes in gives 24
                // bytes out.
                byte[] output = new byte[inputCount];
                TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
                // Calling Init again is how the Bouncy Castle cipher drops its CBC chaining state,
                // so the next message starts from the IV.
                cipher.Init(encrypt, parameters);
                return output;
            }

            public void Dispose() { }
        }
    }
}
