/*
 * Gives segment classes byte-indexed access to device memory that is read on first use and written
 * back by Save. The constructor chooses a DataSource: either a whole segment read at once, or a
 * list of blocks split into pages, read block by block or page by page. Indexers route an absolute
 * index down to a block and a page. Setters change a byte only when it differs, and then mark that
 * page or array dirty. Save writes back only what is dirty, at the granularity the device
 * supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JallaBex.Device.Manager;
using JallaBex.Support;

namespace JallaBex.Device.IO.Segment
{
  /// <summary>
  /// Subclasses read and write through the protected indexer, Read and Write, then call Save to
  /// push changes to the device.
  /// </summary>
  public abstract class BaseSegment
  {
    private readonly DataSource dataSource;

    protected BaseSegment(ISegmentDevice device)
      : this(new SegmentDeviceDataSource(device))
    {

    }

    protected BaseSegment(byte[] blockAddresses, int numPages, int pageSize, IBlockDevice device)
      : this(new BlockDeviceDataSource(blockAddresses, numPages, pageSize, device))
    {
    }

    protected BaseSegment(byte[] blockAddresses, int numPages, int pageSize, IPageDevice device)
      : this(new PageDeviceDataSource(blockAddresses, numPages, pageSize, device))
    {
    }

    protected BaseSegment(DataSource dataSource)
    {
      this.dataSource = dataSource;
    }

    protected byte this[int index]
    {
      get { return dataSource[index]; }
      set { dataSource[index] = value; }
    }

    protected IEnumerable<byte> Read(int index, int count)
    {
      return dataSource.Read(index, count);
    }

    public virtual void Save()
    {
      dataSource.Save();
    }

    protected void Write(int index, byte[] value)
    {
      dataSource.Write(index, value);
    }

    protected abstract class DataSource
    {
      public abstract byte this[int index] { get; set; }

      public abstract void Save();

      /// <summary>
      /// Lazy sequence: bytes are fetched through the indexer only as the sequence is enumerated.
      /// </summary>
      public IEnumerable<byte> Read(int index, int count)
      {
        for (int i = index; i < index + count; i++)
        {
          yield return this[i];
        }
      }

      /// <summary>
      /// Compares the whole range first and assigns nothing if it already holds the value. Each
      /// assignment still goes through the indexer, which marks dirty only on change.
      /// </summary>
      public void Write(int index, byte[] value)
      {
        if (!Read(index, value.Length).SequenceEqual(value))
        {
          for (int j = 0; j < value.Length; j++)
          {
            this[index + j] = value[j];
          }
        }
      }
    }

    protected abstract class ArrayDataSource : DataSource
    {
      protected readonly Lazy<byte[]> data;

      public bool IsDirty { get; private set; }

      protected ArrayDataSource(Lazy<byte[]> data)
      {
        this.data = data;
        this.IsDirty = false;
      }

      /// <summary>
      /// Marks the source dirty only when the stored byte actually changes, so writing an identical
      /// value leaves Save with nothing to write.
      /// </summary>
      public override byte this[int index]
      {
        get { return this.data.Value[index]; }
        set
        {
          if (this.data.Value[index] != value)
          {
            this.data.Value[index] = value;
            this.IsDirty = true;
          }
        }
      }
    }

    private abstract class PagedDataSource : DataSource
    {
      protected readonly Block[] blocks;
      private readonly int blockSize;

      /// <summary>
      /// All blocks share numPages and pageSize, so the first block's size serves for every block.
      /// An empty address list makes First throw.
      /// </summary>
      protected PagedDataSource(byte[] blockAddresses, int numPages, int pageSize)
      {
        blocks = blockAddresses.Select((address) => new Block(address, numPages, pageSize, this)).ToArray();
        blockSize = blocks.First().Size;
      }

      protected abstract Page[] Load(byte address, int numPages, int pageSize);

      /// <summary>
      /// With pageSize 16 and numPages 4, blockSize is 64. Index 130 then selects block 2 at offset
      /// 2, which Block maps to page 0, byte 2.
      /// </summary>
      public override byte this[int index]
      {
        get
        {
          return blocks[index / blockSize][index % blockSize];
        }

        set
        {
          blocks[index / blockSize][index % blockSize] = value;
        }
      }

      protected sealed class Block
      {
        private readonly Lazy<Page[]> pages;
        private readonly int pageSize;

        public Block(byte address, int numPages, int pageSize, PagedDataSource dataSource)
        {
          Address = address;
          Size = numPages * pageSize;
          // Loading is deferred until a byte of this block is first touched, and it goes through
          // the owning source's Load.
          pages = new Lazy<Page[]>(() => dataSource.Load(address, numPages, pageSize));
          this.pageSize = pageSize;
        }

        public byte this[int index]
        {
          get
          {
            return pages.Value[index / pageSize][index % pageSize];
          }

          set
          {
            pages.Value[index / pageSize][index % pageSize] = value;
          }
        }

        public byte Address { get; private set; }

        /// <summary>
        /// Checks IsInitialized first, so asking about a block that was never touched does not
        /// trigger a device read.
        /// </summary>
        public bool IsDirty
        {
          get
          {
            return this.IsInitialized && this.pages.Value.Any((page) => page.IsDirty);
          }
        }

        public bool IsInitialized
        {
          get
          {
            return this.pages != null && this.pages.IsValueCreated;
          }
        }

        public Page[] Pages
        {
          get
          {
            return pages.Value;
          }
        }
        public int Size { get; private set; }

        /// <summary>
        /// Concatenates the pages in order, giving a block-sized array for a whole-block write.
        /// </summary>
        public byte[] ToArray()
        {
          return this.pages.Value.SelectMany((page) => page.ToArray()).ToArray();
        }
      }

      protected sealed class Page
      {
        private readonly Lazy<byte[]> data;
        public Page(byte address, byte[] data)
          : this(address, data.Length, LazyUtils.FromValue(data))
        {
        }

        /// <summary>
        /// Defers the device read of this page until its bytes are first accessed.
        /// </summary>
        public Page(byte address, int size, IPageDevice device)
          : this(address, size, new Lazy<byte[]>(() => device.ReadPage(address)))
        {
        }

        private Page(byte address, int size, Lazy<byte[]> data)
        {
          this.data = data;

          this.Address = address;
          this.IsDirty = false;
          this.Size = size;
        }

        public byte this[int index]
        {
          get
          {
            return data.Value[index];
          }

          set
          {
            if (data.Value[index] != value)
            {
              data.Value[index] = value;
              this.IsDirty = true;
            }
          }
        }

        public byte Address { get; private set; }

        public bool IsDirty { get; private set; }

        public bool IsInitialized
        {
          get
          {
            return data != null && data.IsValueCreated;
          }
        }

        public int Size { get; private set; }

        /// <summary>
        /// Returns the backing array itself, so changes made through it bypass IsDirty.
        /// </summary>
        public byte[] ToArray()
        {
          return this.data.Value;
        }
      }
    }

    private class BlockDeviceDataSource : PagedDataSource
    {
      private readonly IBlockDevice device;

      public BlockDeviceDataSource(byte[] blockAddresses, int numPages, int pageSize, IBlockDevice device)
        : base(blockAddresses, numPages, pageSize)
      {
        this.device = device;
      }

      /// <summary>
      /// Reads the whole block in one call, checks its length against numPages * pageSize, and
      /// copies it into page-sized arrays. Page addresses are the block address plus the page
      /// index, wrapping in byte arithmetic: block 0xFE with 4 pages gives 0xFE, 0xFF, 0x00 and
      /// 0x01.
      /// </summary>
      protected override Page[] Load(byte blockAddress, int numPages, int pageSize)
      {
        var blockSize = numPages * pageSize;

        var data = this.device.ReadBlock(blockAddress);

        if (data.Length != blockSize)
          throw new ArgumentOutOfRangeException($"Block data has invalid length (expected={blockSize}, actual={data.Length})");

        var pages = new Page[numPages];

        for (int i = 0; i < numPages; i++)
        {
          var tmp = new byte[pageSize];
          var pageAddress = (byte)(blockAddress + i);
          Array.Copy(data, i * pageSize, tmp, 0, pageSize);
          pages[i] = new Page(pageAddress, tmp);
        }

        return pages;
      }

      /// <summary>
      /// Rewrites each dirty block in full, including its unchanged pages.
      /// </summary>
      public override void Save()
      {
        foreach (var block in blocks.Where(block => block.IsDirty))
        {
          this.device.WriteBlock(block.Address, block.ToArray());
        }
      }
    }

    private class PageDeviceDataSource : PagedDataSource
    {
      private readonly IPageDevice device;

      public PageDeviceDataSource(byte[] blockAddresses, int numPages, int pageSize, IPageDevice device)
        : base(blockAddresses, numPages, pageSize)
      {
        this.device = device;
      }

      /// <summary>
      /// Creates pages that each read themselves from the device on first access, so only touched
      /// pages are read.
      /// </summary>
      protected override Page[] Load(byte blockAddress, int numPages, int pageSize)
      {
        var pages = new Page[numPages];

        for (int i = 0; i < numPages; i++)
        {
          var pageAddress = (byte)(blockAddress + i);
          pages[i] = new Page(pageAddress, pageSize, device);
        }

        return pages;
      }

      /// <summary>
      /// Writes only the dirty pages inside dirty blocks; blocks that were never loaded are skipped
      /// without a read.
      /// </summary>
      public override void Save()
      {
        foreach (var block in blocks.Where((block) => block.IsDirty))
        {
          foreach (var page in block.Pages.Where((page) => page.IsDirty))
          {
            this.device.WritePage(page.Address, page.ToArray());
          }
        }
      }
    }

    private class SegmentDeviceDataSource : ArrayDataSource
    {
      private readonly ISegmentDevice device;

      /// <summary>
      /// The whole segment is read in one call on first access.
      /// </summary>
      public SegmentDeviceDataSource(ISegmentDevice device) : base(new Lazy<byte[]>(() => device.ReadSegment()))
      {
        this.device = device;
      }

      /// <summary>
      /// Writes the full segment back in one call, and only if some byte changed.
      /// </summary>
      public override void Save()
      {
        if (IsDirty)
        {
          this.device.WriteSegment(this.data.Value);
        }
      }
    }
  }
}
