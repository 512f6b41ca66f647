using System.Buffers.Binary;
namespace Win16_Runtime;
