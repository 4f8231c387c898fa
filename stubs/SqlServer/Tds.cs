// Part of the SQL Server stand-in (see Program.cs): the TDS token writer and the RPC value reader.
using System.Text;

namespace SqlServerStandIn;

/// <summary>The SQL Server types this stand-in sends back, chosen per result column.</summary>
public enum ColumnType { Int, BigInt, Bit, Float, DateTime, String, Binary }

public class TdsWriter
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly MemoryStream buffer = new MemoryStream();

    public int Length => (int)buffer.Length;
    public byte[] ToArray() => buffer.ToArray();
    public void Byte(byte b) => buffer.WriteByte(b);
    public void Bytes(byte[] b) => buffer.Write(b, 0, b.Length);
    public void UInt16(ushort v) => Bytes(BitConverter.GetBytes(v));
    public void UInt16BE(ushort v) { Byte((byte)(v >> 8)); Byte((byte)v); }
    public void Int32(int v) => Bytes(BitConverter.GetBytes(v));
    public void Int64(long v) => Bytes(BitConverter.GetBytes(v));

    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UInt16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var data = new TdsWriter();
        data.Byte(type);
        data.BVarChar(newValue);
        data.BVarChar(oldValue);
        Byte(0xE3);
        UInt16((ushort)data.Length);
        Bytes(data.ToArray());
    }

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UInt16((ushort)(3 + newValue.Length + oldValue.Length));
        Byte(type);
        Byte((byte)newValue.Length);
        Bytes(newValue);
        Byte((byte)oldValue.Length);
        Bytes(oldValue);
    }

    public void Error(SqlError e)
    {
        var data = new TdsWriter();
        data.Int32(e.Number);
        data.Byte(1);   // state
        data.Byte(16);  // class
        data.UsVarChar(e.Message);
        data.BVarChar("SqlServerStandIn");
        data.BVarChar("");
        data.Int32(1);
        Byte(0xAA);
        UInt16((ushort)data.Length);
        Bytes(data.ToArray());
    }

    public void Done(ushort status, long rowCount) => DoneToken(0xFD, status, rowCount);

    /// <summary>SqlClient counts rows affected only when the command is not a SELECT (0xC1).</summary>
    public void DoneToken(byte token, ushort status, long rowCount, ushort command = 0xC1)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(rowCount);
    }

    /// <summary>
    /// Whatever a column was declared as, integers go out as INTN, strings as nvarchar(max) and
    /// binary values as varbinary(max), where SQL Server describes each column by its declared type
    /// and length.
    /// </summary>
    public void ColumnMetadata(IList<(string name, ColumnType type)> columns)
    {
        Byte(0x81);
        UInt16((ushort)columns.Count);
        foreach (var (name, type) in columns)
        {
            Int32(0);        // user type
            UInt16(0x0009);  // nullable, updateable unknown
            switch (type)
            {
                case ColumnType.Int: Byte(0x26); Byte(4); break;
                case ColumnType.BigInt: Byte(0x26); Byte(8); break;
                case ColumnType.Bit: Byte(0x68); Byte(1); break;
                case ColumnType.Float: Byte(0x6D); Byte(8); break;
                case ColumnType.DateTime: Byte(0x2A); Byte(7); break;
                case ColumnType.String: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
                case ColumnType.Binary: Byte(0xA5); UInt16(0xFFFF); break;
            }
            BVarChar(name);
        }
    }

    public void Row(IList<(string name, ColumnType type)> columns, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            object v = values[i];
            switch (columns[i].type)
            {
                case ColumnType.Int:
                    if (v == null) Byte(0); else { Byte(4); Int32(unchecked((int)Convert.ToInt64(v))); }
                    break;
                case ColumnType.BigInt:
                    if (v == null) Byte(0); else { Byte(8); Int64(Convert.ToInt64(v)); }
                    break;
                case ColumnType.Bit:
                    if (v == null) Byte(0); else { Byte(1); Byte((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); }
                    break;
                case ColumnType.Float:
                    if (v == null) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); }
                    break;
                case ColumnType.DateTime:
                    if (v == null) Byte(0);
                    else
                    {
                        var d = v as DateTime? ?? Values.ParseDateTime(v.ToString());
                        Byte(8);
                        Bytes(BitConverter.GetBytes(d.TimeOfDay.Ticks)[..5]);
                        Bytes(BitConverter.GetBytes((int)(d.Date.Ticks / TimeSpan.TicksPerDay))[..3]);
                    }
                    break;
                case ColumnType.String:
                    Plp(v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case ColumnType.Binary:
                    Plp(v == null ? null : v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString()));
                    break;
            }
        }
    }

    private void Plp(byte[] data)
    {
        if (data == null) { Int64(-1); return; }
        Int64(data.Length);
        if (data.Length > 0) { Int32(data.Length); Bytes(data); }
        Int32(0);
    }
}

/// <summary>Reads the parameter values of an RPC request.</summary>
public class TdsReader
{
    private readonly byte[] data;
    private int position;

    public TdsReader(byte[] data, int position) { this.data = data; this.position = position; }

    public bool AtEnd => position >= data.Length;
    public byte Byte() => data[position++];
    public ushort UInt16() { var v = BitConverter.ToUInt16(data, position); position += 2; return v; }
    public byte[] Take(int n) { var v = data[position..(position + n)]; position += n; return v; }
    public string Chars(int count) => Encoding.Unicode.GetString(Take(count * 2));

    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                int len = Byte();
                var b = Take(len);
                return len switch { 0 => null, 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            }
            case 0x68: // BITN
                Byte();
                return Byte() == 0 ? null : (object)(long)Byte();
            case 0x6D: // FLTN
            {
                Byte();
                int len = Byte();
                var b = Take(len);
                return len switch { 0 => null, 4 => (double)BitConverter.ToSingle(b), _ => BitConverter.ToDouble(b) };
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                int len = Byte();
                var b = Take(len);
                if (len == 0) return null;
                if (len == 4)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
            }
            case 0x2A: // DATETIME2N
            case 0x28: // DATEN
            {
                int scale = type == 0x2A ? Byte() : 0;
                int len = Byte();
                if (len == 0) return null;
                var b = Take(len);
                int timeLength = len - 3;
                long time = 0;
                for (int i = timeLength - 1; i >= 0; i--) time = (time << 8) | b[i];
                int days = b[timeLength] | (b[timeLength + 1] << 8) | (b[timeLength + 2] << 16);
                for (int i = scale; i < 7; i++) time *= 10;
                return new DateTime(days * TimeSpan.TicksPerDay + (type == 0x2A ? time : 0));
            }
            case 0xE7: // NVARCHAR
            case 0xA7: // BIGVARCHR
            {
                int max = UInt16();
                Take(5);
                var b = max == 0xFFFF ? Plp() : Short();
                if (b == null) return null;
                return type == 0xE7 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0xAD: // BIGBINARY
            case 0xA5: // BIGVARBIN
            {
                int max = UInt16();
                return max == 0xFFFF ? Plp() : Short();
            }
            // Parameter types not listed above, such as DECIMALN, GUID or MONEYN, which SQL Server
            // accepts, end in an error here.
            default:
                throw new SqlError($"Parameter type 0x{type:X2} is not supported");
        }
    }

    private byte[] Short()
    {
        int len = UInt16();
        return len == 0xFFFF ? null : Take(len);
    }

    private byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(data, position);
        position += 8;
        if (total == ulong.MaxValue) return null;
        var result = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(data, position);
            position += 4;
            if (chunk == 0) break;
            result.Write(Take(chunk));
        }
        return result.ToArray();
    }
}
