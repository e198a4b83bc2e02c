using System.Buffers.Binary;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using ICSharpCode.Decompiler.DebugInfo;
using SequencePoint = ICSharpCode.Decompiler.DebugInfo.SequencePoint;

namespace Hive.IsvXRay.Core;

// Reads local-variable names and line tables for the decompiler, from classic PDBs
// (read as the MSF container) and from portable PDBs.
public sealed class WindowsPdb : IDebugInfoProvider
{
    /// <summary>
    /// The full header signature is compared byte for byte, including its trailing zero padding.
    /// </summary>
    static readonly byte[] Magic = "Microsoft C/C++ MSF 7.00\r\n\u001ADS\0\0\0"u8.ToArray();
    const ushort SymEnd = 0x0006, SymManSlot = 0x1120, SymGManProc = 0x112A, SymLManProc = 0x112B;
    const int DebugLines = 0xF2;
    /// <summary>
    /// Source lines are masked to 24 bits before this comparison, and a match is stored as -1, the
    /// same value the portable reader uses for hidden sequence points.
    /// </summary>
    const int HiddenLine = 0xFEEFEE; // debugger convention "no source"

    /// <summary>
    /// Method token to (slot index to name); a missing token means no names are known for that
    /// method.
    /// </summary>
    readonly Dictionary<int, Dictionary<int, string>> locals;
    /// <summary>
    /// Method token to (IL offset, line) pairs in the order they were read; a line of -1 marks a
    /// hidden point.
    /// </summary>
    readonly Dictionary<int, List<(int Offset, int Line)>> lines;

    WindowsPdb(string path, Dictionary<int, Dictionary<int, string>> locals,
        Dictionary<int, List<(int, int)>>? lines = null)
    {
        SourceFileName = path;
        this.locals = locals;
        // Callers that found no line data pass null, which becomes an empty map so the lookups
        // below never see null.
        this.lines = lines ?? [];
    }

    public string Description => "Windows PDB " + Path.GetFileName(SourceFileName);
    public string SourceFileName { get; }

    public static WindowsPdb? ForModule(string modulePath)
    {
        // Only a file with the module's base name and a .pdb extension in the same folder is
        // tried.
        var path = Path.ChangeExtension(modulePath, ".pdb");
        if (!File.Exists(path))
            return null;
        try
        {
            // Format and I/O failures listed in the filter become null, so a bad PDB just means no
            // debug names; any other exception still propagates.
            return Read(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public static WindowsPdb Read(string path)
    {
        var file = File.ReadAllBytes(path);
        // The portable format is tested first because its metadata root signature sits at offset
        // 0, where a classic file has its MSF text header.
        if (file.Length >= 4 && file.AsSpan(0, 4).SequenceEqual("BSJB"u8))
            return ReadPortable(path, file);
        // 56 bytes covers the last header field the Msf constructor reads, the four-byte block-map
        // block number at offset 52.
        if (file.Length < 56 || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(path + " is not a Windows PDB");
        var msf = new Msf(file);
        var result = new Dictionary<int, Dictionary<int, string>>();
        var linesOut = new Dictionary<int, List<(int, int)>>();
        // Stream 3 is read as the module list; Msf.Stream returns an empty array if that stream
        // does not exist, which the length check then turns into an empty result.
        var info = msf.Stream(3);
        if (info.Length < 64)
            return new(path, result);
        // The size of the module-record area is read at offset 24; records start after the 64-byte
        // header and are clipped to the stream length.
        var moduleInfoSize = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(24));
        var record = 64;
        var end = Math.Min(info.Length, 64 + moduleInfoSize);
        // Each record has 64 fixed bytes followed by two zero-terminated names; the loop stops
        // when a full fixed part no longer fits.
        while (record + 64 <= end)
        {
            var stream = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(record + 34));
            var symbolBytes = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(record + 36));
            var c13Bytes = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(record + 44));
            var fileBytes = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(record + 40));
            // The record fields must be read before moving on, since the cursor is then advanced
            // past the fixed part and both names.
            record += 64;
            record = SkipString(info, SkipString(info, record));
            // Rounds the cursor up to the next multiple of four, for example 77 becomes 80.
            record = record + 3 & ~3;
            // A stream number of 0xFFFF means the module has no stream, and a symbol size of 4 or
            // less leaves nothing after the four-byte signature.
            if (stream == ushort.MaxValue || symbolBytes <= 4)
                continue;
            var module = msf.Stream(stream);
            var procedures = ReadSymbols(module, symbolBytes, result);
            // The line subsections start after the symbol bytes plus the block whose size was read
            // at record offset 40; the sum is computed in long so large sizes cannot wrap before
            // the bounds check.
            if (c13Bytes > 0 && fileBytes >= 0 && symbolBytes + fileBytes + (long)c13Bytes <= module.Length)
                ReadLines(module.AsSpan(symbolBytes + fileBytes, c13Bytes), procedures, linesOut);
        }
        return new(path, result, linesOut);
    }

    // Line n covers IL offsets [o_n, o_{n+1}); a subsection contribution's records are
    // grouped per file. Only subsections whose procedure the symbol stream named are
    // kept, keyed by that procedure's method token.
    static void ReadLines(ReadOnlySpan<byte> c13, Dictionary<(int, int), int> procedures,
        Dictionary<int, List<(int, int)>> result)
    {
        // Each subsection is an 8-byte kind and size header followed by its data; parsing stops at
        // the first header that does not fit.
        for (var subsection = 0; subsection + 8 <= c13.Length;)
        {
            var kind = BinaryPrimitives.ReadInt32LittleEndian(c13[subsection..]);
            var size = BinaryPrimitives.ReadInt32LittleEndian(c13[(subsection + 4)..]);
            var data = subsection + 8;
            var next = data + size;
            if (size < 0 || next > c13.Length)
                return;
            // A lines subsection needs at least 12 header bytes: a procedure offset and segment
            // that must match a pair collected by ReadSymbols.
            if (kind == DebugLines && size >= 12)
            {
                var offset = BinaryPrimitives.ReadInt32LittleEndian(c13[data..]);
                var segment = BinaryPrimitives.ReadUInt16LittleEndian(c13[(data + 4)..]);
                if (procedures.TryGetValue((segment, offset), out var methodToken))
                {
                    var list = new List<(int, int)>();
                    // Each block has a 12-byte header whose count gives the number of 8-byte
                    // (offset, line) entries and whose contribution gives the full block size, so
                    // the next block is found by skipping contribution bytes.
                    for (var block = data + 12; block + 12 <= next;)
                    {
                        var count = BinaryPrimitives.ReadInt32LittleEndian(c13[(block + 4)..]);
                        var contribution = BinaryPrimitives.ReadInt32LittleEndian(c13[(block + 8)..]);
                        // count * 8L is computed in long so a huge count cannot overflow into a
                        // value that passes the bounds check.
                        if (count < 0 || contribution < 12 || block + 12 + count * 8L > next)
                            break;
                        for (var index = 0; index < count; index++)
                        {
                            var entry = block + 12 + index * 8;
                            // Only the low 24 bits hold the line number; the upper bits are
                            // discarded.
                            var line = BinaryPrimitives.ReadInt32LittleEndian(c13[(entry + 4)..]) & 0xFFFFFF;
                            list.Add((BinaryPrimitives.ReadInt32LittleEndian(c13[entry..]),
                                line == HiddenLine ? -1 : line));
                        }
                        block += contribution;
                    }
                    // If a second subsection names the same procedure, its list replaces the
                    // earlier one rather than being appended.
                    result[methodToken] = list;
                }
            }
            // Subsection data is padded to four bytes, so a size of 13 moves the cursor 16 bytes
            // past the data start.
            subsection = data + (size + 3 & ~3);
        }
    }

    static WindowsPdb ReadPortable(string path, byte[] file)
    {
        var result = new Dictionary<int, Dictionary<int, string>>();
        var lines = new Dictionary<int, List<(int, int)>>();
        try
        {
        // size: 0 makes the provider read the whole stream; the byte array is already in memory.
        using var provider = MetadataReaderProvider.FromPortablePdbStream(
            new MemoryStream(file), MetadataStreamOptions.Default, size: 0);
        var reader = provider.GetMetadataReader();
        foreach (var methodHandle in reader.MethodDebugInformation)
        {
            var debug = reader.GetMethodDebugInformation(methodHandle);
            var points = debug.GetSequencePoints()
                .Select(point => (point.Offset, point.IsHidden ? -1 : point.StartLine)).ToList();
            if (points.Count > 0)
                lines[MetadataTokens.GetToken(methodHandle.ToDefinitionHandle())] = points;
        }
        // A method can have several local scopes; their variables are merged into one table per
        // method token.
        foreach (var scopeHandle in reader.LocalScopes)
        {
            var scope = reader.GetLocalScope(scopeHandle);
            var method = MetadataTokens.GetToken(scope.Method);
            foreach (var variableHandle in scope.GetLocalVariables())
            {
                var variable = reader.GetLocalVariable(variableHandle);
                if ((variable.Attributes & LocalVariableAttributes.DebuggerHidden) != 0)
                    continue;
                var table = result.TryGetValue(method, out var existing)
                    ? existing : result[method] = [];
                // TryAdd keeps the first name seen for a slot index when scopes reuse it.
                table.TryAdd(variable.Index, reader.GetString(variable.Name));
            }
        }
        }
        catch (BadImageFormatException error)
        {
            // Rethrowing as InvalidDataException lets ForModule's exception filter turn a corrupt
            // portable PDB into null.
            throw new InvalidDataException(path + " is not a readable portable PDB", error);
        }
        return new(path, result, lines);
    }

    /// <summary>
    /// Returns null, not an empty list, when the method has no line table.
    /// </summary>
    public IReadOnlyList<(int Offset, int Line)>? Lines(int methodToken)
        => lines.GetValueOrDefault(methodToken);

    public IReadOnlyDictionary<int, string>? Locals(int methodToken)
        => locals.GetValueOrDefault(methodToken);

    public IList<SequencePoint> GetSequencePoints(MethodDefinitionHandle method)
        => [];

    public IList<Variable> GetVariables(MethodDefinitionHandle method)
    {
        var token = MetadataTokens.GetToken(method);
        return locals.TryGetValue(token, out var names)
            ? names.Select(slot => new Variable(slot.Key, slot.Value)).ToList() : [];
    }

    /// <summary>
    /// Looks up one slot by index; false covers both an unknown method and an unnamed slot.
    /// </summary>
    public bool TryGetName(MethodDefinitionHandle method, int index, out string name)
    {
        name = string.Empty;
        if (locals.TryGetValue(MetadataTokens.GetToken(method), out var table)
            && table.TryGetValue(index, out var found))
        {
            name = found;
            return true;
        }
        return false;
    }

    public bool TryGetExtraTypeInfo(MethodDefinitionHandle method, int index,
        out PdbExtraTypeInfo extraTypeInfo)
    {
        extraTypeInfo = default;
        return false;
    }

    /// <summary>
    /// Returns procedure addresses keyed by (segment, offset); the value stored is the method token
    /// read from the record at data + 24, which also keys the locals table.
    /// </summary>
    static Dictionary<(int Segment, int Offset), int> ReadSymbols(byte[] stream, int symbolBytes,
        Dictionary<int, Dictionary<int, string>> result)
    {
        var procedures = new Dictionary<(int, int), int>();
        var limit = Math.Min(stream.Length, symbolBytes);
        // The first four bytes of a module stream are a signature, so records start at offset 4.
        var position = 4;
        var scopeDepth = 0;
        Dictionary<int, string>? current = null;
        while (position + 4 <= limit)
        {
            var length = BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(position));
            var kind = BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(position + 2));
            var data = position + 4;
            // The record length excludes its own two-byte length field, so a length of 10 at
            // position 4 gives data at 8 and the next record at 16.
            var end = position + 2 + length;
            // A length below 2 could not hold the kind and would stop the cursor from advancing,
            // so the walk ends there.
            if (length < 2 || end > limit)
                break;
            switch (kind)
            {
                // Slot records only count inside a procedure; the slot index is at the start of
                // the data and the name begins 16 bytes in.
                case SymManSlot when current != null && data + 16 <= end:
                    {
                        var slot = BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(data));
                        var name = ReadString(stream, data + 16, end);
                        if (name.Length > 0)
                            current.TryAdd(slot, name);
                        break;
                    }
                case SymEnd when current != null:
                    // Each end record closes one open scope; when the count returns to zero the
                    // procedure has closed and later slots are ignored.
                    if (--scopeDepth == 0)
                        current = null;
                    break;
                // The method token is read at data + 24, the code offset at data + 28 and the
                // segment at data + 32, which is why 35 bytes of data are required.
                case SymGManProc or SymLManProc when data + 35 <= end:
                    {
                        var methodToken = BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(data + 24));
                        procedures.TryAdd((BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(data + 32)),
                            BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(data + 28))), methodToken);
                        if (!result.TryGetValue(methodToken, out var slots))
                            result[methodToken] = slots = [];
                        current = slots;
                        scopeDepth = 1;
                        break;
                    }
                default:
                    // Nested block records raise the depth so that their own end records do not
                    // close the enclosing procedure.
                    if (current != null && IsScope(kind))
                        scopeDepth++;
                    break;
            }
            position = end;
        }
        return procedures;
    }

    /// <summary>
    /// The record kinds the symbol walk counts as opening a nested scope.
    /// </summary>
    static bool IsScope(ushort kind)
        => kind is >= 0x1102 and <= 0x1104 or 0x1132 or 0x1133 or 0x113F;

    /// <summary>
    /// Reads UTF-8 up to a zero byte or the record limit, whichever comes first, so an unterminated
    /// name is cut at the record end.
    /// </summary>
    static string ReadString(byte[] data, int start, int limit)
    {
        var end = start;
        while (end < limit && data[end] != 0)
            end++;
        return System.Text.Encoding.UTF8.GetString(data, start, end - start);
    }

    /// <summary>
    /// Returns the position just past the terminating zero, or one past the array end when no zero
    /// is found.
    /// </summary>
    static int SkipString(byte[] data, int position)
    {
        while (position < data.Length && data[position] != 0)
            position++;
        return position + 1;
    }

    /// <summary>
    /// Reassembles MSF streams, each stored as a list of fixed-size blocks scattered through the
    /// file.
    /// </summary>
    sealed class Msf
    {
        readonly byte[] file;
        readonly int blockSize;
        readonly int[] streamSizes;
        readonly int[][] streamBlocks;

        public Msf(byte[] file)
        {
            this.file = file;
            blockSize = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(32));
            // The stream directory's size is at offset 44, and the number of the block listing the
            // directory's own blocks is at offset 52.
            var directorySize = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(44));
            var blockMap = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(52));
            if (blockSize is not (512 or 1024 or 2048 or 4096) || directorySize <= 0)
                throw new InvalidDataException("unsupported MSF block size or empty directory");
            if (directorySize > file.Length)
                throw new InvalidDataException("MSF directory is larger than the file");
            // Rounds up to whole blocks, for example a 5000-byte directory with 4096-byte blocks
            // needs 2 blocks.
            var pages = (directorySize + blockSize - 1) / blockSize;
            var map = new int[pages];
            for (var page = 0; page < pages; page++)
                map[page] = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(Offset(blockMap) + page * 4));
            var directory = Gather(map, directorySize);
            var streams = BinaryPrimitives.ReadInt32LittleEndian(directory);
            // The directory starts with the stream count, then one size per stream, then every
            // stream's block numbers in stream order.
            if (streams < 0 || 4 + streams * 4L > directory.Length)
                throw new InvalidDataException("MSF stream count exceeds the directory");
            streamSizes = new int[streams];
            streamBlocks = new int[streams][];
            var position = 4 + streams * 4;
            for (var index = 0; index < streams; index++)
            {
                var size = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(4 + index * 4));
                // A size of uint.MaxValue marks an absent stream and is stored as 0 with no
                // blocks.
                if (size != uint.MaxValue && size > (uint)file.Length)
                    throw new InvalidDataException($"stream {index} is larger than the file");
                streamSizes[index] = size == uint.MaxValue ? 0 : checked((int)size);
                var count = (streamSizes[index] + blockSize - 1) / blockSize;
                streamBlocks[index] = new int[count];
                for (var block = 0; block < count; block++)
                {
                    streamBlocks[index][block] = BinaryPrimitives.ReadInt32LittleEndian(
                        directory.AsSpan(position));
                    position += 4;
                }
            }
        }

        /// <summary>
        /// An index past the stream count yields an empty array instead of throwing.
        /// </summary>
        public byte[] Stream(int index)
            => index < streamSizes.Length
                ? Gather(streamBlocks[index], streamSizes[index]) : [];

        byte[] Gather(int[] blocks, int size)
        {
            var result = new byte[size];
            for (var block = 0; block < blocks.Length; block++)
            {
                // The last block is copied only partly, for example 5000 bytes in 4096-byte blocks
                // copies 4096 then 904.
                var count = Math.Min(blockSize, size - block * blockSize);
                var offset = Offset(blocks[block]);
                if ((long)offset + count > file.Length)
                    throw new InvalidDataException($"block {blocks[block]} lies outside the file");
                Buffer.BlockCopy(file, offset, result, block * blockSize, count);
            }
            return result;
        }

        int Offset(int block)
        {
            // Multiplied in long so a large block number cannot overflow before it is compared
            // with the file length.
            var offset = (long)block * blockSize;
            if (offset < 0 || offset + blockSize > file.Length && offset >= file.Length)
                throw new InvalidDataException($"block {block} lies outside the file");
            return checked((int)offset);
        }
    }
}
