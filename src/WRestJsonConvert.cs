/*
 * Converts objects to and from JSON with DataContractJsonSerializer, and converts strings to and
 * from dates, integers, booleans and enums for REST payloads. Empty input maps to null, or to -1
 * or a caller default for the bool and enum readers.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace weldaVo.Work.Tools
{
  public static class WRestJsonConvert
  {
    /// <summary>
    /// Null input yields an empty string, which FromJsonString turns back into null.
    /// </summary>
    public static string ToJsonString<T>(T input) where T : class
    {
      if (input == null)
      {
        return string.Empty;
      }

      string json = string.Empty;
      using (MemoryStream buffer = new MemoryStream())
      {
        // UseSimpleDictionaryFormat writes dictionaries as plain JSON objects instead of arrays of
        // key/value pairs.
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
        ser.WriteObject(buffer, input);
        // GetBuffer returns the stream's whole internal array, which can be longer than the bytes
        // written; the unused tail is zeros, so the text is cut at the first zero byte.
        var data = buffer.GetBuffer();
        var size = Array.IndexOf(data, (byte)0);
        json = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, size == -1 ? data.Length : size);
      }

      return json;
    }

    public static T FromJsonString<T>(string input) where T : class
    {
      if (String.IsNullOrWhiteSpace(input))
      {
        return null;
      }

      T obj = null;
      using (MemoryStream buffer = new MemoryStream(Encoding.UTF8.GetBytes(input)))
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
        // The as cast gives null when the result is of another type.
        obj = ser.ReadObject(buffer) as T;
      }

      return obj;
    }

    public static object FromJsonString(Type t, string input)
    {
      if (String.IsNullOrWhiteSpace(input))
      {
        return null;
      }

      object obj = null;
      using (MemoryStream buffer = new MemoryStream(Encoding.UTF8.GetBytes(input)))
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(t, new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
        obj = ser.ReadObject(buffer);
      }

      return obj;
    }

    /// <summary>
    /// Returns null for unset values and for sentinels: MinValue, MaxValue, anything at or before
    /// the SQL minimum, and the SQL maximum. Other values become UTC text with exactly three
    /// fractional digits, so 13:05:09 plus 7 ms becomes T13:05:09.007Z and any sub-millisecond
    /// ticks are dropped.
    /// </summary>
    public static string SerializeDateTime(DateTime? dt)
    {
      if (!dt.HasValue || dt == DateTime.MinValue || dt == DateTime.MaxValue ||
          dt <= SqlDateTime.MinValue.Value || dt == SqlDateTime.MaxValue.Value)
      {
        return null;
      }

      // Local and Unspecified kinds are both shifted as local time; a Utc value is left as it is.
      var utc = dt.Value.ToUniversalTime();
      var result = string.Format("{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:{5:00}.{6:000}Z",
              utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, utc.Millisecond);

      return result;
    }

    public static DateTime? DeserializeDateTime(string s)
    {
      if (String.IsNullOrEmpty(s))
      {
        return null;
      }

      // AssumeUniversal reads text without an offset as UTC, but the parsed value comes back as
      // local time, so it is converted back below.
      if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime dt))
      {
        return null;
      }

      return dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
    }

    public static string SerializeInt(int? n)
    {
      if (!n.HasValue)
      {
        return null;
      }

      return n.Value.ToString();
    }

    public static int? DeserializeInt(string s)
    {
      int? n = null;
      if (int.TryParse(s, out int i))
      {
        n = i;
      }

      return n;
    }

    /// <summary>
    /// Returns -1 for null or empty, 1 for text that parses as true, and 0 for false or for
    /// anything unparsable such as "yes".
    /// </summary>
    public static int DeserializeBool(string s)
    {
      if (String.IsNullOrEmpty(s))
      {
        return -1;
      }

      bool.TryParse(s, out bool b);

      return (b == false) ? 0 : 1;
    }

    /// <summary>
    /// Matches the names of the enum's values ignoring case and takes the first match; with no
    /// match, defaultValue is kept.
    /// </summary>
    public static T DeserializeEnum<T>(string s, T defaultValue)
    {
      T result = defaultValue;

      if (!String.IsNullOrEmpty(s))
      {
        foreach (T item in Enum.GetValues(typeof(T)))
        {
          if (s.Equals(item.ToString(), StringComparison.CurrentCultureIgnoreCase)) // assume the enum's string value is the same as its string representation
          {
            result = item;
            break;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Convert.ChangeType throws for values it cannot convert, for example text that is not a
    /// boolean.
    /// </summary>
    public static bool? SerializeAsBool(object o)
    {
      return (o == null) ? null : (bool?)Convert.ChangeType(o, typeof(bool));
    }

    public static double? SerializeAsDouble(object o)
    {
      return (o == null) ? null : (double?)Convert.ChangeType(o, typeof(double));
    }
  }
}
