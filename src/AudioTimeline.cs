/*
 * Mixes two 16 kHz mono PCM sources onto one shared timeline of absolute sample indices. Ingest
 * stores each source's little-endian 16-bit samples in its own ring buffer, and Drain advances
 * Cursor, mixing whatever both sources supplied at each index.
 */
using System.Buffers.Binary;

namespace Calrobex;

sealed class AudioTimeline
{
    public const int Rate=16000; public const int Capacity=Rate*8;
    readonly float[][] samples=[new float[Capacity],new float[Capacity]];
    /// <summary>
    /// Each slot records which absolute sample it holds, starting at -1, so stale or unfilled slots
    /// are told apart from current ones.
    /// </summary>
    readonly long[][] marks=[Enumerable.Repeat(-1L,Capacity).ToArray(),Enumerable.Repeat(-1L,Capacity).ToArray()];
    public long Cursor{get;private set;}
    public long[]Delivered{get;}=new long[2];public long[]Missing{get;}=new long[2];public long[]Late{get;}=new long[2];
    public void Ingest(int source,long start,ReadOnlySpan<byte>pcm)
    {
        if(source is<0or>1||pcm.Length%2!=0)throw new InvalidDataException("PCM format");
        for(int i=0;i<pcm.Length/2;i++)
        {
            // Only indices in [Cursor, Cursor+Capacity) fit: with Cursor 0, index 128000 counts as
            // Late.
            long s=start+i; if(s<Cursor||s>=Cursor+Capacity){Late[source]++;continue;}
            int ix=(int)(s%Capacity);
            if(marks[source][ix]!=s)Delivered[source]++;
            samples[source][ix]=BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i*2,2))/32768f;
            marks[source][ix]=s;
        }
    }
    public byte[]Drain(long through)
    {
        int n=(int)Math.Clamp(through-Cursor,0,Capacity);
        var output=new byte[n*2];
        for(int frame=0;frame<n;frame++)
        {
            int ix=(int)(Cursor%Capacity); float mix=0;
            // Each source is halved so two full-scale samples sum to 1.0, written as 32767; an
            // absent or stale slot adds silence and counts as Missing.
            for(int source=0;source<2;source++)
                if(marks[source][ix]==Cursor)mix+=samples[source][ix]*.5f;
                else Missing[source]++;
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(frame*2,2),(short)Math.Round(Math.Clamp(mix,-1,1)*32767));
            Cursor++;
        }
        return output;
    }
}
