// Stand-in for the game's binary network package (ZPackage) and RPC argument (de)serialization.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { v ??= Array.Empty<byte>(); m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) => Write(p?.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("bad byte array length " + n);
        return m_reader.ReadBytes(n);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());

    // RPC arguments: written in order, each by its runtime type.
    public static void Serialize(object[] args, ZPackage pkg)
    {
        if (args == null) return;
        foreach (object a in args)
        {
            switch (a)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                default: throw new ArgumentException("RPC argument type not supported: " + (a == null ? "null" : a.GetType().FullName));
            }
        }
    }

    public static object[] Deserialize(Type[] types, ZPackage pkg)
    {
        var r = new object[types.Length];
        for (int i = 0; i < types.Length; i++)
        {
            Type t = types[i];
            r[i] = t == typeof(int) ? pkg.ReadInt() : t == typeof(uint) ? pkg.ReadUInt() : t == typeof(long) ? pkg.ReadLong()
                : t == typeof(float) ? pkg.ReadSingle() : t == typeof(double) ? pkg.ReadDouble() : t == typeof(bool) ? pkg.ReadBool()
                : t == typeof(string) ? pkg.ReadString() : t == typeof(byte[]) ? pkg.ReadByteArray() : t == typeof(ZPackage) ? pkg.ReadPackage()
                : t == typeof(Vector3) ? pkg.ReadVector3() : t == typeof(Quaternion) ? pkg.ReadQuaternion() : t == typeof(ZDOID) ? pkg.ReadZDOID()
                : t == typeof(Vector2i) ? (object)pkg.ReadVector2i()
                : throw new ArgumentException("RPC parameter type not supported: " + t.FullName);
        }
        return r;
    }
}
