/*
 * Costs are kept in static arrays indexed by position in Names. Time goes into one stopwatch per
 * section, bytes into the CountingStream that Wrap puts around an output stream, and heap growth
 * into Alloc. To switches sections by closing the open one and starting the next, so calls form a
 * chain such as To(0), To(2), To(-1). Reset clears the totals between runs.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Streplay
{
	// Per-section cost profiler, compiled in only for autotest builds: time, bytes written
	// to the counting stream, and managed heap growth per section.
	internal static class Perf
	{
		public static readonly string[] Names = { "objects", "players-meta", "states", "arms", "bones", "audio", "view", "hud", "flush" };
		public static readonly Stopwatch Sample = new Stopwatch(), Rpc = new Stopwatch(), Gui = new Stopwatch();
		public static readonly Stopwatch[] Sec = new Stopwatch[Names.Length];
		public static readonly long[] Bytes = new long[Names.Length], Alloc = new long[Names.Length];
		public static long GuiAlloc, OtherAlloc;
		public static int Samples, Rpcs;
		public static CountingStream Counter;
		/// <summary>
		/// _cur is the open section, or -1 when none is open. _mark and _mem hold the byte count
		/// and heap size taken when it opened.
		/// </summary>
		private static int _cur = -1;
		private static long _mark, _mem;
		static Perf() { for (int i = 0; i < Sec.Length; i++) Sec[i] = new Stopwatch(); }

		public static void Reset()
		{
			Sample.Reset(); Rpc.Reset(); Gui.Reset();
			foreach (var s in Sec) s.Reset();
			for (int i = 0; i < Bytes.Length; i++) Bytes[i] = Alloc[i] = 0;
			GuiAlloc = OtherAlloc = 0;
			Samples = Rpcs = 0;
		}

		[Conditional("STREPLAY_AUTOTEST")]
		public static void To(int i)
		{
			// Without a Counter every mark is 0, so byte deltas stay 0.
			long b = Counter != null ? Counter.Count : 0;
			// Passing false means no collection is forced, so a collection inside a section can
			// make the heap look smaller.
			long mem = GC.GetTotalMemory(false);
			if (_cur >= 0)
			{
				Sec[_cur].Stop();
				Bytes[_cur] += b - _mark;
				if (mem > _mem) Alloc[_cur] += mem - _mem; // growth only - net frees aren't cost
			}
			// Example: To(2) with Counter at 100, then To(8) at 160, adds 60 to Bytes[2] and opens
			// flush. To(-1) then closes flush without opening another section.
			_cur = i; _mark = b; _mem = mem;
			if (i >= 0) Sec[i].Start();
		}

		[Conditional("STREPLAY_AUTOTEST")]
		public static void Wrap(ref Stream s) { s = Counter = new CountingStream(s); }
	}

	/// <summary>
	/// A write-only pass-through that counts bytes as they are written; Length and Position report
	/// that count.
	/// </summary>
	internal sealed class CountingStream : Stream
	{
		private readonly Stream _s;
		public long Count;

		public CountingStream(Stream s) { _s = s; }

		public override void Write(byte[] buffer, int offset, int count) { Count += count; _s.Write(buffer, offset, count); }
		public override void WriteByte(byte value) { Count++; _s.WriteByte(value); }
		public override void Flush() { _s.Flush(); }
		/// <summary>
		/// Disposing the counter also disposes the wrapped stream.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing) _s.Dispose(); base.Dispose(disposing); }

		public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
		public override long Length => Count; public override long Position { get => Count; set => throw new NotSupportedException(); }
		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}
}
