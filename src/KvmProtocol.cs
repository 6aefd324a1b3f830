/*
 * Builds and parses the binary messages of a keyboard, mouse and screen-tile session. Every
 * message starts with a big-endian 16-bit command code, and outgoing messages follow it with a
 * big-endian 16-bit total length. Parse turns received bytes into a KvmMessage. The builder
 * methods return ready-to-send byte arrays.
 */
using System;

namespace MeshAssistant
{
    public static class KvmProtocol
    {
        public const int CmdKey = 1;
        public const int CmdMouse = 2;
        public const int CmdTile = 3;
        public const int CmdScreenSize = 7;
        public const int CmdDisplays = 11;
        public const int CmdSetDisplay = 12;
        public const int CmdJumbo = 27;
        public const int CmdCursorShape = 88;
        public const int CmdFrameEnd = 90;
        public const int CmdFrameAck = 91;
        public const int CmdProfile = 92;
        public const int CmdCursorPosition = 93;
        public const int ProtocolLevel = 2;
        public const int AllDisplays = 65535;

        public const int MouseLeftDown = 0x0002;
        public const int MouseLeftUp = 0x0004;
        public const int MouseRightDown = 0x0008;
        public const int MouseRightUp = 0x0010;
        public const int MouseMiddleDown = 0x0020;
        public const int MouseMiddleUp = 0x0040;

        /// <summary>
        /// U16 reads two bytes as a big-endian unsigned value, so 0x01,0x02 gives 258. W16 keeps
        /// only the low 16 bits of v.
        /// </summary>
        static int U16(byte[] b, int o) { return (b[o] << 8) | b[o + 1]; }
        static void W16(byte[] b, int o, int v) { b[o] = (byte)((v >> 8) & 0xFF); b[o + 1] = (byte)(v & 0xFF); }

        /// <summary>Parses a control message. Also accepts a CmdJumbo tile wrapper: returns the command
        /// code (CmdTile) with ImageOffset/ImageLength pointing at the raw embedded image.</summary>
        public static KvmMessage Parse(byte[] data, int len)
        {
            if (data == null || len < 4) return null;
            int cmd = U16(data, 0);
            int extra = 0;
            // A jumbo wrapper carries an 8-byte outer header and is accepted only when the inner
            // command at offset 8 is a tile. The 16-byte minimum covers both headers. All tile
            // offsets then shift by 8.
            if (cmd == CmdJumbo)
            {
                if (len < 16 || U16(data, 8) != CmdTile) return null;
                extra = 8;
                cmd = CmdTile;
            }

            var m = new KvmMessage { Command = cmd };
            switch (cmd)
            {
                case CmdTile:
                    // For a 20-byte jumbo tile, X and Y are read at 12 and 14, ImageOffset is 16
                    // and ImageLength is 4. A tile with no image bytes is rejected.
                    if (len < extra + 8) return null;
                    m.X = U16(data, extra + 4);
                    m.Y = U16(data, extra + 6);
                    m.ImageOffset = extra + 8;
                    m.ImageLength = len - (extra + 8);
                    if (m.ImageLength <= 0) return null;
                    break;
                case CmdScreenSize:
                    if (len < 8) return null;
                    m.Width = U16(data, 4);
                    m.Height = U16(data, 6);
                    if (m.Width <= 0 || m.Height <= 0) return null;
                    break;
                case CmdDisplays:
                    if (len < 8) return null;
                    // The declared count is clamped to the entries that actually fit. If len is 12
                    // and 5 entries are declared, only (12-8)/2 = 2 are read.
                    int count = Math.Min(U16(data, 4), (len - 8) / 2);
                    m.SelectedDisplay = U16(data, 6);
                    m.Displays = new int[count];
                    for (int i = 0; i < count; i++) m.Displays[i] = U16(data, 8 + i * 2);
                    break;
                case CmdFrameEnd:
                    if (len < 10) return null;
                    // Bytes 4-7 hold a big-endian unsigned 32-bit sequence, which FrameAck echoes
                    // back in the same layout.
                    m.Sequence = ((uint)data[4] << 24) | ((uint)data[5] << 16) | ((uint)data[6] << 8) | (uint)data[7];
                    m.DelayMs = U16(data, 8);
                    break;
                case CmdCursorPosition:
                    if (len < 8) return null;
                    m.X = U16(data, 4);
                    m.Y = U16(data, 6);
                    break;
                case CmdCursorShape:
                    if (len < 5) return null;
                    m.CursorType = data[4];
                    break;
            }

            // Commands with no case above, such as key or mouse, still return a message with only
            // Command set.
            return m;
        }

        public static byte[] FrameAck(uint sequence)
        {
            // CmdFrameAck fits in the low byte, so the command field is written as 0 followed by
            // that byte.
            return new byte[] {
                0, CmdFrameAck, 0, 8,
                (byte)(sequence >> 24), (byte)(sequence >> 16), (byte)(sequence >> 8), (byte)sequence
            };
        }

        public static byte[] Profile(int profile)
        {
            // Only the low byte of profile is sent.
            return new byte[] { 0, CmdProfile, 0, 5, (byte)profile };
        }

        public static string ProfileName(int profile)
        {
            // Any value other than 0 or 2, including 1, gets the default name.
            switch (profile)
            {
                case 0: return "Velocidade";
                case 2: return "Qualidade";
                default: return "Equilibrado";
            }
        }

        public static byte[] Key(int virtualKey, bool down, bool extended)
        {
            var msg = new byte[6];
            W16(msg, 0, CmdKey);
            W16(msg, 2, 6);
            // Without the extended flag the action byte is 0 for down and 1 for up. With the flag
            // it is 4 for down and 3 for up. Only the low byte of the virtual key is sent.
            msg[4] = extended ? (down ? (byte)4 : (byte)3) : (down ? (byte)0 : (byte)1);
            msg[5] = (byte)(virtualKey & 0xFF);
            return msg;
        }

        public static byte[] Mouse(int flags, int x, int y, int wheel)
        {
            // The message grows from 10 to 12 bytes only for a nonzero wheel, and the length field
            // records which size was used.
            bool hasWheel = wheel != 0;
            var msg = new byte[hasWheel ? 12 : 10];
            W16(msg, 0, CmdMouse);
            W16(msg, 2, msg.Length);
            W16(msg, 4, flags);
            W16(msg, 6, Math.Max(0, Math.Min(0xFFFF, x)));
            W16(msg, 8, Math.Max(0, Math.Min(0xFFFF, y)));
            // A negative wheel is written as its low 16 bits in two's complement, so -120 becomes
            // 0xFF88.
            if (hasWheel) W16(msg, 10, wheel & 0xFFFF);
            return msg;
        }

        public static byte[] SetDisplay(int displayId)
        {
            var msg = new byte[6];
            W16(msg, 0, CmdSetDisplay);
            W16(msg, 2, 6);
            // Passing AllDisplays (65535) selects every monitor.
            W16(msg, 4, displayId);
            return msg;
        }

        public static string DisplayName(int displayId)
        {
            // AllDisplays gets a fixed label. Any other id is appended to a numbered label.
            return displayId == AllDisplays ? "Todos os monitores" : "Monitor " + displayId;
        }
    }
}
