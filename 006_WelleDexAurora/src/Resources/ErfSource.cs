/*
 * Indexes a packaged resource archive so entries can be read by key later. The constructor checks
 * the 160-byte header and table bounds, then maps each resource key to an offset, a size and a
 * flag. The file handle stays open so `Read` can fetch entry bytes at their offsets. Flagged
 * entries in E1.0 archives are unwrapped on read. If parsing fails, the constructor disposes the
 * handle itself; otherwise `Dispose` closes it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using WelleDex.Aurora.Formats;

namespace WelleDex.Aurora.Resources;

/// <summary>
/// A packaged ERF/MOD/HAK/SAV. Only the entry table is read at open; entry bytes stay on disk until
/// requested.
/// </summary>
public sealed class ErfSource : IResourceSource, IDisposable
{
	readonly SafeFileHandle? _handle;
	readonly Dictionary<ResKey, (long Offset, int Size, bool Aurora)> _entries = new();

	public string Description { get; }
	/// <summary>Package type signature, e.g. "MOD" or "HAK".</summary>
	public string FileType { get; }
	/// <summary>Description string reference from the package header.</summary>
	public uint DescriptionStrRef { get; }

	public ErfSource(string path)
	{
		Description = path;
		_handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);

		try
		{
			Span<byte> header = stackalloc byte[160];
			if (RandomAccess.Read(_handle, header, 0) != header.Length)
				throw new InvalidDataException("Truncated ERF header.");

			FileType = Encoding.ASCII.GetString(header[..4]).Trim();
			var version = Encoding.ASCII.GetString(header.Slice(4, 4));
			int resRefSize;
			switch (version)
			{
				case "V1.0" or "E1.0": resRefSize = 16; break;
				case "V1.1":           resRefSize = 32; break;
				default:               throw new InvalidDataException("Unsupported ERF version.");
			}
			var encrypted = version == "E1.0";
			// Each key row holds the name, a 4-byte id and a 2-byte type, padded to 8 bytes after
			// the name; E1.0 adds 20 bytes. So V1.0 gives 24, V1.1 gives 40 and E1.0 gives 44.
			var keyEntrySize = resRefSize + 8 + (encrypted ? 20 : 0);
			var resEntrySize = encrypted ? 16 : 8;

			var entryCount = (int)Le32(header, 16);
			var keyTable = Le32(header, 24);
			var resTable = Le32(header, 28);
			DescriptionStrRef = Le32(header, 40);

			var fileLen = RandomAccess.GetLength(_handle);
			// A count of 2^31 or more wraps negative in the int cast and is caught here. The upper
			// bound keeps the byte-array sizes below within int range.
			if (entryCount < 0 || entryCount > int.MaxValue / keyEntrySize
				|| keyTable < 160 || resTable < 160
				|| keyTable + (long)entryCount * keyEntrySize > fileLen
				|| resTable + (long)entryCount * resEntrySize > fileLen)
				throw new InvalidDataException("Invalid ERF resource tables.");

			var keys = new byte[entryCount * keyEntrySize];
			RandomAccess.Read(_handle, keys, keyTable);
			var values = new byte[entryCount * resEntrySize];
			RandomAccess.Read(_handle, values, resTable);

			for (var i = 0; i < entryCount; i++)
			{
				var k = i * keyEntrySize;
				var name = Bin.FixedString(keys, k, resRefSize);
				// The id selects the row in the resource table, so key order and value order may
				// differ.
				var id = (int)Le32(keys, k + resRefSize);
				var type = BinaryPrimitives.ReadUInt16LittleEndian(keys.AsSpan(k + resRefSize + 4));
				// Entries with an out-of-range id or an empty name are skipped.
				if (id < 0 || id >= entryCount || name.Length == 0) continue;

				var v = id * resEntrySize;
				var offset = Le32(values, v);
				var length = (long)Le32(values, v + 4);
				// Only the 16-byte E1.0 rows carry this third field.
				var aurora = encrypted && Le32(values, v + 8) != 0;

				// Entries reading past the end of the file are skipped.
				if (length is > int.MaxValue or < 0 || offset + length > fileLen) continue;

				// If two entries share a name and type, the later one replaces the earlier.
				_entries[ResKey.Of(name, type)] = ((uint)offset, (int)length, aurora);
			}
		}
		catch
		{
			_handle.Dispose();
			throw;
		}
	}

	public bool Contains(ResKey key) => _entries.ContainsKey(key);

	public byte[]? Read(ResKey key)
	{
		if (!_entries.TryGetValue(key, out var e))
			return null;
		var raw = new byte[e.Size];
		RandomAccess.Read(_handle!, raw, e.Offset);
		if (!e.Aurora)
			return raw;
		try
		{
			// Malformed wrapped data returns null, the same result as a missing key.
			return CompressedBuffer.Unwrap("XRES", raw);
		}
		catch (InvalidDataException)
		{
			return null;
		}
	}

	public IEnumerable<ResKey> Keys => _entries.Keys;

	public void Dispose() => _handle?.Dispose();

	/// <summary>
	/// Reads a little-endian uint at byte offset o.
	/// </summary>
	static uint Le32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
}
