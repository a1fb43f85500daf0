/*
 * Turns integer ids into strings stored encoded in a manifest resource of the executing assembly.
 * ResolveString locks the shared cache and returns a cached string or calls Decrypt, which opens
 * the resource on first use, reads its key header and derives keySeed from entropy, TickSource
 * ticks and an EnumeratorFactory sequence. Each entry is then located by an offset computed from
 * id and seed, unmasked with a per-byte keystream, optionally xored with the public key token,
 * optionally decompressed, and turned into text. The static constructor and Decrypt both inspect
 * the calling stack frame, and their results in flags, state and entropy decide which branches
 * later run. Decoded strings are interned into StringCache, an open-addressing table, and once it
 * holds a set count the reader and key material are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

internal static partial class StringResolver
{
    /// <summary>
    /// Set by the static constructor from the caller check; Decrypt tests some of these bits when
    /// it first opens the resource.
    /// </summary>
    private static StringFlags flags;
    /// <summary>
    /// Entry key length shared by all entries, read when the header value is zero; -1 makes each
    /// entry carry its own length.
    /// </summary>
    private static short sharedKeyLength;
    /// <summary>
    /// Reader over the manifest resource; null before the first Decrypt and again after release,
    /// which makes the next Decrypt reopen it and derive a new seed.
    /// </summary>
    private static BinaryStreamReader reader;
    private static int state;
    /// <summary>
    /// Public key token of the executing assembly, or null if it has none; xored over decoded bytes
    /// when the condition in Decrypt holds.
    /// </summary>
    private static byte[] publicKeyToken;
    /// <summary>
    /// Key used for every entry when the header value is non-zero; it takes precedence over
    /// per-entry keys.
    /// </summary>
    private static byte[] sharedKey;
    /// <summary>
    /// Seed derived once per opening; it is xored into entry offsets and into per-entry key bytes.
    /// </summary>
    private static int keySeed;
    /// <summary>
    /// Raised by the static constructor's checksum, then consumed and reset to zero when Decrypt
    /// derives the seed.
    /// </summary>
    private static int entropy;
    /// <summary>
    /// Doubles as the lock object, so every access to the static fields through ResolveString is
    /// serialized.
    /// </summary>
    private static StringCache cache;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static StringResolver()
    {
        int key = -1020083876;
        int offset = 712216713 + key;
        StringResolver.cache = new StringCache((-781487711 ^ key) + offset);
        int skipFrames = 2;
        // Skipping two frames and taking frame 0 targets the code that triggered type
        // initialization; if no such frame exists, a full trace is taken and frame 1 used.
        StackTrace stackTrace = new StackTrace(skipFrames, false);
        skipFrames -= 2;
        StackFrame stackFrame = stackTrace.GetFrame(skipFrames);
        int frameIndex = skipFrames;
        if (stackFrame == null)
        {
            stackTrace = new StackTrace();
            frameIndex = 1;
            stackFrame = stackTrace.GetFrame(frameIndex);
        }
        int checksum = -~-~~-~-(-~~(key + -69528339 - offset)) ^ ~-(-~~-(-~-~~((key ^ 1018007915) + offset)));
        MethodBase methodBase = stackFrame != null ? stackFrame.GetMethod() : null;
        if (stackFrame != null)
        {
            checksum ^= ~-~-(-~~-~(-1005162636 - key ^ offset));
        }
        Type declaringType = methodBase != null ? methodBase.DeclaringType : null;
        // RuntimeMethodHandle as declaring type sets Reflected; a method with no declaring type is
        // Verified only when IsTrustedCaller approves the frame above it; any other type sets
        // Verified.
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            checksum ^= (-781488098 ^ key) + offset + skipFrames;
            StringResolver.flags |= StringFlags.Reflected;
        }
        else if (declaringType == null)
        {
            if (StringResolver.IsTrustedCaller(stackTrace, frameIndex))
            {
                checksum ^= ~-(-~-~~-~-~(key + 1327968931 ^ offset)) - skipFrames;
                StringResolver.flags |= StringFlags.Verified;
            }
            else
            {
                StringResolver.flags |= StringFlags.Unverified;
                checksum ^= ~-~-(-~~-~(-1327988088 - key - offset));
            }
        }
        else
        {
            StringResolver.flags |= StringFlags.Verified;
            checksum ^= -~~-(-~-~~(key + 1327927004 + offset)) - skipFrames;
        }
        // Each branch xors a different value into checksum, so the seed Decrypt later derives from
        // entropy depends on which branch ran.
        StringResolver.entropy += checksum;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string ResolveString(int id)
    {
        // The lock covers both lookup and decoding, because Decrypt mutates the static reader,
        // keys, state and cache.
        StringCache cacheLock = StringResolver.cache;
        Monitor.Enter(cacheLock);
        try
        {
            string text = StringResolver.cache.Find(id);
            if (text != null)
            {
                return text;
            }
            // Misses are decoded with caching on, so the string is stored unless its entry's skip
            // bit is set.
            return StringResolver.Decrypt(id, true);
        }
        finally
        {
            Monitor.Exit(cacheLock);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Decrypt(int id, bool cacheResult)
    {
        int key = -1518713808;
        int offset = -554348432 + key;
        string result = null;
        // Runs once per call, except when an entry is an alias whose target is not cached yet;
        // then id is replaced and the loop repeats.
        while (true)
        {
            int seed;
            if (StringResolver.reader == null)
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                StringResolver.state |= 704801618 - key - offset;
                // The resource name is assembled from computed ints, two chars per int except the
                // last, and then opened as a manifest stream.
                StringBuilder stringBuilder = new StringBuilder();
                int value = -166246604 + key + offset;
                stringBuilder.Append((char)value).Append((char)(value >> 16));
                value = 18673815 ^ key ^ offset;
                stringBuilder.Append((char)value).Append((char)(value >> 16));
                value = -17469322 + key - offset;
                stringBuilder.Append((char)value).Append((char)(value >> 16));
                value = (1055117141 ^ key) + offset;
                stringBuilder.Append((char)value).Append((char)(value >> 16));
                value = 703199446 - key ^ offset;
                stringBuilder.Append((char)value);
                Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(stringBuilder.ToString());
                // Same caller check as the static constructor, but the outcome is folded into
                // state rather than flags.
                int skipFrames = 2;
                StackTrace stackTrace = new StackTrace(skipFrames, false);
                StringResolver.state ^= -703184778 + key + offset | skipFrames;
                skipFrames -= 2;
                StackFrame frame = stackTrace.GetFrame(skipFrames);
                int frameIndex = skipFrames;
                if (frame == null)
                {
                    stackTrace = new StackTrace();
                    frameIndex = 1;
                    frame = stackTrace.GetFrame(frameIndex);
                }
                MethodBase method = ((frame != null) ? frame.GetMethod() : null);
                StringResolver.state ^= skipFrames + (703191120 - key ^ offset);
                Type type = ((method != null) ? method.DeclaringType : null);
                if (frame == null)
                {
                    StringResolver.state ^= key + -702971933 + offset;
                }
                bool untrusted = type == typeof(RuntimeMethodHandle);
                StringResolver.state ^= 703191408 - key - offset;
                if (!untrusted)
                {
                    untrusted = type == null;
                    if (untrusted)
                    {
                        if (StringResolver.IsTrustedCaller(stackTrace, frameIndex))
                        {
                            untrusted = false;
                        }
                        else
                        {
                            StringResolver.state ^= 555124739 ^ key ^ offset;
                        }
                    }
                }
                // stackTrace is never null here, so 32 is xored into state exactly when the caller
                // was judged untrusted.
                if (untrusted == (stackTrace != null))
                {
                    StringResolver.state ^= 32;
                }
                StringResolver.state ^= 703197750 - key - offset | skipFrames + 1;
                StringResolver.reader = new BinaryStreamReader(manifestResourceStream);
                // The first Int16 selects the key mode: zero means a second Int16 gives the shared
                // key length, and any other value is the byte count of one shared key.
                short headerLength = (short)(StringResolver.reader.ReadInt16() ^ (short)(-~~-~-~-(-~~(key + -703208904 + offset))));
                if (headerLength == 0)
                {
                    StringResolver.sharedKeyLength = (short)(StringResolver.reader.ReadInt16() ^ (short)(-~-~-~~-~(703171842 - key - offset)));
                }
                else
                {
                    StringResolver.sharedKey = StringResolver.reader.ReadBytes(headerLength);
                }
                AssemblyName assemblyName = StringResolver.GetAssemblyName(executingAssembly);
                StringResolver.publicKeyToken = StringResolver.GetPublicKeyToken(assemblyName);
                // Seed mixes entropy, which is then cleared so any later reopening starts from
                // zero entropy, with the tick value and constants.
                seed = StringResolver.entropy;
                seed ^= key + 1359421643 ^ offset;
                StringResolver.entropy = 0;
                long ticks = TickSource.GetTicks();
                seed ^= (int)ticks;
                seed ^= (key ^ 1552210659) + offset;
                int accumulator = 0;
                int hash = seed;
                // Each value updates hash ^= accumulator + value, then accumulator += hash >> 3.
                // Starting with hash 16 and values 3, 5: hash 19, accumulator 2; hash 20,
                // accumulator 4.
                IEnumerator<int> enumerator = new EnumeratorFactory(554348430 - key | offset) { Seed = seed }.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        int current = enumerator.Current;
                        hash ^= accumulator + current;
                        accumulator += hash >> 3;
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
                // Int multiplication wraps unless compiled as checked, and % keeps the dividend's
                // sign, so product and adjustment can be negative.
                int product = (-554353699 + key ^ offset) * hash % (730932925 - key - offset);
                int adjustment = (key ^ 1564780719) + offset ^ product;
                seed ^= ~-(-~~-~-~-~(-752123224 - key ^ offset));
                seed += adjustment;
                StringResolver.state = StringResolver.state & -285913118 + key - offset ^ (key ^ -555040300) + offset;
                StringResolver.keySeed = seed;
                // When the tested flag bits are all clear, state is overwritten with a constant,
                // discarding the bits set by the caller check.
                if (((int)StringResolver.flags & -~-~~-(-~~(key + -703191263 | offset))) == 0)
                {
                    StringResolver.state = (key ^ -555003094) + offset;
                }
            }
            else
            {
                seed = StringResolver.keySeed;
            }
            // When state equals this value, a fixed three-character string is returned without
            // reading the entry or caching it.
            if (StringResolver.state == 703235210 - key - offset)
            {
                char[] chars = new char[3];
                chars[0] = (char)(key + -703191160 + offset);
                chars[1] = '0';
                chars[2] = (char)((key ^ 555077832) - offset);
                result = new string(chars);
                return result;
            }
            // The entry offset depends on both id and seed and the stream is seeked there
            // directly, so a different seed reads from a different position.
            int position = id ^ (895942071 - key ^ offset) ^ seed;
            position ^= 1358725090 + key - offset;
            StringResolver.reader.GetStream().Position = position;
            byte[] entryKey;
            if (StringResolver.sharedKey != null)
            {
                entryKey = StringResolver.sharedKey;
            }
            else
            {
                short entryKeyLength;
                // A per-entry length is read at the entry's position and also unmasked with that
                // position.
                if (StringResolver.sharedKeyLength == -1)
                {
                    entryKeyLength = (short)(StringResolver.reader.ReadInt16() ^ (554323103 - key ^ offset) ^ position);
                }
                else
                {
                    entryKeyLength = StringResolver.sharedKeyLength;
                }
                if (entryKeyLength == 0)
                {
                    entryKey = null;
                }
                else
                {
                    entryKey = StringResolver.reader.ReadBytes(entryKeyLength);
                    // Each key byte is xored with byte (i & 3) of keySeed, low byte first; for i =
                    // 5 the shift is 8, selecting the second byte.
                    for (int i = 0; i != entryKey.Length; i++)
                    {
                        entryKey[i] ^= (byte)(StringResolver.keySeed >> ((3 & i) << 3));
                    }
                }
            }
            // After unmasking, one specific header value marks an alias rather than data.
            int header = StringResolver.reader.ReadInt32() ^ position ^ -~~-(-~-~~((-354893968 ^ key) + offset)) ^ seed;
            if (header == (554348430 - key | offset))
            {
                // The four bytes form an int with byte 1 highest, then 3, 0, 2; xored with a
                // negated seed-dependent value it yields the target id, and a loop pass with that
                // id recomputes the position.
                byte[] aliasBytes = StringResolver.reader.ReadBytes(4);
                id = key + 168337489 ^ offset ^ seed;
                id = (aliasBytes[2] | aliasBytes[3] << 16 | aliasBytes[0] << 8 | aliasBytes[1] << 24) ^ -id;
                result = StringResolver.cache.Find(id);
                if (result != null)
                {
                    return result;
                }
                continue;
            }
            // Three high bits of header are flags; the mask that follows leaves the data length.
            bool isAscii = (header & -1593135216 - key + offset) != 0;
            bool isCompressed = (header & (key + 519393392 ^ offset)) != 0;
            bool skipCache = (header & 1240062160 - key - offset) != 0;
            header &= key + -434755793 + offset;
            byte[] data = StringResolver.reader.ReadBytes(header);
            // entryKey must hold at least three bytes. A null key, which a zero key length
            // produces, or a shorter key makes this throw.
            byte keyByte = entryKey[1];
            int dataLength = data.Length;
            // + binds tighter than ^, so previous = (11 + length) ^ (keyByte + 7); with length 4
            // and keyByte 2 that is 15 ^ 9 = 6.
            byte previous = (byte)(11 + dataLength ^ keyByte + 7);
            uint generator = (entryKey[0] | (uint)entryKey[2] << 8) + ((uint)previous << 3);
            ushort pad = 0;
            // The linear congruential generator advances on even indices; its high 16 bits supply
            // the mask for that index (low byte) and the next (high byte). previous becomes the
            // encoded byte, chaining each output to the preceding input.
            for (int i = 0; i < dataLength; i++)
            {
                if ((i & 1) == 0)
                {
                    generator = generator * (uint)(703405261 - key - offset) + (uint)(557010515 ^ key ^ offset);
                    pad = (ushort)(generator >> 16);
                }
                byte mask = (byte)pad;
                pad >>= 8;
                byte encrypted = data[i];
                data[i] = (byte)(keyByte ^ encrypted ^ previous + 3 ^ mask);
                previous = encrypted;
            }
            // A != !B is true exactly when A equals B, so this runs when having a token matches
            // whether state equals the set value.
            if (StringResolver.publicKeyToken != null != !(StringResolver.state == -552740618 + key - offset))
            {
                for (int i = 0; i < header; i++)
                {
                    byte tokenByte = StringResolver.publicKeyToken[7 & i];
                    // Rotates left by three bits, so 0x81 becomes 0x0C; token byte i & 7 repeats
                    // every eight bytes.
                    tokenByte = (byte)(tokenByte << 3 | tokenByte >> 5);
                    data[i] = (byte)(data[i] ^ tokenByte);
                }
            }
            // marker is derived from state and gates the ASCII path and the numeric replacement
            // below.
            int marker = StringResolver.state - 12;
            int textLength;
            byte[] text;
            if (!isCompressed)
            {
                textLength = header;
                text = data;
            }
            else
            {
                // The first four bytes give the decoded length with byte 1 highest, then 0, 3, 2;
                // decompression starts after them.
                textLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
                text = new byte[textLength];
                StringResolver.Decompress(data, 4, text);
            }
            // Bytes are widened one-to-one into chars only if marker also matches; otherwise they
            // are read as UTF-16 little-endian.
            if (isAscii && marker == (554522858 ^ key ^ offset))
            {
                char[] chars = new char[textLength];
                for (int i = 0; i < textLength; i++)
                {
                    chars[i] = (char)text[i];
                }
                result = new string(chars);
            }
            else
            {
                result = Encoding.Unicode.GetString(text, 0, text.Length);
            }
            // Shift binds looser than +, so marker grows by (constant + (marker & 3)) << 5; unless
            // the sum hits a set value, the text is replaced by a number formatted with a
            // one-character format string.
            marker += 554348559 - key + offset + (marker & 3) << 5;
            if (marker != (key + -553859062 ^ offset))
            {
                int number = header + id ^ 704127816 - key - offset ^ marker & (-555076515 ^ key) + offset;
                StringBuilder format = new StringBuilder();
                int formatChar = 703191336 - key ^ offset;
                format.Append((char)(byte)formatChar);
                result = number.ToString(format.ToString());
            }
            // The non-short-circuit & evaluates both operands. Only results from ResolveString's
            // path (cacheResult true) are interned and cached.
            if (!skipCache & cacheResult)
            {
                result = string.Intern(result);
                StringResolver.cache.Insert(id, result);
                // At a set count the stream is closed and keys dropped; a later miss reopens the
                // resource and derives a fresh seed.
                if (StringResolver.cache.GetCount() == (key ^ 555078578) - offset)
                {
                    StringResolver.reader.Close();
                    StringResolver.reader = null;
                    StringResolver.sharedKey = null;
                    StringResolver.publicKeyToken = null;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// If GetName throws, the name is parsed from FullName instead.
    /// </summary>
    private static AssemblyName GetAssemblyName(Assembly assembly)
    {
        AssemblyName result;
        try
        {
            result = assembly.GetName();
        }
        catch
        {
            result = new AssemblyName(assembly.FullName);
        }
        return result;
    }

    /// <summary>
    /// An empty token becomes null, so callers test only for null.
    /// </summary>
    private static byte[] GetPublicKeyToken(AssemblyName assemblyName)
    {
        byte[] token = assemblyName.GetPublicKeyToken();
        if (token != null)
        {
            if (token.Length == 0)
            {
                token = null;
            }
        }
        return token;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller(StackTrace stackTrace, int frameIndex)
    {
        // Frame frameIndex + 1 is the frame above the one found empty. The check accepts only an
        // 8-byte token with a specific first and last byte.
        StackFrame frame = stackTrace.GetFrame(frameIndex + 1);
        // Any missing frame, method or declaring type leads to false.
        Assembly assembly = ((frame != null) ? frame.GetMethod()?.DeclaringType?.Assembly : null);
        if (assembly != null)
        {
            byte[] token = StringResolver.GetPublicKeyToken(StringResolver.GetAssemblyName(assembly));
            if (token != null)
            {
                if (token.Length == 8)
                {
                    if (token[0] == 183)
                    {
                        if (token[7] == 137)
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Flag bits are consumed low to high, a new flag byte before every eight items; set bits mean
    /// back-references. Bytes 0x0C, 0x05 give length (0x0C &gt;&gt; 2) + 3 = 6 and distance 0x0C05
    /// &amp; 1023 = 5. Copies go byte by byte, so overlapping references repeat data; a reference
    /// before the output start stops decoding early.
    /// </summary>
    private static void Decompress(byte[] input, int inputIndex, byte[] output)
    {
        int outputIndex = 0;
        int flagByte = 0;
        int flagBit = 128;
        int outputLength = output.Length;
        while (outputIndex < outputLength)
        {
            if ((flagBit <<= 1) == 256)
            {
                flagBit = 1;
                flagByte = input[inputIndex++];
            }
            if ((flagByte & flagBit) != 0)
            {
                int length = (input[inputIndex] >> 2) + 3;
                int distance = (input[inputIndex] << 8 | input[inputIndex + 1]) & 1023;
                inputIndex += 2;
                int sourceIndex = outputIndex - distance;
                if (sourceIndex < 0)
                {
                    return;
                }
                while (--length >= 0 && outputIndex < outputLength)
                {
                    output[outputIndex++] = output[sourceIndex++];
                }
            }
            else
            {
                output[outputIndex++] = input[inputIndex++];
            }
        }
    }

    /// <summary>
    /// Open addressing with linear probing: slot = key &amp; (size - 1), so key 35 in 16 slots
    /// starts at 3 and key -1 at 15. Entries are never removed.
    /// </summary>
    internal sealed class StringCache
    {
        public StringCache()
        {
            this.entries = new StringCache.CacheEntry[16];
        }

        /// <summary>
        /// capacity is doubled and rounded up to a power of two, so the table starts no more than
        /// half full. If the doubling loop overflows, it falls back to 16.
        /// </summary>
        public StringCache(int capacity)
        {
            int size = 16;
            capacity <<= 1;
            // The size > 0 test stops once shifting overflows; capacity 20 doubles to 40 and size
            // goes 16, 32, 64.
            while (size < capacity && size > 0)
            {
                size <<= 1;
            }
            if (size < 0)
            {
                size = 16;
            }
            this.entries = new StringCache.CacheEntry[size];
        }

        public int GetCount()
        {
            return this.count;
        }

        /// <summary>
        /// Doubles the table and rehashes every entry; if doubling overflows, the old table stays.
        /// </summary>
        private void Grow()
        {
            StringCache.CacheEntry[] oldEntries = this.entries;
            int oldSize = oldEntries.Length;
            int newSize = oldSize << 1;
            if (newSize <= 0)
            {
                return;
            }
            StringCache.CacheEntry[] newEntries = new StringCache.CacheEntry[newSize];
            int newCount = 0;
            for (int i = 0; i < oldSize; i++)
            {
                string value = oldEntries[i].Value;
                if (value != null)
                {
                    int key = oldEntries[i].Key;
                    int slot = key & newSize - 1;
                    for (;;)
                    {
                        if (newEntries[slot].Value == null)
                        {
                            newEntries[slot].Value = value;
                            newEntries[slot].Key = key;
                            newCount++;
                            break;
                        }
                        slot++;
                        if (slot >= newSize)
                        {
                            slot = 0;
                        }
                    }
                }
            }
            this.entries = newEntries;
            this.count = newCount;
        }

        /// <summary>
        /// Probing stops at a matching key or an empty slot; Insert keeps the table at most half
        /// full, so an empty slot exists.
        /// </summary>
        public string Find(int key)
        {
            StringCache.CacheEntry[] entries = this.entries;
            int size = entries.Length;
            int slot = key & size - 1;
            string result = null;
            for (;;)
            {
                int slotKey = entries[slot].Key;
                if (slotKey == key)
                {
                    result = entries[slot].Value;
                    break;
                }
                if (entries[slot].Value == null)
                {
                    break;
                }
                slot++;
                if (slot >= size)
                {
                    slot = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// An existing key gets its value replaced without changing count; a new key grows the
        /// table once count exceeds half the size.
        /// </summary>
        public void Insert(int key, string value)
        {
            StringCache.CacheEntry[] entries = this.entries;
            int size = entries.Length;
            int limit = size >> 1;
            int slot = key & size - 1;
            for (;;)
            {
                int slotKey = entries[slot].Key;
                bool isEmpty = entries[slot].Value == null;
                if (slotKey == key || isEmpty)
                {
                    entries[slot].Value = value;
                    if (isEmpty)
                    {
                        entries[slot].Key = key;
                        this.count++;
                        if (this.count > limit)
                        {
                            this.Grow();
                        }
                    }
                    return;
                }
                slot++;
                if (slot >= size)
                {
                    slot = 0;
                }
            }
        }

        private StringCache.CacheEntry[] entries;

        private int count;

        internal struct CacheEntry
        {
            public int Key;

            public string Value;
        }
    }

    /// <summary>
    /// Reads little-endian integers from the stream into a four-byte scratch buffer.
    /// </summary>
    private sealed class BinaryStreamReader
    {
        public BinaryStreamReader(Stream stream)
        {
            this.stream = stream;
            this.buffer = new byte[4];
        }

        public Stream GetStream()
        {
            return this.stream;
        }

        public short ReadInt16()
        {
            this.FillBuffer(2);
            // Bytes 0x34, 0x12 give 0x1234.
            return (short)(this.buffer[0] | this.buffer[1] << 8);
        }

        public int ReadInt32()
        {
            this.FillBuffer(4);
            return this.buffer[0] | this.buffer[1] << 8 | this.buffer[2] << 16 | this.buffer[3] << 24;
        }

        private void ThrowEndOfStream()
        {
            throw new EndOfStreamException();
        }

        /// <summary>
        /// Loops until exactly count bytes are read. A short stream raises EndOfStreamException
        /// instead of returning partial data.
        /// </summary>
        private void FillBuffer(int count)
        {
            int total = 0;
            if (count == 1)
            {
                int value = this.stream.ReadByte();
                if (value == -1)
                {
                    this.ThrowEndOfStream();
                }
                this.buffer[0] = (byte)value;
                return;
            }
            int read;
            do
            {
                read = this.stream.Read(this.buffer, total, count - total);
                if (read == 0)
                {
                    this.ThrowEndOfStream();
                }
                total += read;
            }
            while (total < count);
        }

        public void Close()
        {
            // The field is cleared before closing, so a second Close finds null and does nothing
            // to the stream.
            Stream stream = this.stream;
            this.stream = null;
            if (stream != null)
            {
                stream.Close();
            }
            this.buffer = null;
        }

        /// <summary>
        /// Unlike FillBuffer, end of stream here ends reading silently; negative counts throw.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            byte[] result = new byte[count];
            int total = 0;
            do
            {
                // count shrinks by what was read, so it always equals the bytes still missing from
                // the result.
                int read = this.stream.Read(result, total, count);
                if (read == 0)
                {
                    break;
                }
                total += read;
                count -= read;
            }
            while (count > 0);
            // A short read returns a copy trimmed to the bytes actually received.
            if (total != result.Length)
            {
                byte[] trimmed = new byte[total];
                Buffer.BlockCopy(result, 0, trimmed, 0, total);
                result = trimmed;
            }
            return result;
        }

        private Stream stream;

        private byte[] buffer;
    }
}
