using System;
using System.IO;
using Halfling.Graphics;

namespace Garvetix.Recording
{
	/// <summary>
	/// Writes frames as a looping animated GIF (GIF89a). Each frame is mapped to a fixed palette of
	/// 6 red by 7 green by 6 blue levels and compressed with LZW.
	/// </summary>
	internal static class GifEncoder
	{
		private const int RED_LEVELS = 6, GREEN_LEVELS = 7, BLUE_LEVELS = 6;

		public static void Write(Stream stream, TextureData[] frames, int framerate)
		{
			if (frames.Length == 0)
				throw new ArgumentException("A GIF needs at least one frame.", nameof(frames));

			var writer = new BinaryWriter(stream);
			int width = frames[0].PixelSize.X;
			int height = frames[0].PixelSize.Y;
			// GIF delays are in hundredths of a second.
			ushort delay = (ushort)Math.Max(1, (int)Math.Round(100.0 / Math.Max(framerate, 1)));

			writer.Write(new[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' });
			writer.Write((ushort)width);
			writer.Write((ushort)height);
			// A global colour table of 256 entries, the fixed palette.
			writer.Write((byte)0xF7);
			writer.Write((byte)0);
			writer.Write((byte)0);
			WritePalette(writer);

			// NETSCAPE2.0 application extension: loop forever.
			writer.Write(new byte[] { 0x21, 0xFF, 0x0B });
			writer.Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
			writer.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });

			var indices = new byte[width * height];
			foreach (TextureData frame in frames)
			{
				// Frames of another size are drawn from the top left and clipped.
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						IntColor c = x < frame.PixelSize.X && y < frame.PixelSize.Y ? frame[x, y, 0] : IntColor.Black;
						indices[y * width + x] = GetPaletteIndex(c);
					}
				}

				// Graphic control extension with the frame delay.
				writer.Write(new byte[] { 0x21, 0xF9, 0x04, 0x04 });
				writer.Write(delay);
				writer.Write(new byte[] { 0x00, 0x00 });

				// Image descriptor covering the whole canvas, no local colour table.
				writer.Write((byte)0x2C);
				writer.Write((ushort)0);
				writer.Write((ushort)0);
				writer.Write((ushort)width);
				writer.Write((ushort)height);
				writer.Write((byte)0);

				WriteLzw(writer, indices);
			}

			writer.Write((byte)0x3B);
			writer.Flush();
		}

		private static void WritePalette(BinaryWriter writer)
		{
			int count = 0;
			for (int r = 0; r < RED_LEVELS; r++)
				for (int g = 0; g < GREEN_LEVELS; g++)
					for (int b = 0; b < BLUE_LEVELS; b++)
					{
						writer.Write((byte)(r * 255 / (RED_LEVELS - 1)));
						writer.Write((byte)(g * 255 / (GREEN_LEVELS - 1)));
						writer.Write((byte)(b * 255 / (BLUE_LEVELS - 1)));
						count++;
					}
			// The table holds 256 entries; the unused ones are black.
			for (; count < 256; count++)
			{
				writer.Write((byte)0);
				writer.Write((byte)0);
				writer.Write((byte)0);
			}
		}

		private static byte GetPaletteIndex(IntColor c)
		{
			int r = (c.R * (RED_LEVELS - 1) + 127) / 255;
			int g = (c.G * (GREEN_LEVELS - 1) + 127) / 255;
			int b = (c.B * (BLUE_LEVELS - 1) + 127) / 255;
			return (byte)((r * GREEN_LEVELS + g) * BLUE_LEVELS + b);
		}

		/// <summary>
		/// LZW with 8-bit codes: a clear code starts the data and is sent again whenever the code
		/// table reaches its 4096 entries. The code width grows after the code that is written once
		/// the next free code no longer fits, which is when a decoder widens its own.
		/// </summary>
		private static void WriteLzw(BinaryWriter writer, byte[] indices)
		{
			const int minCodeSize = 8;
			const int clearCode = 1 << minCodeSize;
			const int endCode = clearCode + 1;
			const int maxCodes = 4096;

			writer.Write((byte)minCodeSize);
			var output = new SubBlockWriter(writer);

			var table = new System.Collections.Generic.Dictionary<int, int>();
			int codeSize = minCodeSize + 1;
			int nextCode = endCode + 1;

			void Output(int code)
			{
				output.WriteCode(code, codeSize);
				if (code == clearCode)
					codeSize = minCodeSize + 1;
				else if (codeSize < 12 && nextCode > (1 << codeSize) - 1)
					codeSize++;
			}

			Output(clearCode);
			int prefix = indices.Length > 0 ? indices[0] : 0;
			for (int i = 1; i < indices.Length; i++)
			{
				int key = (prefix << 8) | indices[i];
				if (table.TryGetValue(key, out int code))
				{
					prefix = code;
					continue;
				}

				Output(prefix);
				if (nextCode < maxCodes)
				{
					table[key] = nextCode++;
				}
				else
				{
					table.Clear();
					nextCode = endCode + 1;
					Output(clearCode);
				}
				prefix = indices[i];
			}
			if (indices.Length > 0)
				Output(prefix);
			Output(endCode);
			output.Finish();
		}

		/// <summary>
		/// Packs codes least significant bit first into data sub-blocks of up to 255 bytes.
		/// </summary>
		private sealed class SubBlockWriter
		{
			private readonly BinaryWriter _writer;
			private readonly byte[] _block = new byte[255];
			private int _blockLength;
			private int _bitBuffer;
			private int _bitCount;

			public SubBlockWriter(BinaryWriter writer)
			{
				_writer = writer;
			}

			public void WriteCode(int code, int codeSize)
			{
				_bitBuffer |= code << _bitCount;
				_bitCount += codeSize;
				while (_bitCount >= 8)
				{
					WriteByte((byte)(_bitBuffer & 0xFF));
					_bitBuffer >>= 8;
					_bitCount -= 8;
				}
			}

			public void Finish()
			{
				if (_bitCount > 0)
					WriteByte((byte)(_bitBuffer & 0xFF));
				if (_blockLength > 0)
					FlushBlock();
				// The block terminator.
				_writer.Write((byte)0);
			}

			private void WriteByte(byte value)
			{
				_block[_blockLength++] = value;
				if (_blockLength == _block.Length)
					FlushBlock();
			}

			private void FlushBlock()
			{
				_writer.Write((byte)_blockLength);
				_writer.Write(_block, 0, _blockLength);
				_blockLength = 0;
			}
		}
	}
}
