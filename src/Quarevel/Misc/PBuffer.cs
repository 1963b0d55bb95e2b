using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quarevel.Misc
{
	/// <summary>
	/// Handle to a block of unmanaged image memory. Several handles may share one block
	/// (GetNewRef); the block is freed when the last handle is disposed.
	/// </summary>
	public class PBuffer : IDisposable
	{
		/// <summary>
		/// The memory block shared by every handle of one buffer
		/// </summary>
		private class Block
		{
			public IntPtr Address;
			public long Length;
			public int References = 1;
		}

		private Block block;

		/// <summary>
		/// Allocates a new zeroed block of the given length
		/// </summary>
		/// <param name="length">Length in bytes</param>
		public PBuffer(long length)
		{
			// A zero length still allocates one byte, so Address is always a real block that
			// FreeHGlobal can release. Length stays 0, so Clear and ForceAllocation touch nothing.
			block = new Block { Address = Marshal.AllocHGlobal((IntPtr)Math.Max(length, 1)), Length = length };
			Clear();
		}

		private PBuffer(Block block)
		{
			this.block = block;
		}

		/// <summary>
		/// Address of the first byte
		/// </summary>
		public IntPtr Address
		{
			get { return CheckedBlock.Address; }
		}

		/// <summary>
		/// Length in bytes
		/// </summary>
		public long Length
		{
			get { return CheckedBlock.Length; }
		}

		/// <summary>
		/// Length in bytes of the allocated block
		/// </summary>
		public long FullLength
		{
			get { return Length; }
		}

		private Block CheckedBlock
		{
			get
			{
				if (block == null)
					throw new ObjectDisposedException("PBuffer");
				return block;
			}
		}

		/// <summary>
		/// Sets every byte to zero
		/// </summary>
		public unsafe void Clear()
		{
			byte* p = (byte*)Address.ToPointer();
			for (long i = 0; i < Length; i++)
				p[i] = 0;
		}

		/// <summary>
		/// Makes sure the memory is committed by touching every page
		/// </summary>
		public unsafe void ForceAllocation()
		{
			byte* p = (byte*)Address.ToPointer();
			// Touches one byte in every 4096 and writes back the same value, so the contents never
			// change.
			for (long i = 0; i < Length; i += 4096)
				p[i] = p[i];
		}

		/// <summary>
		/// Moves the contents into a fresh block, so that the memory is compacted; every handle follows
		/// </summary>
		public unsafe void Reallocate()
		{
			Block b = CheckedBlock;
			IntPtr newAddress = Marshal.AllocHGlobal((IntPtr)Math.Max(b.Length, 1));
			// The copy must come before the free. Address is set on the shared Block, so every
			// handle made by GetNewRef sees the new memory.
			Buffer.MemoryCopy(b.Address.ToPointer(), newAddress.ToPointer(), b.Length, b.Length);
			Marshal.FreeHGlobal(b.Address);
			b.Address = newAddress;
		}

		/// <summary>
		/// A new handle on the same memory
		/// </summary>
		public PBuffer GetNewRef()
		{
			// Goes through CheckedBlock, so a disposed handle throws before any count changes.
			Interlocked.Increment(ref CheckedBlock.References);
			return new PBuffer(block);
		}

		/// <summary>
		/// A new handle on the memory of the given buffer, or null
		/// </summary>
		public static PBuffer GetNewRef(PBuffer buffer)
		{
			return buffer == null ? null : buffer.GetNewRef();
		}

		/// <summary>
		/// Releases this handle; the memory goes with the last one
		/// </summary>
		public void Dispose()
		{
			if (block == null)
				return;
			// Only the handle that brings the count to zero frees the memory.
			if (Interlocked.Decrement(ref block.References) == 0)
				Marshal.FreeHGlobal(block.Address);
			// Once block is null, a second Dispose returns early and every accessor throws
			// ObjectDisposedException.
			block = null;
			GC.SuppressFinalize(this);
		}

		~PBuffer()
		{
			// A handle that was never disposed still gives up its reference here.
			Dispose();
		}
	}
}
