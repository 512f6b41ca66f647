/*
 * Caps on global allocations: 4096 blocks and 64 MiB by default.
 */
namespace Win16_Runtime;

public sealed record Win16GlobalMemoryLimits(
    int MaxAllocations = 4096,
    long MaxBytes = 64L << 20);
