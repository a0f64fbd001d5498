/*
 * Computes S3-style payload checksums incrementally and holds settings for a payload. A caller
 * gets a checksum object from an algorithm name, feeds data to Append in any number of chunks,
 * then reads the digest as Base64 with FinishBase64. Unknown names give null, and the SHA variants
 * must be disposed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using FileServerLib.Models;

namespace FileServerLib.Services.S3;

internal abstract class S3Checksum : IDisposable
{
    /// <summary>
    /// Lists the five names that Create recognises.
    /// </summary>
    public static readonly string[] Algorithms = ["crc32", "crc32c", "crc64nvme", "sha1", "sha256"];

    /// <summary>
    /// Matching ignores case through ToLowerInvariant, and a null or unrecognised name returns null
    /// instead of throwing; the two CRC32 variants differ only in the reflected polynomial.
    /// </summary>
    public static S3Checksum? Create(string? algorithm)
        => algorithm?.ToLowerInvariant() switch
        {
            "crc32" => new Crc32Checksum(0xEDB88320),
            "crc32c" => new Crc32Checksum(0x82F63B78),
            "crc64nvme" => new Crc64NvmeChecksum(),
            "sha1" => new HashChecksum(HashAlgorithmName.SHA1),
            "sha256" => new HashChecksum(HashAlgorithmName.SHA256),
            _ => null
        };

    public abstract void Append(ReadOnlySpan<byte> data);
    public abstract string FinishBase64();
    public virtual void Dispose() { }

    /// <summary>
    /// Each instance builds its own 256-entry table, and the register starts at all ones.
    /// </summary>
    private sealed class Crc32Checksum(uint reflectedPolynomial) : S3Checksum
    {
        private readonly uint[] _table = BuildTable(reflectedPolynomial);
        private uint _crc = 0xFFFFFFFF;

        private static uint[] BuildTable(uint reflectedPolynomial)
        {
            uint[] table = new uint[256];
            for (uint index = 0; index < 256; index++)
            {
                uint crc = index;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Reflected, low-bit-first step: if the low bit is set, shift right and xor
                    // the polynomial; index 0 stays 0 through all eight rounds, so table[0] is 0.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ reflectedPolynomial : crc >> 1;
                }

                table[(int)index] = crc;
            }

            return table;
        }

        public override void Append(ReadOnlySpan<byte> data)
        {
            uint crc = _crc;
            foreach (byte value in data)
            {
                // The low byte of the register xor the input byte picks the table entry, which is
                // xored with the register shifted right by 8; keeping the result in _crc lets
                // Append run chunk by chunk.
                crc = _table[(int)((crc ^ value) & 0xFF)] ^ crc >> 8;
            }

            _crc = crc;
        }

        public override string FinishBase64()
        {
            Span<byte> bytes = stackalloc byte[4];
            // The register is inverted and written big-endian, so 4 bytes give an 8-character
            // Base64 string; _crc is not reset, so a second call returns the same value.
            BinaryPrimitives.WriteUInt32BigEndian(bytes, ~_crc);
            return Convert.ToBase64String(bytes);
        }
    }

    private sealed class Crc64NvmeChecksum : S3Checksum
    {
        /// <summary>
        /// A static table is built once and shared by every instance.
        /// </summary>
        private static readonly ulong[] Table = BuildTable();
        private ulong _crc = ulong.MaxValue;

        private static ulong[] BuildTable()
        {
            const ulong reflectedPolynomial = 0x9A6C9329AC4BC9B5;
            ulong[] table = new ulong[256];
            for (ulong index = 0; index < 256; index++)
            {
                ulong crc = index;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ reflectedPolynomial : crc >> 1;
                }

                table[index] = crc;
            }

            return table;
        }

        public override void Append(ReadOnlySpan<byte> data)
        {
            ulong crc = _crc;
            foreach (byte value in data)
            {
                crc = Table[(crc ^ value) & 0xFF] ^ crc >> 8;
            }

            _crc = crc;
        }

        public override string FinishBase64()
        {
            Span<byte> bytes = stackalloc byte[8];
            // 8 big-endian bytes give a 12-character Base64 string.
            BinaryPrimitives.WriteUInt64BigEndian(bytes, ~_crc);
            return Convert.ToBase64String(bytes);
        }
    }

    private sealed class HashChecksum(HashAlgorithmName name) : S3Checksum
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(name);

        public override void Append(ReadOnlySpan<byte> data) => _hash.AppendData(data);
        /// <summary>
        /// GetHashAndReset returns the digest and resets the hash for reuse.
        /// </summary>
        public override string FinishBase64() => Convert.ToBase64String(_hash.GetHashAndReset());
        public override void Dispose() => _hash.Dispose();
    }
}

/// <summary>
/// Every property is init-only, so the settings are fixed once the object initializer has run.
/// </summary>
internal sealed class S3PayloadOptions
{
    public long MaxBytes { get; init; }
    public long? ExpectedLength { get; init; }
    public string? ExpectedSha256Hex { get; init; }
    public byte[]? ExpectedMd5 { get; init; }
    public string? HeaderChecksumAlgorithm { get; init; }
    public string? HeaderChecksumValue { get; init; }
    public string? TrailerChecksumAlgorithm { get; init; }
    public Func<IReadOnlyDictionary<string, string>>? TrailerProvider { get; init; }
    public bool ComputeSha256 { get; init; }
}
