/*
 * Interfaces for an LZ match finder: IInWindowStream gives indexed access to a window over an
 * input stream, and IMatchFinder adds sizing, match search into a caller's array, and skipping.
 */
namespace SevenZip.Compression.LZ
{
    using System;

    interface IInWindowStream
    {
        void SetStream(System.IO.Stream inStream);
        void Init();
        void ReleaseStream();
        Byte GetIndexByte(int index);
        UInt32 GetMatchLen(int index, UInt32 distance, UInt32 limit);
        UInt32 GetNumAvailableBytes();
    }

    interface IMatchFinder : IInWindowStream
    {
        void Create(UInt32 historySize, UInt32 keepAddBufferBefore, UInt32 matchMaxLen, UInt32 keepAddBufferAfter);
        UInt32 GetMatches(UInt32[] distances);
        void Skip(UInt32 num);
    }
}
