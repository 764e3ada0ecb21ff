// Stand-in for zlib.net's ZInputStream and ZOutputStream, which no package source here serves.
// Only the members that Program.cs calls; the zlib format (RFC 1950) is handed on to System.IO.Compression.ZLibStream.
using System;
using System.IO;
using System.IO.Compression;

public class ZInputStream
{
	private ZLibStream zStream;

	// inflated bytes read so far
	public long TotalOut { get; private set; }

	public ZInputStream(Stream input)
	{
		zStream = new ZLibStream(input, CompressionMode.Decompress);
	}

	// next inflated byte, -1 at the end
	public int Read()
	{
		int c = zStream.ReadByte();
		if (c != -1)
		{
			TotalOut++;
		}
		return c;
	}

	public void Close()
	{
		zStream.Close();
	}
}

public class ZOutputStream : Stream
{
	private ZLibStream zStream;

	// level: 0-9, or -1 for zlib's default
	public ZOutputStream(Stream output, int level)
	{
		zStream = new ZLibStream(output, new ZLibCompressionOptions { CompressionLevel = level });
	}

	public override bool CanRead { get { return false; } }
	public override bool CanSeek { get { return false; } }
	public override bool CanWrite { get { return true; } }
	public override long Length { get { throw new NotSupportedException(); } }
	public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

	public override void Write(byte[] buffer, int offset, int count)
	{
		zStream.Write(buffer, offset, count);
	}

	public override void Flush()
	{
		zStream.Flush();
	}

	public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
	public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
	public override void SetLength(long value) { throw new NotSupportedException(); }

	// finishes the zlib data and closes the underlying stream
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			zStream.Dispose();
		}
		base.Dispose(disposing);
	}
}
