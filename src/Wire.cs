/*
 * Defines the relay's frame format as constants and provides a writer and a reader for it.
 * FrameBuilder appends fields into a memory stream after a four-byte placeholder, and Build
 * patches that placeholder with the body length once every field is written. FrameParser walks a
 * body array with one cursor, reading fields in the same order and widths the builder wrote them,
 * and throws rather than reading past the end. Text fields are a u16 byte count followed by that
 * many UTF-8 bytes on both sides.
 */
using System;
using System.IO;
using System.Text;

namespace NebulaLamb
{
    // How this game takes part in a session.
    public enum SessionRole { Off, Host, Join }

    // The relay's wire format.
    public static class Wire
    {
        public const ushort Protocol = 1;
        /// <summary>
        /// Frame size limit, 4 * 1024 * 1024 = 4194304 bytes.
        /// </summary>
        public const int MaxFrame = 4 * 1024 * 1024;

        // client -> relay
        public const byte Hello = 1;
        /// <summary>
        /// Client kinds use 1 to 4 and relay kinds 101 to 108, so the two ranges never overlap and
        /// a kind byte alone shows which side sent it.
        /// </summary>
        public const byte Send = 2;
        public const byte Ping = 3;
        public const byte Stats = 4;

        // relay -> client
        public const byte Welcome = 101;
        public const byte Reject = 102;
        public const byte PeerJoined = 103;
        public const byte PeerLeft = 104;
        public const byte Deliver = 105;
        public const byte Pong = 106;
        public const byte RoomClosed = 107;
        public const byte Notice = 108;

        /// <summary>
        /// These bytes equal the numeric values of SessionRole.Host (1) and SessionRole.Join (2).
        /// </summary>
        public const byte RoleHost = 1;
        public const byte RoleJoin = 2;

        // what kind of game data a Send frame carries
        public const byte GameState = 1;
        /// <summary>
        /// These game kinds go in the third body byte of a Send frame, after the kind and target
        /// bytes written by FrameBuilder.ToPeers.
        /// </summary>
        public const byte GameWorldRequest = 2;
        public const byte GameWorldBegin = 3;
        public const byte GameWorldChunk = 4;
        public const byte GameWorldNotReady = 5;
    }

    // Builds a frame: a 4 byte length, then the body.
    //
    //   u32  body length     little endian
    //   u8   kind            body[0]
    //   ...  fields
    public class FrameBuilder
    {
        readonly MemoryStream buffer = new MemoryStream(128);
        readonly BinaryWriter writer;

        public FrameBuilder(byte kind)
        {
            writer = new BinaryWriter(buffer);
            // Reserves the four length bytes up front so fields can be appended without knowing
            // the final size.
            writer.Write(0);       // patched in Build()
            writer.Write(kind);
        }

        // A Send frame: who it is for, what kind of game data it is, then the payload.
        public static FrameBuilder ToPeers(byte target, byte gameKind)
        {
            return new FrameBuilder(Wire.Send).U8(target).U8(gameKind);
        }

        public FrameBuilder U8(byte value) { writer.Write(value); return this; }
        public FrameBuilder U16(ushort value) { writer.Write(value); return this; }
        public FrameBuilder U32(uint value) { writer.Write(value); return this; }
        public FrameBuilder U64(ulong value) { writer.Write(value); return this; }
        public FrameBuilder F32(float value) { writer.Write(value); return this; }
        public FrameBuilder Text(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            // Strings longer than 65535 UTF-8 bytes are cut to that many, keeping the u16 prefix
            // equal to the bytes that follow.
            writer.Write((ushort)Math.Min(bytes.Length, 0xFFFF));
            writer.Write(bytes, 0, Math.Min(bytes.Length, 0xFFFF));
            return this;
        }
        public FrameBuilder Raw(byte[] value, int offset, int count)
        {
            writer.Write(value, offset, count);
            return this;
        }

        public byte[] Build()
        {
            writer.Flush();
            byte[] frame = buffer.ToArray();
            // The length excludes its own four bytes: a ToPeers frame with no payload has a 3 byte
            // body (kind, target, game kind), so the frame is 7 bytes starting 03 00 00 00.
            int length = frame.Length - 4;
            frame[0] = (byte)length;
            frame[1] = (byte)(length >> 8);
            frame[2] = (byte)(length >> 16);
            frame[3] = (byte)(length >> 24);
            return frame;
        }
    }

    // Reads a frame body. Throws EndOfStreamException on a short read.
    public class FrameParser
    {
        readonly byte[] body;
        int position;

        public FrameParser(byte[] body, int start = 0)
        {
            this.body = body;
            position = start;
        }

        public int Remaining => body.Length - position;

        void Need(int count)
        {
            // The check runs before the cursor moves, so a failed read leaves position unchanged.
            if (position + count > body.Length)
                throw new EndOfStreamException("frame is shorter than expected");
        }

        public byte U8() { Need(1); return body[position++]; }
        public ushort U16() { Need(2); ushort v = BitConverter.ToUInt16(body, position); position += 2; return v; }
        public uint U32() { Need(4); uint v = BitConverter.ToUInt32(body, position); position += 4; return v; }
        public ulong U64() { Need(8); ulong v = BitConverter.ToUInt64(body, position); position += 8; return v; }
        public float F32() { Need(4); float v = BitConverter.ToSingle(body, position); position += 4; return v; }
        public string Text()
        {
            ushort length = U16();
            Need(length);
            string value = Encoding.UTF8.GetString(body, position, length);
            position += length;
            return value;
        }
        public byte[] Rest()
        {
            byte[] value = new byte[Remaining];
            System.Buffer.BlockCopy(body, position, value, 0, value.Length);
            // Moves the cursor to the end so Remaining becomes 0; with nothing left it returns an
            // empty array.
            position = body.Length;
            return value;
        }
    }
}
