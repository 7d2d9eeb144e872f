// Stand-in for the game's binary network/save package (ZPackage), written for this project.
// A little-endian byte buffer with typed writes and reads in the same order.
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
        Open();
    }

    public ZPackage(byte[] data)
    {
        Open();
        Load(data);
    }

    public ZPackage(string base64String)
    {
        Open();
        if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String));
    }

    private void Open()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int GetPos() => (int)m_stream.Position;

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    // Writes

    public void Write(byte data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        if (array == null) { m_writer.Write(0); return; }
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg == null ? new byte[0] : pkg.GetArray());

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2Int v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    // Reads

    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public short ReadShort() => m_reader.ReadInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2Int ReadVector2i()
    {
        int x = m_reader.ReadInt32(), y = m_reader.ReadInt32();
        return new Vector2Int(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }
}
