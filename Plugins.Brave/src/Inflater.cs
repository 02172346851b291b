using System;
using System.IO;

internal sealed class Inflater
{
    public static void Inflate(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        Inflater.InflaterCore inflater = new Inflater.InflaterCore(input);
        while (true)
        {
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflaterCore
    {
        private Inflater.BitReader reader;
        private Inflater.SlidingWindow window = new Inflater.SlidingWindow(32769);
        private HuffmanTables tables;
        private bool lastBlock;
        private int blockType = -1;
        private int matchDistance = -1;
        private int storedRemaining;
        private long blockStart;
        private long blockEnd;
        private bool finished;
        private int matchRemaining;
        private bool blockDone;

        public InflaterCore(Stream input)
        {
            this.reader = new Inflater.BitReader(input);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || this.finished)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                while (this.blockType < 0 && !this.finished)
                {
                    this.finished = !this.ReadBlockHeader();
                }
                if (this.finished)
                {
                    break;
                }
                int read = this.ReadBlock(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    this.blockType = -1;
                }
            }
            return total;
        }

        private bool ReadBlockHeader()
        {
            if (this.lastBlock)
            {
                return false;
            }
            this.blockStart = this.reader.BitPosition;
            this.lastBlock = this.reader.ReadBits(1) > 0;
            this.blockType = this.reader.ReadBits(3);
            if (this.blockType == 3)
            {
                this.reader.AlignToByte();
                int length = this.reader.ReadBits(16) ^ 56103;
                this.storedRemaining = length;
                this.tables = null;
                this.blockDone = true;
            }
            else if (this.blockType == 6)
            {
                this.storedRemaining = 0;
                this.tables = InflateTables.cc;
                this.blockDone = false;
            }
            else if (this.blockType == 2)
            {
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                this.ReadDynamicTables(this.reader, out literalCodes, out distanceCodes);
                this.storedRemaining = 0;
                this.tables = InflateTables.ci(literalCodes, distanceCodes);
                this.blockDone = false;
            }
            this.blockEnd = this.reader.BitPosition;
            return true;
        }

        private int ReadBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (this.blockType == 3)
            {
                if (this.storedRemaining > 0)
                {
                    int length = Math.Min(count, this.storedRemaining);
                    this.reader.ReadRaw(buffer, offset, length);
                    this.window.WriteBytes(buffer, offset, length);
                    this.storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!this.blockDone)
            {
                if (this.matchRemaining > 0)
                {
                    this.CopyMatch(buffer, ref offset, ref count);
                }
                if (count > 0)
                {
                    do
                    {
                        int symbol = Inflater.InflaterCore.DecodeSymbol(this.reader, this.tables.cz);
                        this.blockDone = symbol == 256;
                        if (this.blockDone)
                        {
                            break;
                        }
                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            this.window.WriteByte((byte)symbol);
                            count -= 1;
                            continue;
                        }
                        if (symbol <= 285)
                        {
                            int length = Inflater.InflaterCore.DecodeLength(this.reader, symbol);
                            int distance = Inflater.InflaterCore.DecodeDistance(this.reader, this.tables.da);
                            this.matchRemaining = length;
                            this.matchDistance = distance;
                            this.CopyMatch(buffer, ref offset, ref count);
                        }
                    } while (count > 0);
                }
            }
            this.blockEnd = this.reader.BitPosition;
            return (offset - start);
        }

        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(this.matchRemaining, count);
            byte[] chunk = this.window.GetLastBytes(this.matchDistance, Math.Min(length, this.matchDistance));
            count -= length;
            this.matchRemaining -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                this.window.WriteBytes(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            this.window.WriteBytes(chunk, 0, length);
        }

        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[0x400];
            int read;
            while ((count > 0) && ((read = this.Read(buffer, 0, Math.Min(0x400, count))) > 0))
            {
                count -= read;
            }
            return (count <= 0);
        }

        public void Drain()
        {
            byte[] buffer = new byte[0x400];
            while (this.Read(buffer, 0, 0x400) > 0)
            {
            }
        }

        private static int DecodeSymbol(Inflater.BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.cv)
            {
                node = ((reader.ReadBits(1) > 0) ? node.cy : node.cx);
            }
            return node.cw;
        }

        private static int DecodeLength(Inflater.BitReader reader, int code)
        {
            InflateTables.ci(code, out int baseLength, out int extraBits);
            if (extraBits <= 0)
            {
                return baseLength;
            }
            return (baseLength + reader.ReadBits(extraBits));
        }

        private static int DecodeDistance(Inflater.BitReader reader, HuffmanNode node)
        {
            int code = Inflater.InflaterCore.DecodeSymbol(reader, node);
            int baseDistance = InflateTables.cg[code];
            int extraBits = InflateTables.ch[code];
            if (extraBits <= 0)
            {
                return baseDistance;
            }
            int extra = reader.ReadBits(extraBits);
            return (baseDistance + extra);
        }

        private void ReadDynamicTables(Inflater.BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            int literalCount = reader.ReadBits(5) + 0x101;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = InflateTables.cd;
            int[] codeLengthLengths = new int[0x13];
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengthLengths[order[i]] = reader.ReadBits(3);
            }
            HuffmanNode codeLengthTree = InflateTables.en(InflateTables.ci(codeLengthLengths));
            int[] lengths = Inflater.InflaterCore.ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].cu = lengths[i];
            }
            InflateTables.ci(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].cu = lengths[i + literalCount];
            }
            InflateTables.ci(distanceCodes);
        }

        private static int[] ReadCodeLengths(Inflater.BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;
            while (index < count)
            {
                int symbol = Inflater.InflaterCore.DecodeSymbol(reader, tree);
                if (symbol < 0x10)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 0x10)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    index += repeat - 1;
                }
                else if (symbol == 0x11)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    index += zeros - 1;
                }
                else if (symbol == 0x12)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    index += zeros - 1;
                }
                index++;
            }
            return lengths;
        }
    }

    private sealed class BitReader
    {
        private uint dr;
        private int ds;
        private int dt;
        private Stream du;
        internal long BitPosition;

        internal BitReader(Stream input)
        {
            this.du = input;
        }

        internal int ReadBits(int count)
        {
            this.BitPosition += count;
            for (int missing = count - (this.dt - this.ds); missing > 0; missing -= 8)
            {
                this.dr |= checked((uint)du.ReadByte()) << this.dt;
                this.dt += 8;
            }
            int value = (int)(this.dr >> this.ds) & ((1 << count) - 1);
            this.ds += count;
            if (this.dt == this.ds)
            {
                this.dt = this.ds = 0;
                this.dr = 0u;
                return value;
            }
            if (this.ds >= 8)
            {
                this.dr >>= this.ds;
                this.dt -= this.ds;
                this.ds = 0;
            }
            return value;
        }

        internal void AlignToByte()
        {
            if (this.dt != this.ds)
            {
                this.BitPosition += this.dt - this.ds;
            }
            this.dt = this.ds = 0;
            this.dr = 0u;
        }

        internal void ReadRaw(byte[] buffer, int offset, int count)
        {
            int read = this.du.Read(buffer, offset, count);
            this.BitPosition += read << 3;
        }
    }

    private sealed class SlidingWindow
    {
        private byte[] dx;
        private int dy;
        internal int Size;
        internal long TotalWritten;

        internal SlidingWindow(int size)
        {
            this.Size = size;
            this.dx = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            this.dx[this.dy++] = value;
            if (this.dy >= this.Size)
            {
                this.dy = 0;
            }
            this.TotalWritten += 1L;
        }

        internal void WriteBytes(byte[] buffer, int offset, int count)
        {
            this.TotalWritten += count;
            if (count >= this.Size)
            {
                Array.Copy(buffer, offset + count - this.Size, this.dx, 0, this.Size);
                this.dy = 0;
                return;
            }
            if (this.dy + count > this.Size)
            {
                int firstPart = this.Size - this.dy;
                int secondPart = (this.dy + count) - this.Size;
                Array.Copy(buffer, offset, this.dx, this.dy, firstPart);
                Array.Copy(buffer, offset + firstPart, this.dx, 0, secondPart);
                this.dy = secondPart;
                return;
            }
            Array.Copy(buffer, offset, this.dx, this.dy, count);
            this.dy += count;
            if (this.dy == this.Size)
            {
                this.dy = 0;
            }
        }

        internal byte[] GetLastBytes(int distance, int length)
        {
            byte[] result = new byte[length];
            if (this.dy >= distance)
            {
                Array.Copy(this.dx, this.dy - distance, result, 0, length);
                return result;
            }
            int tail = distance - this.dy;
            if (tail >= length)
            {
                Array.Copy(this.dx, this.Size - tail, result, 0, length);
            }
            else
            {
                Array.Copy(this.dx, this.Size - tail, result, 0, tail);
                Array.Copy(this.dx, 0, result, tail, length - tail);
            }
            return result;
        }
    }
}
