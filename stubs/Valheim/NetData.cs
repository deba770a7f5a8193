// Stand-in for Valheim (network data: ZDOID, ZDO, ZPackage), not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// Id of a networked object: the creating session's user id and a running number. None is 0:0.
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// Networked key/value store. String keys are stored under their stable hash, as int keys are.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    /// <summary>
    /// Only float, int, long, string and Quaternion values are kept here, while Valheim's ZDO also
    /// stores Vector3 and byte array values, which have no Set or Get in this stub.
    /// </summary>
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    // Bumped on every change so replication can send only what is new.
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, long owner)
    {
        m_uid = id;
        m_owner = owner;
    }

    public bool IsValid() => !m_uid.IsNone();
    public long GetOwner() => m_owner;
    public bool IsOwner() => ZNet.instance != null && m_owner == ZNet.instance.GetUID();

    private void Put<T>(Dictionary<int, T> map, int key, T value)
    {
        if (map.TryGetValue(key, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[key] = value;
        DataRevision++;
    }

    private static T Take<T>(Dictionary<int, T> map, int key, T defaultValue) => map.TryGetValue(key, out T v) ? v : defaultValue;

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    // Replication: the revision and every value, as the owner has them; Deserialize replaces this copy's values.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(DataRevision);
        Save(pkg, m_floats, pkg.Write);
        Save(pkg, m_ints, pkg.Write);
        Save(pkg, m_longs, pkg.Write);
        Save(pkg, m_strings, pkg.Write);
        Save(pkg, m_quats, pkg.Write);
    }

    public void Deserialize(ZPackage pkg)
    {
        DataRevision = pkg.ReadUInt();
        Load(pkg, m_floats, pkg.ReadSingle);
        Load(pkg, m_ints, pkg.ReadInt);
        Load(pkg, m_longs, pkg.ReadLong);
        Load(pkg, m_strings, pkg.ReadString);
        Load(pkg, m_quats, pkg.ReadQuaternion);
    }

    private static void Save<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (KeyValuePair<int, T> pair in map)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void Load<T>(ZPackage pkg, Dictionary<int, T> map, Func<T> read)
    {
        map.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int key = pkg.ReadInt();
            map[key] = read();
        }
    }

    public override string ToString() => "ZDO " + m_uid;
}

// Byte package: a BinaryWriter/BinaryReader (UTF-8) over one growable MemoryStream.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(bool value) { m_writer.Write(value); }
    public void Write(int value) { m_writer.Write(value); }
    public void Write(uint value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(double value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value ?? ""); }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException("Bad byte array length " + length);
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public int GetPos()
    {
        m_writer.Flush();
        return (int)m_stream.Position;
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    // The whole content, whatever the read position.
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
