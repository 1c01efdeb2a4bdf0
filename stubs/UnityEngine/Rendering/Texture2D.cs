// Stand-in for Unity's Texture2D: keeps its pixels (bottom row first, as Unity); LoadImage decodes PNG data and
// GetPixelBilinear samples with wrapping, as a texture in Repeat mode does.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class Texture2D : Texture
	{
		Color[] pixels;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			pixels = new Color[width * height];
		}

		/// <summary>Bilinear sample at normalised (u, v); texel centres sit at (i + 0.5) / size.</summary>
		public Color GetPixelBilinear(float u, float v)
		{
			if (width == 0 || height == 0)
				return default(Color);
			float x = u * width - 0.5f, y = v * height - 0.5f;
			int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
			float fx = x - x0, fy = y - y0;
			Color bottom = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx);
			Color top = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
			return Color.Lerp(bottom, top, fy);
		}

		Color Texel(int x, int y)
		{
			x = ((x % width) + width) % width;
			y = ((y % height) + height) % height;
			return pixels[y * width + x];
		}

		/// <summary>Replaces size and pixels with a decoded PNG (8-bit, non-interlaced); other data leaves the
		/// texture as it was and gives false.</summary>
		public bool LoadImage(byte[] data)
		{
			try
			{
				return DecodePng(data);
			}
			catch (Exception)
			{
				return false;
			}
		}

		bool DecodePng(byte[] data)
		{
			byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
			if (data == null || data.Length < 8)
				return false;
			for (int i = 0; i < 8; i++)
				if (data[i] != signature[i])
					return false;

			int w = 0, h = 0, colorType = 0, bitDepth = 0, interlace = 0;
			byte[] palette = null, paletteAlpha = null;
			var idat = new MemoryStream();
			for (int pos = 8; pos + 8 <= data.Length;)
			{
				int length = ReadInt(data, pos);
				string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
				int body = pos + 8;
				if (type == "IHDR")
				{
					w = ReadInt(data, body);
					h = ReadInt(data, body + 4);
					bitDepth = data[body + 8];
					colorType = data[body + 9];
					interlace = data[body + 12];
				}
				else if (type == "PLTE")
					palette = Slice(data, body, length);
				else if (type == "tRNS")
					paletteAlpha = Slice(data, body, length);
				else if (type == "IDAT")
					idat.Write(data, body, length);
				else if (type == "IEND")
					break;
				pos = body + length + 4;
			}
			int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
			if (bitDepth != 8 || interlace != 0 || channels == 0 || w <= 0 || h <= 0)
				return false;

			idat.Position = 0;
			var raw = new MemoryStream();
			using (var z = new ZLibStream(idat, CompressionMode.Decompress))
				z.CopyTo(raw);
			byte[] bytes = raw.ToArray();

			int stride = w * channels;
			var prev = new byte[stride];
			var cur = new byte[stride];
			var decoded = new Color[w * h];
			for (int row = 0; row < h; row++)
			{
				int start = row * (stride + 1);
				int filter = bytes[start];
				for (int i = 0; i < stride; i++)
				{
					int a = i >= channels ? cur[i - channels] : 0;
					int b = prev[i];
					int c = i >= channels ? prev[i - channels] : 0;
					int predictor = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
					cur[i] = (byte)(bytes[start + 1 + i] + predictor);
				}
				// PNG rows run top-down; Unity textures bottom-up.
				int target = (h - 1 - row) * w;
				for (int x = 0; x < w; x++)
				{
					int p = x * channels;
					Color32 c32;
					switch (colorType)
					{
						case 0: c32 = new Color32(cur[p], cur[p], cur[p], 255); break;
						case 2: c32 = new Color32(cur[p], cur[p + 1], cur[p + 2], 255); break;
						case 3:
							int index = cur[p];
							byte alpha = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255;
							c32 = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
							break;
						case 4: c32 = new Color32(cur[p], cur[p], cur[p], cur[p + 1]); break;
						default: c32 = new Color32(cur[p], cur[p + 1], cur[p + 2], cur[p + 3]); break;
					}
					decoded[target + x] = c32;
				}
				var swap = prev;
				prev = cur;
				cur = swap;
			}
			width = w;
			height = h;
			pixels = decoded;
			return true;
		}

		static int ReadInt(byte[] data, int pos)
		{
			return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
		}

		static byte[] Slice(byte[] data, int start, int length)
		{
			var result = new byte[length];
			Array.Copy(data, start, result, 0, length);
			return result;
		}

		static int Paeth(int a, int b, int c)
		{
			int p = a + b - c;
			int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
			return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
		}
	}
}
