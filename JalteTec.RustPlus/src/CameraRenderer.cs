using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace JalteTec.RustPlus
{
	// ---------------- Камера ----------------
	/// <summary>
	/// Rust+ присылает не готовую картинку с камеры, а лучи: для каждого луча — расстояние, выравнивание и материал поверхности.
	/// Декодер строит таблицу positions[2·w·h] — в какую ячейку кадра попадает каждый луч — и раскладывает лучи по ней,
	/// начиная со смещения, которое сервер присылает с кадром.
	/// Точки, не покрытые последним кадром, добираются из нескольких предыдущих.
	/// </summary>
	public sealed class CameraRenderer
	{
		/// <summary>
		/// Palette indexed by ray material; an out-of-range material falls back to entry 0, and
		/// each channel is scaled by alignment before conversion to bytes.
		/// </summary>
		private static readonly double[][] Colours = new double[][] {
			new[]{0.5,0.5,0.5}, new[]{0.8,0.7,0.7}, new[]{0.3,0.7,1.0}, new[]{0.6,0.6,0.6},
			new[]{0.7,0.7,0.7}, new[]{0.8,0.6,0.4}, new[]{1.0,0.4,0.4}, new[]{1.0,0.1,0.1} };

		private readonly int width, height;
		/// <summary>
		/// Pairs of (x, y) as shorts, which is why the constructor caps both sides at 4096:
		/// coordinates stay well inside the short range.
		/// </summary>
		private readonly short[] samplePositions;
		private readonly List<RpCameraRays> frames = new List<RpCameraRays>();

		/// <summary>Сколько последних кадров хранить.</summary>
		public int MaxFrames = 10;

		public CameraRenderer(int width, int height)
		{
			// The 4096 cap also bounds the position table: 4096·4096·2 shorts is the largest
			// allocation this constructor can make.
			if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
				throw new ArgumentException("Неверный размер кадра камеры");
			this.width = width; this.height = height;
			samplePositions = BuildSamplePositions(width, height);
		}

		public int Width { get { return width; } }
		public int Height { get { return height; } }
		public int FrameCount { get { return frames.Count; } }

		/// <summary>Перестановка ячеек кадра генератором с затравкой 1337 — общая для всех камер.</summary>
		public static short[] BuildSamplePositions(int width, int height)
		{
			// Filled row by row, then shuffled in place. The server and this decoder must produce
			// the same order, so the seed, loop direction and swap pattern cannot change.
			short[] pos = new short[width * height * 2];
			int i = 0;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					pos[i++] = (short)x;
					pos[i++] = (short)y;
				}
			IndexGenerator g = new IndexGenerator(1337);
			// Fisher–Yates from the last cell down to 1; each swap moves a whole (x, y) pair, so a
			// and b are always even indices.
			for (int n = width * height - 1; n >= 1; n--)
			{
				int a = 2 * n, b = 2 * g.NextInt(n + 1);
				short tx = pos[a], ty = pos[a + 1];
				pos[a] = pos[b];
				pos[a + 1] = pos[b + 1];
				pos[b] = tx;
				pos[b + 1] = ty;
			}
			return pos;
		}

		public bool Add(RpCameraRays rays)
		{
			if (rays == null) return false;
			frames.Add(rays);
			// Frames are applied oldest first, so dropping index 0 removes the one whose pixels
			// would be overwritten first anyway. Returns true only when a frame was evicted.
			if (frames.Count > MaxFrames) { frames.RemoveAt(0); return true; }
			return false;
		}

		public void Clear() { frames.Clear(); }

		/// <summary>Готовый снимок: сверху вниз (BGRA). Точек, по которым не попал ни один луч, ещё нет — они закрашены подложкой.</summary>
		public byte[] RenderBgra()
		{
			int n = width * height;
			int[] dist = new int[n], align = new int[n], mat = new int[n];
			bool[] has = new bool[n];
			// Later frames overwrite earlier ones, so every pixel keeps the most recent ray that
			// landed on it.
			foreach (RpCameraRays f in frames) Decode(f, dist, align, mat, has);
			byte[] px = new byte[n * 4];
			for (int i = 0; i < n; i++)
			{
				// y в кадре растёт снизу вверх, а картинке нужно «сверху вниз»
				int x = i % width, y = height - 1 - i / width;
				int p = (y * width + x) * 4;
				double r, g, b;
				if (!has[i])
				{
					r = 18; g = 18; b = 20; // ещё не видели — подложка
				}
				else if (dist[i] == 1023 && mat[i] == 0 && align[i] == 0)
				{
					r = 208; g = 230; b = 252; // ничего не попало в пределах камеры — небо
				}
				else
				{
					int m = mat[i];
					if (m < 0 || m >= Colours.Length) m = 0;
					// Alignment is a 6-bit value (0..63), so dim runs from 0 to 1. Example: align
					// 63, material 2 gives (77, 179, 255) after rounding.
					double dim = align[i] / 63.0;
					r = dim * Colours[m][0] * 255.0;
					g = dim * Colours[m][1] * 255.0;
					b = dim * Colours[m][2] * 255.0;
				}
				// The output buffer is BGRA, so blue is written first.
				px[p] = Clamp(b);
				px[p + 1] = Clamp(g);
				px[p + 2] = Clamp(r);
				px[p + 3] = 255;
			}
			return px;
		}

		static byte Clamp(double v) { return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)Math.Round(v, MidpointRounding.AwayFromZero); }

		private void Decode(RpCameraRays frame, int[] dist, int[] align, int[] mat, bool[] has)
		{
			byte[] d = frame.RayData ?? new byte[0];
			// Each ray consumes two shorts of the position table, so both the table length and the
			// offset are doubled.
			int tableLength = 2 * width * height, sampleOffset = 2 * frame.SampleOffset;
			// Brings a negative offset into [0, tableLength); tableLength is even, so the offset stays even.
			// Example: tableLength 20, offset −6 becomes 14.
			if (sampleOffset < 0) sampleOffset = ((sampleOffset % tableLength) + tableLength) % tableLength;
			int i = 0;
			// 64-slot cache of recently seen rays. The short codes below refer back into it by a
			// 6-bit index, so it starts zeroed for each frame.
			int[] lastDist = new int[64], lastAlign = new int[64], lastMat = new int[64];
			const int END = 255, BIAS = 127;
			// Stops one byte before the end, so a lone trailing byte is never read as a ray. Reads
			// past the end inside a ray return 0 through At.
			while (i < d.Length - 1)
			{
				int b0 = d[i++];
				int rayDist, rayAlign, rayMat;
				if (b0 == END)
				{
					int b1 = At(d, i++), b2 = At(d, i++), b3 = At(d, i++);
					// Distance is 10 bits: 8 from b1 plus the top 2 of b2. The low 6 bits of b2
					// are alignment.
					rayDist = (b1 << 2) | (b2 >> 6);
					rayAlign = b2 & 63;
					rayMat = b3;
					// The slot is a hash of the decoded values. It must match the encoder's
					// formula, or later references read the wrong cached ray.
					int index = (3 * (rayDist / 128) + 5 * (rayAlign / 16) + 7 * rayMat) & 63;
					lastDist[index] = rayDist; lastAlign[index] = rayAlign; lastMat[index] = rayMat;
				}
				else
				{
					int tag = b0 & 192;
					if (tag == 0)
					{
						int index = b0 & 63;
						rayDist = lastDist[index]; rayAlign = lastAlign[index]; rayMat = lastMat[index];
					}
					else if (tag == 64)
					{
						int index = b0 & 63;
						int deltas = At(d, i++);
						// The upper 5 bits of the delta byte give a distance delta of −15..+16,
						// and the lower 3 bits give an alignment delta of −3..+4.
						rayDist = lastDist[index] + ((deltas >> 3) - 15);
						rayAlign = lastAlign[index] + ((deltas & 7) - 3);
						rayMat = lastMat[index];
					}
					else if (tag == 128)
					{
						int index = b0 & 63;
						int distDelta = At(d, i++);
						// One byte of distance delta, biased by 127, gives a range of −127..+128.
						rayDist = lastDist[index] + (distDelta - BIAS);
						rayAlign = lastAlign[index];
						rayMat = lastMat[index];
					}
					else
					{
						// Tag 192 packs the material into the low 6 bits of the first byte, so
						// this form is one byte shorter than the 0xFF form.
						int b1 = At(d, i++), b2 = At(d, i++);
						rayDist = (b1 << 2) | (b2 >> 6);
						rayAlign = b2 & 63;
						rayMat = b0 & 63;
						int index = (3 * (rayDist / 128) + 5 * (rayAlign / 16) + 7 * rayMat) & 63;
						lastDist[index] = rayDist; lastAlign[index] = rayAlign; lastMat[index] = rayMat;
					}
				}
				// The offset wraps so a ray count larger than the frame cycles through the table
				// again instead of indexing past it.
				sampleOffset %= tableLength;
				int x = samplePositions[sampleOffset++];
				int y = samplePositions[sampleOffset++];
				int p = x + y * width;
				// Guards against coordinates outside the frame.
				if (p >= 0 && p < has.Length)
				{
					dist[p] = rayDist; align[p] = rayAlign; mat[p] = rayMat; has[p] = true;
				}
			}
		}

		private static int At(byte[] d, int i) { return (i >= 0 && i < d.Length) ? d[i] : 0; }
	}

	/// <summary>Генератор xorshift — порядок ячеек кадра общий для всех камер.</summary>
	public sealed class IndexGenerator
	{
		private int state;
		public IndexGenerator(int seed) { state = seed; NextState(); }

		/// <summary>Случайное целое в [0, max).</summary>
		public int NextInt(int max)
		{
			// Maps the unsigned state to [0, max). The divisor is 2^32 − 1, so u reaches max only
			// when the state equals that divisor.
			double u = (NextState() * max) / 4294967295.0 /* 2^32 − 1 */;
			int i = (int)u;
			// Folds a negative cast result back into range.
			if (i < 0) i = max + i - 1;
			return i;
		}

		public double NextState()
		{
			int x = state;
			int t = x;
			x ^= x << 13;
			// A signed >> would copy the sign bit. The cast to uint makes this a logical shift so
			// the sequence matches the unsigned xorshift.
			x ^= (int)((uint)x >> 17); // сдвиг без знака
			x ^= x << 5;
			state = x;
			// Returns the state as it was before the step, reinterpreted as unsigned.
			return t >= 0 ? t : 4294967295.0 + t - 1;
		}
	}
}
