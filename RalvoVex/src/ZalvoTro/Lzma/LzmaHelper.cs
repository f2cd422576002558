/*
 * Compresses and decompresses byte arrays with the LZMA SDK coder. The format is five property
 * bytes, then an eight-byte little-endian uncompressed size, then the compressed stream. The
 * public array methods wrap the data in memory streams and call the private stream methods, so
 * Decompress expects exactly the layout that Compress writes.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;

namespace ZalvoTro.Lzma
{
    static internal class LzmaHelper
    {
        public static Byte[] Compress(Byte[] data)
        {
            using (MemoryStream inStream = new MemoryStream(data))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    LzmaHelper.Compress(inStream, outStream);
                    return outStream.ToArray();
                }
            }
        }

        public static Byte[] Decompress(Byte[] data)
        {
            using (MemoryStream inStream = new MemoryStream(data))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    LzmaHelper.Decompress(inStream, outStream);
                    return outStream.ToArray();
                }
            }
        }

        private static void Compress(Stream inStream, Stream outStream)
        {
            SevenZip.CoderPropID[] propIDs = 
			{
				SevenZip.CoderPropID.DictionarySize,
				SevenZip.CoderPropID.PosStateBits,
				SevenZip.CoderPropID.LitContextBits,
				SevenZip.CoderPropID.LitPosBits,
				SevenZip.CoderPropID.Algorithm,
				SevenZip.CoderPropID.NumFastBytes,
				SevenZip.CoderPropID.MatchFinder,
				SevenZip.CoderPropID.EndMarker
			};

            // 64 KiB dictionary: 1 << 16 is 65536 bytes.
            Int32 dictionary = 1 << 16;
            Int32 posStateBits = 2;
            Int32 litContextBits = 3; // for normal files
            Int32 litPosBits = 0;
            Int32 algorithm = 2;
            Int32 numFastBytes = 128;
            String mf = "bt4";
            // With no end marker, the decoder relies on the stored size to know where to stop.
            Boolean eos = false;

            object[] properties =
			{
				dictionary,
				posStateBits,
				litContextBits,
				litPosBits,
				algorithm,
				numFastBytes,
				mf,
				eos
			};

            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            encoder.SetCoderProperties(propIDs, properties);
            // Writes the five property bytes that Decompress reads back first.
            encoder.WriteCoderProperties(outStream);
            Int64 fileSize;
            if (eos)
                fileSize = -1;
            else
                fileSize = inStream.Length;
            // Stores the size little-endian. For 1000 bytes (0x3E8) this writes E8 03 followed by
            // six zero bytes.
            for (int i = 0; i < 8; i++)
                outStream.WriteByte((Byte)(fileSize >> (8 * i)));
            // Sizes of -1 let the encoder read the input to its end.
            encoder.Code(inStream, outStream, -1, -1, null);
        }

        private static void Decompress(Stream inStream, Stream outStream)
        {
            byte[] properties = new byte[5];
            // On a MemoryStream, Read returns all remaining bytes up to the count, so a short read
            // means the input is shorter than five bytes.
            if (inStream.Read(properties, 0, 5) != 5)
                throw new Exception("input .lzma is too short");

            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
            decoder.SetDecoderProperties(properties);

            long outSize = 0;
            for (int i = 0; i < 8; i++)
            {
                int v = inStream.ReadByte();
                if (v < 0)
                    throw new Exception("Can't Read 1");
                // Rebuilds the size written by Compress, least significant byte first.
                outSize |= ((long)(byte)v) << (8 * i);
            }
            // Everything after the 13-byte header counts as compressed data. This needs a seekable
            // stream for Length and Position.
            long compressedSize = inStream.Length - inStream.Position;
            decoder.Code(inStream, outStream, compressedSize, outSize, null);
        }
    }
}
