/*
 * Interfaces and property IDs for SevenZip coders: ICoder passes a stream through a coder with an
 * optional progress sink, and the property interfaces set settings by ID, write them to a stream
 * or apply a byte form to a decoder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SevenZip
{
    public interface ICodeProgress
    {
        void SetProgress(Int64 inSize, Int64 outSize);
    };

    public interface ICoder
    {
        void Code(System.IO.Stream inStream, System.IO.Stream outStream,
            Int64 inSize, Int64 outSize, ICodeProgress progress);
    }

    /// <summary>
    /// Numbered implicitly from 0, so DictionarySize is 1 and EndMarker is 14.
    /// </summary>
    public enum CoderPropID
    {
        DefaultProp = 0,
        DictionarySize,
        UsedMemorySize,
        Order,
        BlockSize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        NumFastBytes,
        MatchFinder,
        MatchFinderCycles,
        NumPasses,
        Algorithm,
        NumThreads,
        EndMarker
    };


    public interface ISetCoderProperties
    {
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    }


    public interface IWriteCoderProperties
    {
        void WriteCoderProperties(System.IO.Stream outStream);
    }


    public interface ISetDecoderProperties
    {
        void SetDecoderProperties(byte[] properties);
    }
}
