using System.Buffers;
namespace Win16_Runtime;

/// <summary>Storage strategy for guest segment images.</summary>
public enum NeMemoryBackend
{
   /// <summary>Heap-backed storage, deterministic for every host.</summary>
   Managed,
   /// <summary>Pinned native files or memory maps on supported hosts.</summary>
   Native
}

/// <summary>Allocator interface retained for experiments with native backing.</summary>
public interface IWin16MemoryAllocator
{
   /// <summary>Backend name.</summary>
   string Name { get; }
   /// <summary>Allocates segment storage.</summary>
   /// <param name="bytes">Requested byte length.</param>
   /// <returns>Owned zero-initialized storage.</returns>
   IMemoryOwner<byte> Allocate(int bytes);
}
