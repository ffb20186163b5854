/*
 * Adds two extension helpers. Lookup rethrows a missing-key exception with the key stored in its
 * Data under "key".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace QvQVXConnector {
  internal static class HelperMethods {
    internal static TValue Lookup<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) {
      try {
        return dictionary[key];
      } catch(KeyNotFoundException kke) {
        kke.Data.Add("key", key);
        throw;
      }
    }

    /// <summary>
    /// Writes a 4-byte Int32 byte count and then the UTF-8 bytes, so "é" is written as count 2
    /// followed by two bytes.
    /// </summary>
    internal static void WriteProperly(this BinaryWriter writer, string value) {
      var valuebytes = UTF8Encoding.UTF8.GetBytes(value);
      writer.Write(valuebytes.Length);
      writer.Write(valuebytes);
    }
  }
}
