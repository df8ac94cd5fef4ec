/*
 * Writes a mono 16-bit 16 kHz PCM WAV file incrementally. The constructor writes a zero-length
 * header, Append adds raw samples at the end, and Checkpoint or Dispose rewrites the size fields
 * so the file stays readable. Recover repairs such a file after an interrupted session by checking
 * its fixed format bytes and recomputing the sizes from the file length.
 */
using System.Buffers.Binary;

namespace Calrobex;

sealed class WaveJournal : IDisposable
{
    readonly FileStream file;
    public string Path{get;}
    public long WrittenFrames{get;private set;}
    public WaveJournal(string path)
    {
        // CreateNew fails if the path exists, so an earlier journal is never overwritten.
        Path=path; file=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read,4096);
        file.Write(Header(0)); file.Flush(true);
    }
    public void Append(ReadOnlySpan<byte> data)
    {
        if(data.Length%2!=0||file.Length+data.Length>uint.MaxValue)throw new IOException("WAV limit");
        file.Position=file.Length; file.Write(data);
    }
    public void Checkpoint()
    {
        // Drops a trailing odd byte: a file of 44+32001 bytes becomes 32000 data bytes, 16000
        // frames, one second.
        long bytes=(file.Length-44)/2*2;
        if(bytes<0||bytes>uint.MaxValue-36)throw new InvalidDataException("WAV length");
        file.SetLength(44+bytes); file.Position=0; file.Write(Header((uint)bytes)); file.Flush(true);
        WrittenFrames=bytes/2;
    }
    public static void RecoverOwnedFile(string path)
    {
        using var file=DesktopFiles.Open(path,uint.MaxValue,true,false);
        Recover(file);
    }
    public static void Recover(FileStream file)
    {
        file.Position=0; if(file.Length<44||file.Length>uint.MaxValue)throw new InvalidDataException("WAV length");
        Span<byte> hdr=stackalloc byte[44]; file.ReadExactly(hdr);
        var expected=Header(0);
        // Bytes 4-7 and 40-43 are the size fields, which may be stale, so only the rest is
        // compared.
        if(!hdr[..4].SequenceEqual(expected.AsSpan(0,4))||!hdr[8..40].SequenceEqual(expected.AsSpan(8,32)))
            throw new InvalidDataException("WAV format");
        uint bytes=(uint)((file.Length-44)/2*2);
        file.SetLength(44+bytes); file.Position=0; file.Write(Header(bytes)); file.Flush(true);
    }
    public static byte[]Header(uint bytes)
    {
        // The RIFF size counts everything after its own eight bytes, hence data length plus 36.
        var h=new byte[44];
        "RIFF"u8.CopyTo(h); BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4),bytes+36);
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16),16);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20),1);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(22),1);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24),AudioTimeline.Rate);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(28),AudioTimeline.Rate*2);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(32),2);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(34),16);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40),bytes);
        return h;
    }
    public void Dispose(){try{Checkpoint();}finally{file.Dispose();}}
}
