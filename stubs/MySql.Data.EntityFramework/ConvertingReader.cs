// Part of the stand-in for MySQL Connector/NET's EF6 provider (MySql.Data.EntityFramework), which no registry here
// serves. EF6 reads each column with the typed getter of the mapped CLR type, while MySQL widens computed columns
// (UNION ALL with NULL, CASE, CAST ... AS SIGNED) and keeps GUIDs as CHAR(36): this reader converts the value.
using System;
using System.Collections;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    internal sealed class ConvertingReaders : DbCommandInterceptor
    {
        public override void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            if (command is MySqlCommand && interceptionContext.Result is MySqlDataReader reader)
                interceptionContext.Result = new ConvertingReader(reader);
        }
    }

    internal sealed class ConvertingReader : DbDataReader
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly DbDataReader reader;

        public ConvertingReader(DbDataReader reader) => this.reader = reader;

        public override bool GetBoolean(int i) => Convert.ToBoolean(reader.GetValue(i), Invariant);
        public override byte GetByte(int i) => Convert.ToByte(reader.GetValue(i), Invariant);
        public override char GetChar(int i) => Convert.ToChar(reader.GetValue(i), Invariant);
        public override DateTime GetDateTime(int i) => Convert.ToDateTime(reader.GetValue(i), Invariant);
        public override decimal GetDecimal(int i) => Convert.ToDecimal(reader.GetValue(i), Invariant);
        public override double GetDouble(int i) => Convert.ToDouble(reader.GetValue(i), Invariant);
        public override float GetFloat(int i) => Convert.ToSingle(reader.GetValue(i), Invariant);
        public override short GetInt16(int i) => Convert.ToInt16(reader.GetValue(i), Invariant);
        public override int GetInt32(int i) => Convert.ToInt32(reader.GetValue(i), Invariant);
        public override long GetInt64(int i) => Convert.ToInt64(reader.GetValue(i), Invariant);
        public override string GetString(int i) => Convert.ToString(reader.GetValue(i), Invariant);

        public override Guid GetGuid(int i)
        {
            var value = reader.GetValue(i);
            return value is Guid g ? g : value is byte[] b ? new Guid(b) : new Guid(Convert.ToString(value, Invariant));
        }

        // EF's async reads go through GetFieldValueAsync, which ends here.
        public override T GetFieldValue<T>(int i)
        {
            var value = reader.GetValue(i);
            return value is T t ? t : typeof(T) == typeof(Guid) ? (T)(object)GetGuid(i)
                : typeof(T) == typeof(string) ? (T)(object)GetString(i) : (T)Convert.ChangeType(value, typeof(T), Invariant);
        }

        public override object GetValue(int i) => reader.GetValue(i);
        public override int GetValues(object[] values) => reader.GetValues(values);
        public override bool IsDBNull(int i) => reader.IsDBNull(i);
        public override long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(i, offset, buffer, bufferOffset, length);
        public override long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) => reader.GetChars(i, offset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int i) => reader.GetDataTypeName(i);
        public override Type GetFieldType(int i) => reader.GetFieldType(i);
        public override string GetName(int i) => reader.GetName(i);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override IEnumerator GetEnumerator() => ((IEnumerable)reader).GetEnumerator();
        public override object this[int i] => reader[i];
        public override object this[string name] => reader[name];
        public override int Depth => reader.Depth;
        public override int FieldCount => reader.FieldCount;
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override bool NextResult() => reader.NextResult();
        public override bool Read() => reader.Read();
        public override void Close() => reader.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
