using System.Buffers.Binary;
using System.Collections.Concurrent;
namespace Win16_Runtime;
