/*
 * Supplies helpers missing from net472: lowercase hex, SHA256, an ASCII test, thread-pool wrappers
 * around file reads and writes, and a Contains overload that takes a comparison. It also declares
 * the nullable and related attribute types that net472 lacks, so annotated code builds against
 * that framework.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GALRANO.Host
{
    /// <summary>net472 没有这些便捷重载。</summary>
    internal static class NetCompat
    {
        public static string ToHex(byte[] b)
        {
            var sb = new System.Text.StringBuilder(b.Length * 2);
            // Each byte gives exactly two lowercase digits, for example 0x0A gives "0a", so the
            // string is twice the array length.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] Sha256(byte[] data)
        {
            // A new hasher is created and disposed on every call, so no instance is shared between
            // threads.
            using (var s = SHA256.Create()) return s.ComputeHash(data);
        }

        // net472 没有 char.IsAsciiLetterOrDigit。
        public static bool IsAsciiLetterOrDigit(char c) => c < 128 && char.IsLetterOrDigit(c);

        // net472 没有 File.*Async。
        public static Task<string> ReadAllTextAsync(string path) => Task.Run(() => File.ReadAllText(path));
        /// <summary>
        /// These run the synchronous call on a thread pool thread. They are not asynchronous I/O.
        /// </summary>
        public static Task<byte[]> ReadAllBytesAsync(string path) => Task.Run(() => File.ReadAllBytes(path));
        public static Task WriteAllBytesAsync(string path, byte[] data) => Task.Run(() => File.WriteAllBytes(path, data));
        /// <summary>
        /// Read afresh on each access.
        /// </summary>
        public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    internal static class StringCompat
    {
        /// <summary>
        /// Uses IndexOf with the given comparison. An empty value is found at index 0, so it
        /// returns true.
        /// </summary>
        public static bool Contains(this string s, string value, StringComparison cmp) => s.IndexOf(value, cmp) >= 0;
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Empty marker type: only its presence carries meaning.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field |
                    AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue |
                    AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        public NullableAttribute(byte b) => NullableFlags = new[] { b };
        /// <summary>
        /// One byte per annotated position. The single-byte constructor wraps its value in a
        /// one-element array.
        /// </summary>
        public NullableAttribute(byte[] b) => NullableFlags = b;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
                    AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        /// <summary>
        /// One byte that serves as the default for everything inside the annotated member.
        /// </summary>
        public NullableContextAttribute(byte b) => Flag = b;
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;
        /// <summary>
        /// Holds only the integer it was constructed with.
        /// </summary>
        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}
