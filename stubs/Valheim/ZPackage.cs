// Stand-in for Valheim's ZPackage: the byte package RPC arguments and packed ZDO values travel in.
// Writes append to a memory stream, reads run from the read position in the same order; the bytes
// round-trip through base64 (GetBase64 / ZPackage(string)) and byte arrays (GetArray / ZPackage(byte[])).
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null) Load(data);
    }

    private void Load(byte[] data)
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    // Writes always go to the end, whatever has been read so far.
    private BinaryWriter W()
    {
        m_stream.Position = m_stream.Length;
        return m_writer;
    }

    private long _readPos;

    private BinaryReader R()
    {
        m_stream.Position = _readPos;
        return m_reader;
    }

    private T Read<T>(Func<BinaryReader, T> f)
    {
        T v = f(R());
        _readPos = m_stream.Position;
        return v;
    }

    public void Write(int v) { W().Write(v); }
    public void Write(float v) { W().Write(v); }
    public void Write(string v) { W().Write(v ?? ""); }

    public void Write(Vector3 v)
    {
        var w = W();
        w.Write(v.x); w.Write(v.y); w.Write(v.z);
    }

    public int ReadInt() { return Read(r => r.ReadInt32()); }
    public float ReadSingle() { return Read(r => r.ReadSingle()); }
    public string ReadString() { return Read(r => r.ReadString()); }

    public Vector3 ReadVector3()
    {
        return Read(r => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public string GetBase64()
    {
        return Convert.ToBase64String(GetArray());
    }

    // A copy holding the same bytes, read from the start: what a receiver gets.
    public ZPackage Copy()
    {
        return new ZPackage(GetArray());
    }
}
