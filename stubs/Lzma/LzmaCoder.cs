// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Encoder and Decoder (outside code that no
// registry serves): the members LzmaHelper calls, handing the work on to SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder : ICoder, ISetCoderProperties, IWriteCoderProperties
    {
        private LzmaEncoderProperties encoderProperties = LzmaEncoderProperties.Default;

        /// <summary>
        /// SharpCompress takes the end marker, the dictionary size and the fast bytes; the other
        /// properties stay at its own values, which are the SDK's defaults.
        /// </summary>
        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            bool eos = false;
            int dictionary = 1 << 22;
            int numFastBytes = 32;
            for (int i = 0; i < propIDs.Length; i++)
            {
                switch (propIDs[i])
                {
                    case CoderPropID.EndMarker: eos = (bool)properties[i]; break;
                    case CoderPropID.DictionarySize: dictionary = (int)properties[i]; break;
                    case CoderPropID.NumFastBytes: numFastBytes = (int)properties[i]; break;
                }
            }
            encoderProperties = new LzmaEncoderProperties(eos, dictionary, numFastBytes);
        }

        public void WriteCoderProperties(Stream outStream)
        {
            using (var lzma = new LzmaStream(encoderProperties, false, Stream.Null))
                outStream.Write(lzma.Properties, 0, lzma.Properties.Length);
        }

        public void Code(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, ICodeProgress progress)
        {
            using (var lzma = new LzmaStream(encoderProperties, false, outStream))
                inStream.CopyTo(lzma);
        }
    }

    public class Decoder : ICoder, ISetDecoderProperties
    {
        private byte[] decoderProperties;

        public void SetDecoderProperties(byte[] properties)
        {
            decoderProperties = properties;
        }

        public void Code(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, ICodeProgress progress)
        {
            using (var lzma = new LzmaStream(decoderProperties, inStream, inSize, outSize))
                lzma.CopyTo(outStream);
        }
    }
}
