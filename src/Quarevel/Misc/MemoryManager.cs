using System;

namespace Quarevel.Misc
{
	/// <summary>
	/// Allocates, copies and frees the image buffers
	/// </summary>
	public static class MemoryManager
	{
		/// <summary>
		/// Allocates a zeroed buffer
		/// </summary>
		/// <param name="size">Length in bytes</param>
		/// <param name="shareable">Indicates if the buffer is shared between processes (one process here)</param>
		public static PBuffer AllocMem(long size, bool shareable = false)
		{
			if (size < 0)
				throw new OutOfMemoryException(string.Format("Cannot allocate {0} bytes", size));
			return new PBuffer(size);
		}

		/// <summary>
		/// Allocates a zeroed buffer in the best available memory
		/// </summary>
		public static PBuffer AllocOptimal(long size, bool shareable)
		{
			return AllocMem(size, shareable);
		}

		/// <summary>
		/// A new buffer holding a copy of the source
		/// </summary>
		public static PBuffer ClonePBuffer(PBuffer source)
		{
			PBuffer clone = AllocMem(source.Length);
			CopyPBuffer(source, 0, clone, 0, source.Length);
			return clone;
		}

		/// <summary>
		/// Copies length bytes between two buffers
		/// </summary>
		public static unsafe void CopyPBuffer(PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset, long length)
		{
			if (sourceOffset + length > source.Length || destinationOffset + length > destination.Length)
				throw new ArgumentOutOfRangeException("length");
			Buffer.MemoryCopy((byte*)source.Address.ToPointer() + sourceOffset, (byte*)destination.Address.ToPointer() + destinationOffset, length, length);
		}

		/// <summary>
		/// Frees the buffer
		/// </summary>
		public static void FreeMem(PBuffer buffer)
		{
			if (buffer != null)
				buffer.Dispose();
		}
	}
}
