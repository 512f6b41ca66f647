namespace Win16_Runtime;

/// <summary>Native multimedia backend selected outside Win16.IO.</summary>
public interface IWin16MultimediaBackend : IDisposable
{
   /// <summary>Loads MMSYSTEM.DLL on Windows or a native Linux multimedia service layer.</summary>
   /// <returns>Whether loading succeeded.</returns>
   bool Load();

   /// <summary>Checks whether an exported service is available.</summary>
   /// <param name="name">Canonical export name.</param>
   /// <returns>Whether the export is available.</returns>
   bool HasExport(string name);

   /// <summary>Invokes a native service by canonical name.</summary>
   /// <param name="name">Canonical export name.</param>
   /// <param name="arguments">Ordered native argument array.</param>
   /// <returns>Native return value.</returns>
   nint Call(string name, params ReadOnlySpan<nint> arguments);

   /// <summary>Unloads backend storage.</summary>
   void Unload();
}
